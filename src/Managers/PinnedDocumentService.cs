/*
 * Holds pinned query result rows in memory only, newest pin first, and raises Changed after each
 * add, refresh or removal. A row is matched to an existing pin by connection, database, container
 * and document id. Pinning the same row again refreshes its data and moves it to the top.
 */
using PriveRex.Models;

namespace PriveRex.Managers;

public class PinnedDocumentService
{
    public event Action? Changed;

    private readonly List<PinnedDocument> _documents = [];

    public IReadOnlyList<PinnedDocument> Documents
    {
        get => _documents.OrderByDescending(x => x.PinnedAtUtc).ToList();
    }

    public int Count
    {
        get => _documents.Count;
    }

    public PinnedDocument AddOrUpdate(string connectionName, string databaseName, string containerName, QueryResultRow row)
    {
        var documentId = row?.Id;
        PinnedDocument? existing = null;

        // Rows with a blank or missing id are never matched, so each pin of such a row adds a new
        // entry.
        if (!string.IsNullOrWhiteSpace(documentId))
        {
            existing = _documents.FirstOrDefault(x => x.ConnectionName == connectionName
                                                     && x.DatabaseName == databaseName
                                                     && x.ContainerName == containerName
                                                     && x.DocumentId == documentId);
        }

        if (existing != null)
        {
            existing.QueryResultRow = row;
            existing.PinnedAtUtc = DateTime.UtcNow;
            Changed?.Invoke();
            return existing;
        }

        var pinnedDocument = new PinnedDocument
        {
            ConnectionName = connectionName,
            DatabaseName = databaseName,
            ContainerName = containerName,
            QueryResultRow = row,
            PinnedAtUtc = DateTime.UtcNow
        };

        _documents.Add(pinnedDocument);
        Changed?.Invoke();
        return pinnedDocument;
    }

    /// <summary>
    /// Deletes by the pinned entry's own Id, not the document id, and raises Changed only when
    /// something was removed.
    /// </summary>
    public bool Delete(Guid pinnedDocumentId)
    {
        var removed = _documents.RemoveAll(x => x.Id == pinnedDocumentId) > 0;
        if (removed)
        {
            Changed?.Invoke();
        }

        return removed;
    }
}
