/*
 * Holds a named query, which counts as editable or deletable only when an AppSettingQueryTemplate
 * is attached.
 */
namespace PriveRex.Models
{
    public class QueryTemplateModel
    {
        public string Name { get; set; }

        public string Query { get; set; }

        public bool CanEditOrDelete => AppSettingQueryTemplate != null;

        public AppSettingQueryTemplate AppSettingQueryTemplate { get; set; }
    }
}
