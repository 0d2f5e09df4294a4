/*
 * Records long-running operations in memory, capped at the 100 most recently started. It loads
 * them from a JSON file under the distribution root when it is built, and writes them back one
 * minute after the last change. Add and Update change the list under a shared lock, then schedule
 * a save and raise Changed outside it. Flush writes at once, and both loading and writing are
 * skipped when the distribution is read-only.
 */
using PriveRex.Managers.Distribution;
using PriveRex.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.IO;

namespace PriveRex.Managers;

public class OperationHistoryService
{
    /// <summary>
    /// The cap applies when loading, after each Add or Update, and when writing the file.
    /// </summary>
    private const int MaxItems = 100;
    private readonly object _syncLock = new();
    private readonly List<OperationHistoryItem> _items = [];
    private readonly ILogger<OperationHistoryService> _logger;

    public event Action? Changed;

    public OperationHistoryService(ILogger<OperationHistoryService> logger)
    {
        _logger = logger;
        Load();
    }

    public IReadOnlyList<OperationHistoryItem> Operations
    {
        get
        {
            lock (_syncLock)
            {
                // Returns a sorted copy, so callers can enumerate it while other threads change
                // the list.
                return _items.OrderByDescending(x => x.StartedAtUtc).ToList();
            }
        }
    }
    public bool HasInProgress
    {
        get
        {
            lock (_syncLock)
            {
                return _items.Any(x => x.Status == OperationStatus.InProgress);
            }
        }
    }

    public OperationHistoryItem Add(OperationHistoryItem item)
    {
        lock (_syncLock)
        {
            // Missing Ids and start times are filled in, so every stored item can be matched and
            // ranked by StartedAtUtc.
            if (item.Id == Guid.Empty)
            {
                item.Id = Guid.NewGuid();
            }

            if (item.StartedAtUtc == default)
            {
                item.StartedAtUtc = DateTime.UtcNow;
            }

            // Adding an item whose Id is already stored replaces the old entry, so Ids stay
            // unique.
            _items.RemoveAll(x => x.Id == item.Id);
            _items.Add(item);
            TrimToMostRecentMax();
        }

        ScheduleSave();
        Changed?.Invoke();

        return item;
    }

    public bool Update(Guid id, Action<OperationHistoryItem> updateAction)
    {
        var updated = false;
        lock (_syncLock)
        {
            var item = _items.FirstOrDefault(x => x.Id == id);
            if (item == null)
            {
                return false;
            }

            // The action runs under the lock and can change StartedAtUtc, so trimming is repeated
            // afterwards.
            updateAction(item);
            TrimToMostRecentMax();
            updated = true;
        }

        if (updated)
        {
            ScheduleSave();
            Changed?.Invoke();
        }

        return updated;
    }

    private static readonly TimeSpan SaveDebounceDelay = TimeSpan.FromMinutes(1);
    private CancellationTokenSource? _saveDebounceCancellationTokenSource;


    private void Load()
    {
        if (DistributionData.ReadOnly) return;
        try
        {
            var path = GetOperationHistoryFilePath();
            if (!File.Exists(path))
            {
                return;
            }

            var json = File.ReadAllText(path);
            var items = JsonConvert.DeserializeObject<List<OperationHistoryItem>>(json) ?? [];
            foreach (var item in items)
            {
                // An operation saved as in progress cannot still be running after a reload, so it
                // is marked Unknown and HasInProgress does not report it.
                if (item.Status == OperationStatus.InProgress)
                {
                    item.Status = OperationStatus.Unknown;
                }
            }

            lock (_syncLock)
            {
                _items.Clear();
                _items.AddRange(items.OrderByDescending(x => x.StartedAtUtc).Take(MaxItems));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OperationHistoryService - Failed to load operation history");
        }
    }

    private void TrimToMostRecentMax()
    {
        if (_items.Count <= MaxItems)
        {
            return;
        }

        // Keeps the newest items by start time; with 101 items, the one that started first is
        // removed.
        var keepIds = _items.OrderByDescending(x => x.StartedAtUtc).Take(MaxItems).Select(x => x.Id).ToHashSet();
        _items.RemoveAll(x => !keepIds.Contains(x.Id));
    }

    /// <summary>
    /// Each call cancels the pending delay and starts a new one, so a burst of changes causes a
    /// single write. For example, changes at 0s and 30s produce one write at about 90s. The swap of
    /// token sources happens under the lock so that only the latest delay survives.
    /// </summary>
    private void ScheduleSave()
    {
        CancellationTokenSource? existingCancellationTokenSource;
        CancellationTokenSource currentCancellationTokenSource;

        lock (_syncLock)
        {
            existingCancellationTokenSource = _saveDebounceCancellationTokenSource;

            currentCancellationTokenSource = new CancellationTokenSource();
            _saveDebounceCancellationTokenSource = currentCancellationTokenSource;
        }

        if (existingCancellationTokenSource != null)
        {
            try
            {
                existingCancellationTokenSource.Cancel();
                existingCancellationTokenSource.Dispose();
            }
            catch
            {
            }
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // A cancelled delay throws TaskCanceledException, which the catch below ignores.
                await Task.Delay(SaveDebounceDelay, currentCancellationTokenSource.Token);

                if (currentCancellationTokenSource.IsCancellationRequested)
                {
                    return;
                }

                Save();
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OperationHistoryService - Failed to save operation history");
            }
        });
    }

    private void Save()
    {
        try
        {
            Flush();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "OperationHistoryService - Failed to write operation history to disk");
        }
    }

    private static string GetOperationHistoryFilePath()
    {
        var root = DistributionData.Root;

        return Path.Combine(root, "operationhistory.json");
    }

    /// <summary>
    /// Unlike Save, this lets write errors reach the caller. It holds the lock while serializing so
    /// the list cannot change during the write.
    /// </summary>
    public void Flush()
    {
        if (DistributionData.ReadOnly) return;
        lock (_syncLock)
        {
            var payload = JsonConvert.SerializeObject(_items.OrderByDescending(x => x.StartedAtUtc).Take(MaxItems).ToList(), Formatting.Indented);
            File.WriteAllText(GetOperationHistoryFilePath(), payload);
        }
    }
}
