/*
 * Checks that operation history written by one service instance and flushed is read back by a new
 * instance, trimmed to the newest 100 entries, and that an entry still InProgress at save time
 * comes back as Unknown.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PriveRex.Managers;
using PriveRex.Models;

namespace PriveRex.Tests;

public class OperationHistoryTests
{
    [Fact]
    public void The_newest_hundred_runs_are_kept_and_one_cut_off_by_a_restart_becomes_unknown()
    {
        TestData.NewRoot();
        var history = new OperationHistoryService(NullLogger<OperationHistoryService>.Instance);
        var start = DateTime.UtcNow.AddHours(-1);
        for (var i = 0; i < 105; i++)
        {
            history.Add(new OperationHistoryItem { Type = OperationType.BulkUpdate, StartedAtUtc = start.AddMinutes(i), Status = OperationStatus.Success });
        }
        var running = history.Add(new OperationHistoryItem { Type = OperationType.BulkTransfer, Status = OperationStatus.InProgress });

        history.Flush();
        var reloaded = new OperationHistoryService(NullLogger<OperationHistoryService>.Instance).Operations;

        Assert.Equal(100, reloaded.Count);
        // 106 entries went in, so six are dropped. These are the successes started at minutes 0
        // through 5, which are the oldest. The in-progress entry, added last, is kept.
        Assert.DoesNotContain(reloaded, x => x.StartedAtUtc < start.AddMinutes(6));
        Assert.Equal(OperationStatus.Unknown, reloaded.Single(x => x.Id == running.Id).Status);
    }
}
