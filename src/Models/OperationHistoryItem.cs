/*
 * Records one operation run against a connection, with its timing, status, record count and before
 * and after JSON.
 */
namespace PriveRex.Models;

public class OperationHistoryItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? EndedAtUtc { get; set; }
    public OperationType Type { get; set; }
    public OperationStatus Status { get; set; } = OperationStatus.Unknown;

    public Guid? ConnectionId { get; set; } 
    public string? ConnectionName { get; set; }
    
    public string? DatabaseName { get; set; }
    public string? ContainerName { get; set; }

    public int RecordsProcessed { get; set; } = 0;
    /// <summary>
    /// Finished items use EndedAtUtc; unfinished items with Unknown status report zero, and other
    /// unfinished ones grow against the current clock, so one started 30 seconds ago reports 30
    /// seconds.
    /// </summary>
    public TimeSpan Duration => (EndedAtUtc ?? (Status == OperationStatus.Unknown ? StartedAtUtc : DateTime.UtcNow)) - StartedAtUtc;
    /// <summary>
    /// True only for the four bulk operation types.
    /// </summary>
    public bool IsBulkOperation => Type == OperationType.BulkCreate || 
                                   Type == OperationType.BulkDelete || 
                                   Type == OperationType.BulkUpdate || 
                                   Type == OperationType.BulkTransfer;

    public string? OriginalJson { get; set; }
    public string? TargetJson { get; set; }
}
