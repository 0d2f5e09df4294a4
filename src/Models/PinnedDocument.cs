/*
 * Wraps a query result row pinned from a given connection, database and container, exposing its id
 * and raw JSON.
 */
namespace PriveRex.Models;

public class PinnedDocument
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime PinnedAtUtc { get; set; } = DateTime.UtcNow;
    public QueryResultRow? QueryResultRow { get; set; }
    public string? DocumentId => QueryResultRow?.Id;
    /// <summary>
    /// Without a row, the content is an empty string rather than null.
    /// </summary>
    public string JsonContent => QueryResultRow?.RawJson ?? string.Empty;
    public string ConnectionName { get; set; } = string.Empty;
    public string DatabaseName { get; set; } = string.Empty;
    public string ContainerName { get; set; } = string.Empty;
    public string DisplayLabel => $"{ConnectionName}, {DatabaseName}, {ContainerName}";
}
