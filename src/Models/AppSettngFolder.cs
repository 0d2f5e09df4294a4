using System;

namespace PriveRex.Models;

/// <summary>
/// Only Id and Name are saved; the other flags drive renaming and adding queries on screen and
/// reset after each load.
/// </summary>
public class AppSettngFolder
{
    /// <summary>
    /// Unique ID
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Rename label
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// We are using this behind the scenes to renbame a folder
    /// Try to avoid setting this yourself
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool IsRename { get; set; } = false;
    /// <summary>
    /// Do not use
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public bool AddQuery { get; set; } = false;
    /// <summary>
    /// Do not use
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public string AddQueryName { get; set; }
}
