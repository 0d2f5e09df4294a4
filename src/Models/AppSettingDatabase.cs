using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace PriveRex.Models;

/// <summary>
/// One database entry in a saved connection, with its containers and view-only state that is not
/// saved.
/// </summary>
public class AppSettingDatabase
{
    /// <summary>
    /// Name of the database
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// comma delimited list of enabled container names
    /// </summary>
    [JsonIgnore]
    public string ContainersSummary
    {
        get
        {
            // Null or empty Containers give "", and disabled containers are left out, e.g. enabled
            // "a" and "b" give "a, b".
            return this.Containers?.Count > 0 ? string.Join(", ", this.Containers.Where(x => x.Enabled).Select(x => x.Name).ToList()) : "";
        }
    }

    public AppSettingDatabase Copy()
    {
        var ret = new AppSettingDatabase();
        ret.Name = this.Name;
        ret.Containers = this.Containers.Select(x => x.Copy()).ToList();
        // Every container is preselected, enabled or not, so the bulk dialog starts with the full
        // list checked.
        ret.SelectedContainers = this.Containers.Select(x => x.Name).ToList();
        return ret;
    }

    /// <summary>
    /// List of containers in the database
    /// </summary>
    public List<AppSettingContainer> Containers { get; set; } = new List<AppSettingContainer>();
    /// <summary>
    /// If it is selected
    /// </summary>
    [JsonIgnore]
    public bool IsSelected { get; set; } = false;
    /// <summary>
    /// We use this to determine new database/containers. When pulling from the server, databases and containers are added with this set to true.
    /// Then if still new next time they are pulled, that flag is set to false
    /// </summary>
    [JsonIgnore]
    public bool IsNew { get; set; } = false;
    /// <summary>
    /// Only used in bulk connection mgmt dialog box
    /// </summary>
    [JsonIgnore]
    public List<string> SelectedContainers { get; set; } = new List<string>();
}
