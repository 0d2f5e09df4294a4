using System.Diagnostics;
using System.Net;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;
using PriveRex.Models;
using PriveRex.Utilities;

namespace PriveRex.Managers;

public enum BulkExecutionStatus
{
    NotStarted,
    Validating,
    ValidateSuccess,
    ValidateFailed,
    Executing,
    Cancelling,
    Cancelled,
    SuccessWithErrors,
    Failed,
    Success
}

/// <summary>
/// The state and figures of one bulk run that BulkStatus shows: validation, progress, RU use under
/// the RU/s cap, failures per document, cancellation, and the run's entry in the operation history.
/// </summary>
public abstract class BulkDataService
{
    private readonly OperationHistoryService _operationHistoryService;
    private readonly Stopwatch _stopwatch = new();
    private readonly Queue<(TimeSpan At, int Items, double Rus)> _recent = new();
    private readonly object _lock = new();
    private CancellationTokenSource _cancellation = new();

    protected BulkDataService(OperationHistoryService operationHistoryService)
    {
        _operationHistoryService = operationHistoryService;
    }

    public Action? ExecutionProgress { get; set; }
    public Action<string, BulkDataService>? ExecutionComplete { get; set; }

    public BulkExecutionStatus ExecutionStatus { get; protected set; }
    public bool IsRunning => ExecutionStatus is BulkExecutionStatus.Validating or BulkExecutionStatus.Executing or BulkExecutionStatus.Cancelling;
    public bool HasExecuted { get; private set; }
    public bool Success { get; protected set; }
    public string? Message { get; protected set; }

    public long TotalItemsToProcess { get; protected set; }
    public long TotalItemsCompletedSuccessfully { get; private set; }
    public long TotalItemsSkipped { get; private set; }
    public List<FailedItem> FailedItems { get; } = [];
    public double? TotalRusConsumed { get; private set; }
    public int BatchSize { get; private set; } = 100;
    public int? ContainerMaxRusPerSecond { get; private set; }

    public TimeSpan ExecutionDuration => _stopwatch.Elapsed;
    private long Processed => TotalItemsCompletedSuccessfully + TotalItemsSkipped + FailedItems.Count;
    private double Seconds => Math.Max(_stopwatch.Elapsed.TotalSeconds, 0.001);
    public double? OverallExecutionItemsPerSecond => _stopwatch.Elapsed > TimeSpan.Zero ? Processed / Seconds : null;
    public double? OverallRusPerSecond => _stopwatch.Elapsed > TimeSpan.Zero ? (TotalRusConsumed ?? 0) / Seconds : null;
    /// <summary>
    /// Rates over the last ten seconds.
    /// </summary>
    public double? RecentExecutionItemsPerSecond => Recent(x => x.Items);
    public double? RecentRusPerSecond => Recent(x => x.Rus);
    public TimeSpan EstimatedTimeToCompletion => OverallExecutionItemsPerSecond > 0 && TotalItemsToProcess > Processed
        ? TimeSpan.FromSeconds((TotalItemsToProcess - Processed) / OverallExecutionItemsPerSecond.Value)
        : TimeSpan.Zero;

    public void Cancel()
    {
        if (ExecutionStatus == BulkExecutionStatus.Executing)
        {
            ExecutionStatus = BulkExecutionStatus.Cancelling;
            _cancellation.Cancel();
            ExecutionProgress?.Invoke();
        }
    }

    /// <summary>
    /// Clears the last run; a running one is left alone.
    /// </summary>
    public void Reset()
    {
        if (IsRunning)
        {
            return;
        }

        (ExecutionStatus, HasExecuted, Success, Message) = (BulkExecutionStatus.NotStarted, false, false, null);
        (TotalItemsToProcess, TotalItemsCompletedSuccessfully, TotalItemsSkipped, TotalRusConsumed, ContainerMaxRusPerSecond) = (0, 0, 0, null, null);
        FailedItems.Clear();
        _recent.Clear();
        _stopwatch.Reset();
    }

    /// <summary>
    /// Runs a validation: the check returns null when valid, else the reason.
    /// </summary>
    protected async Task Validate(Func<Task<string?>> check)
    {
        Reset();
        ExecutionStatus = BulkExecutionStatus.Validating;
        try
        {
            Message = await check();
        }
        catch (CosmosException ex)
        {
            Message = "Validation failed: " + ExceptionUtilities.GetErrorDetails(ex).ErrorDetails;
        }
        catch (Exception ex) when (ex is FormatException or Newtonsoft.Json.JsonException or ArgumentException)
        {
            Message = "Validation failed: " + ex.Message;
        }
        Success = Message == null;
        ExecutionStatus = Success ? BulkExecutionStatus.ValidateSuccess : BulkExecutionStatus.ValidateFailed;
    }

    /// <summary>
    /// Runs the work as one bulk run recorded in the operation history. maxRusPerSecond caps the RU
    /// spent in each second (null: no cap); the batch size follows it.
    /// </summary>
    protected async Task Execute(string runType, OperationHistoryItem history, int? maxRusPerSecond, Func<CancellationToken, Task> work)
    {
        if (IsRunning)
        {
            return;
        }

        var total = TotalItemsToProcess;
        Reset();
        (TotalItemsToProcess, HasExecuted, ExecutionStatus) = (total, true, BulkExecutionStatus.Executing);
        SetMaxRusPerSecond(maxRusPerSecond);
        _cancellation = new CancellationTokenSource();
        history.Status = OperationStatus.InProgress;
        _operationHistoryService.Add(history);
        _stopwatch.Restart();
        try
        {
            await work(_cancellation.Token);
            ExecutionStatus = _cancellation.IsCancellationRequested ? BulkExecutionStatus.Cancelled
                : FailedItems.Count > 0 ? BulkExecutionStatus.SuccessWithErrors : BulkExecutionStatus.Success;
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            ExecutionStatus = BulkExecutionStatus.Cancelled;
        }
        catch (CosmosException ex)
        {
            (ExecutionStatus, Message) = (BulkExecutionStatus.Failed, ExceptionUtilities.GetErrorDetails(ex).ErrorDetails);
        }
        catch (Exception ex)
        {
            (ExecutionStatus, Message) = (BulkExecutionStatus.Failed, ex.Message);
        }
        _stopwatch.Stop();
        Success = ExecutionStatus is BulkExecutionStatus.Success or BulkExecutionStatus.SuccessWithErrors;
        Message ??= $"{TotalItemsCompletedSuccessfully:N0} done, {TotalItemsSkipped:N0} skipped, {FailedItems.Count:N0} failed.";
        _operationHistoryService.Update(history.Id, x =>
        {
            x.Status = ExecutionStatus switch
            {
                BulkExecutionStatus.Success => OperationStatus.Success,
                BulkExecutionStatus.SuccessWithErrors => OperationStatus.SuccessWithErrors,
                BulkExecutionStatus.Cancelled => OperationStatus.Cancelled,
                _ => OperationStatus.Failed
            };
            x.EndedAtUtc = DateTime.UtcNow;
            x.RecordsProcessed = (int)Processed;
        });
        ExecutionProgress?.Invoke();
        ExecutionComplete?.Invoke(runType, this);
    }

    /// <summary>
    /// Sets the RU/s cap of the run (null: none); a batch of writes is sized to about a tenth of it.
    /// </summary>
    protected void SetMaxRusPerSecond(int? maxRusPerSecond)
    {
        ContainerMaxRusPerSecond = maxRusPerSecond;
        BatchSize = maxRusPerSecond.HasValue ? Math.Clamp(maxRusPerSecond.Value / 10, 1, 100) : 100;
    }

    /// <summary>
    /// Runs the action on a batch of items at once. The action returns its RU charge, or null when
    /// the item was skipped; a Cosmos DB error fails that item only. Then, once the RU spent in the
    /// last second reaches the cap, waits for the rest of that second.
    /// </summary>
    protected async Task ProcessBatch(IReadOnlyCollection<JToken> items, Func<JToken, Task<double?>> action, CancellationToken cancellationToken)
    {
        await Task.WhenAll(items.Select(async item =>
        {
            try
            {
                var rus = await action(item);
                Record(rus.HasValue ? 1 : 0, rus ?? 0, skipped: !rus.HasValue);
            }
            catch (CosmosException ex) when (!cancellationToken.IsCancellationRequested)
            {
                lock (_lock)
                {
                    FailedItems.Add(new FailedItem((string?)(item as JObject)?["id"] ?? string.Empty, $"{(int)ex.StatusCode} {ExceptionUtilities.GetErrorDetails(ex).ErrorDetails}"));
                }
                Record(0, ex.RequestCharge);
            }
        }));
        ExecutionProgress?.Invoke();
        await Throttle(ContainerMaxRusPerSecond, cancellationToken);
    }

    /// <summary>
    /// Counts RU spent outside the batches, such as reading the pages of a query.
    /// </summary>
    protected Task RecordRus(double rus, int? maxRusPerSecond, CancellationToken cancellationToken)
    {
        Record(0, rus);
        return Throttle(maxRusPerSecond, cancellationToken);
    }

    private void Record(int completed, double rus, bool skipped = false)
    {
        lock (_lock)
        {
            TotalItemsCompletedSuccessfully += completed;
            TotalItemsSkipped += skipped ? 1 : 0;
            TotalRusConsumed = (TotalRusConsumed ?? 0) + rus;
            _recent.Enqueue((_stopwatch.Elapsed, completed, rus));
            while (_recent.Count > 0 && _recent.Peek().At < _stopwatch.Elapsed - TimeSpan.FromSeconds(10))
            {
                _recent.Dequeue();
            }
        }
    }

    private async Task Throttle(int? maxRusPerSecond, CancellationToken cancellationToken)
    {
        double spent;
        lock (_lock)
        {
            spent = _recent.Where(x => x.At > _stopwatch.Elapsed - TimeSpan.FromSeconds(1)).Sum(x => x.Rus);
        }
        if (maxRusPerSecond.HasValue && spent >= maxRusPerSecond)
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(spent / maxRusPerSecond.Value, 10)), cancellationToken);
        }
    }

    private double? Recent(Func<(TimeSpan At, int Items, double Rus), double> value)
    {
        lock (_lock)
        {
            var window = Math.Min(10, Seconds);
            return _recent.Count == 0 ? null : _recent.Sum(value) / window;
        }
    }

    /// <summary>
    /// Null when the query's first document has an id (or there is none); with a count query, also
    /// counts the documents to process.
    /// </summary>
    protected async Task<string?> CheckQuery(DataManager dataManager, string database, string container, string query, string? countQuery)
    {
        var first = await dataManager.GetQueryResult(database, container, query, 1, false);
        if (first.Rows.Count > 0 && first.Rows[0].GetData("id").Type == DataPointType.Null)
        {
            return "The query must return the id column.";
        }
        if (countQuery != null)
        {
            TotalItemsToProcess = await Count(dataManager, database, container, countQuery);
        }
        return null;
    }

    /// <summary>
    /// The count query's result, or 0 when there is none.
    /// </summary>
    protected static async Task<long> Count(DataManager dataManager, string database, string container, string countQuery)
    {
        var result = await dataManager.GetQueryResult(database, container, countQuery, 1, false);
        return result.Rows.FirstOrDefault()?.GetData("$1").RawValue as long? ?? 0;
    }

    /// <summary>
    /// The partition key of a document for the container's key paths; a missing value counts as none.
    /// </summary>
    protected static async Task<Func<JObject, PartitionKey>> PartitionKeyOf(Container container)
    {
        var paths = (await container.ReadContainerAsync()).Resource.PartitionKeyPaths ?? [];
        return document =>
        {
            var builder = new PartitionKeyBuilder();
            foreach (var value in paths.Select(path => Select(document, path)))
            {
                _ = value switch
                {
                    null => builder.AddNoneType(),
                    { Type: JTokenType.Null } => builder.AddNullValue(),
                    { Type: JTokenType.Boolean } => builder.Add((bool)value),
                    { Type: JTokenType.Integer or JTokenType.Float } => builder.Add((double)value),
                    _ => builder.Add((string?)value)
                };
            }
            return builder.Build();
        };
    }

    /// <summary>
    /// The value at a path such as "/address/city", where "~1" stands for '/' and "~0" for '~' in a name.
    /// </summary>
    protected static JToken? Select(JToken document, string path)
    {
        foreach (var name in path.Trim('/').Split('/').Select(x => x.Replace("~1", "/").Replace("~0", "~")))
        {
            document = document is JObject obj ? obj[name]! : null!;
            if (document == null)
            {
                return null;
            }
        }
        return document;
    }

    protected static bool IsConflict(CosmosException ex) => ex.StatusCode == HttpStatusCode.Conflict;
}
