namespace PriveRex.Managers;

/// <summary>
/// A query as a query page holds it: its saved name, folder and default target, and the connection,
/// database, container and record type it runs against.
/// </summary>
public class QueryExecutionContext
{
    public string DisplayName { get; set; } = string.Empty;
    public Guid? FolderId { get; set; }
    public Guid? DefaultConnectionId { get; set; }
    public string? DefaultDatabaseName { get; set; }
    public string? DefaultContainerName { get; set; }
    public string? DefaultSchemaRecordType { get; set; }
    public Guid? ConnectionId { get; set; }
    public string? DatabaseName { get; set; }
    public string? ContainerName { get; set; }
    public string? SchemaRecordType { get; set; }

    public bool CanSave() => !string.IsNullOrWhiteSpace(DisplayName);
}
