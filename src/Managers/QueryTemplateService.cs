/*
 * Builds the list of query templates by merging built-in templates with user templates from the
 * application settings. The built-in templates are parsed once from an embedded XML resource. An
 * optional search filters both sets by name or query text, ignoring case, before the combined list
 * is sorted.
 */
using PriveRex.Models;
using PriveRex.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace PriveRex.Managers;

public class QueryTemplateService
{
    private const string QueryTemplatesResourceName = "PriveRex.Resources.QueryTemplates.xml";

    private readonly AppSettingsManager _appSettings;
    /// <summary>
    /// Null until the first GetTemplates call; after that it caches the parsed resource for this
    /// instance's lifetime.
    /// </summary>
    private List<QueryTemplateModel> _builtInQueryTemplates = null;

    public QueryTemplateService(AppSettingsManager appSettings)
    {
        _appSettings = appSettings;
    }

    public List<QueryTemplateModel> GetTemplates(string search)
    {
        LoadBuiltInQueryTemplates();

        List<QueryTemplateModel> templates = [];

        // Built-in query templates
        if (string.IsNullOrEmpty(search))
        {
            // A null or empty search returns every built-in template unfiltered.
            templates.AddRange(_builtInQueryTemplates);
        }
        else
        {
            List<QueryTemplateModel> filteredTemplates = _builtInQueryTemplates.Where(x => x.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || x.Query.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
            templates.AddRange(filteredTemplates);
        }

        // User created query templates
        List<AppSettingQueryTemplate> userQueryTemplates = _appSettings.UserSettings.QueryTemplates.ToList();
        // User templates are filtered with the same case-insensitive name-or-query match as the
        // built-in ones.
        if (!string.IsNullOrEmpty(search))
        {
            userQueryTemplates = _appSettings.UserSettings.QueryTemplates.Where(x => x.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || x.Query.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        foreach (AppSettingQueryTemplate userQueryTemplate in userQueryTemplates)
        {
            // Each user template is wrapped in a QueryTemplateModel that keeps a reference to its
            // settings entry.
            templates.Add(new()
            {
                Name = userQueryTemplate.Name,
                Query = userQueryTemplate.Query,
                AppSettingQueryTemplate = userQueryTemplate
            });
        }

        // Templates whose CanEditOrDelete is true are placed first, and each group is then ordered
        // by Name.
        return templates.OrderBy(x => x.CanEditOrDelete ? 0 : 1).ThenBy(x => x.Name).ToList();
    }

    private void LoadBuiltInQueryTemplates()
    {
        if (_builtInQueryTemplates == null)
        {
            string xmlContent = EmbeddedResources.GetEmbeddedResourceString(QueryTemplatesResourceName);
            _builtInQueryTemplates = ParseXml(xmlContent);
        }
    }

    public static List<QueryTemplateModel> ParseXml(string xmlContent)
    {
        List<QueryTemplateModel> templates = [];

        XmlDocument xmlDoc = new XmlDocument();
        xmlDoc.LoadXml(xmlContent);

        // Only Query elements directly under a root element named Items are read; a document with
        // another layout yields an empty list.
        XmlNodeList? queryNodes = xmlDoc.SelectNodes("/Items/Query");
        if (queryNodes != null)
        {
            foreach (XmlNode queryNode in queryNodes)
            {
                // A missing Name attribute becomes an empty string. Only leading and trailing
                // newline characters are trimmed from the query text, so surrounding spaces are
                // kept.
                QueryTemplateModel template = new()
                {
                    Name = queryNode.Attributes?["Name"]?.Value ?? string.Empty,
                    Query = queryNode.InnerText.Trim(['\n', '\r']) // Trim newline characters
                };
                templates.Add(template);
            }
        }

        return templates;
    }
}
