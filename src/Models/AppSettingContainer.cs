using Newtonsoft.Json;
using System.Linq;

namespace PriveRex.Models;

/// <summary>
/// Only Enabled and Name are saved; IsNew and HasSchema are view state and are not saved.
/// </summary>
public class AppSettingContainer
{
    /// <summary>
    /// True to show
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Name of the container
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// We use this to determine new database/containers. When pulling from the server, databases and containers are added with this set to true.
    /// Then if still new next time they are pulled, that flag is set to false
    /// </summary>
    [JsonIgnore]
    public bool IsNew { get; set; } = false;
    /// <summary>
    /// Set to true if we have a schema for this
    /// </summary>
    [JsonIgnore]
    public bool HasSchema { get; set; } = false;

    /// <summary>
    /// Copy keeps only the saved fields, so IsNew and HasSchema start false in the copy.
    /// </summary>
    public AppSettingContainer Copy()
    {
        var ret = new AppSettingContainer();
        ret.Name = this.Name;
        ret.Enabled = this.Enabled;
        return ret;
    }
}
