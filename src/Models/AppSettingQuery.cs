using System;
using Newtonsoft.Json;

namespace PriveRex.Models;

/// <summary>
/// Name and Created are required members, so every object initialiser must set both.
/// </summary>
public class AppSettingQuery
{
    /// <summary>
    /// Unique id
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Folder the query belongs to
    /// </summary>
    public Guid? AppSettngFolderId { get; set; }
    /// <summary>
    /// Rename label
    /// </summary>
    public required string Name { get; set; }

    /// <summary>
    /// The query string
    /// </summary>
    public string Query { get; set; }

    /// <summary>
    /// Connection Guid to use
    /// </summary>
    public Guid? DefaultConnectionId { get; set; }

    /// <summary>
    /// Still saved and loaded so existing settings files keep their value.
    /// </summary>
    [Obsolete("Do not use this anymore")]
    public bool IsTemporary { get; set; } = false;

    /// <summary>
    /// The default database flag to set when executing
    /// </summary>
    public string? DefaultDatabase { get; set; }

    /// <summary>
    /// The default container flag to set when executing
    /// </summary>
    public string? DefaultContainer { get; set; }

    /// <summary>
    /// The default name of the schema to display when opening this query
    /// </summary>
    public string? DefaultSchemaRecordType { get; set; }
    /// <summary>
    /// Date this query was created
    /// </summary>
    public required DateTime? Created { get; set; }
    /// <summary>
    /// Executing, IsRename and NewName are view state and are never written to the settings file.
    /// </summary>
    [JsonIgnore]
    public bool Executing { get; set; }
    [JsonIgnore]
    public bool IsRename { get; set; }
    [JsonIgnore]
    public string NewName { get; set; }
}
