/*
 * Holds a named, reusable query string; Copy makes a field-for-field duplicate, including the Id,
 * and Load writes a duplicate's values back.
 */
using System;

namespace PriveRex.Models;

public class AppSettingQueryTemplate
{
    /// <summary>
    /// Unique ID
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Unique name
    /// </summary>
    public string Name { get; set; } = null;
    /// <summary>
    /// Query string
    /// </summary>
    public string Query { get; set; } = null;

    public AppSettingQueryTemplate Copy ()
    {
        var ret = new AppSettingQueryTemplate();
        ret.Id = this.Id;
        ret.Name = this.Name;
        ret.Query = this.Query;
        return ret;
    }

    /// <summary>
    /// Takes only Name and Query from the argument, so this instance keeps its own Id.
    /// </summary>
    public void Load (AppSettingQueryTemplate copy)
    {
        this.Name = copy.Name;
        this.Query = copy.Query;
    }
}
