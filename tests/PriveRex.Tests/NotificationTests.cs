/*
 * Checks that NotificationService shows the notices merged into the stored system settings, and
 * which stored notices it hides.
 */
using Microsoft.Maui.ApplicationModel;
using PriveRex.Managers;
using PriveRex.Models;

namespace PriveRex.Tests;

public class NotificationTests
{
    [Fact]
    public async Task The_welcome_and_the_server_notices_land_in_the_system_settings()
    {
        using var program = new ProgramFixture();
        var root = PriveRex.Managers.Distribution.DistributionData.Root;

        // Waits until the saved systemsettings.json contains the given text, showing that the
        // startup merge reached disk before the titles are read.
        var merged = await TestData.WaitFor(() => File.ReadAllText(Path.Combine(root, "systemsettings.json")).Contains("6f1d3c2a-4b5e-4f70-9a8b-1c2d3e4f5a6b"));

        Assert.True(merged);
        var titles = program.Get<NotificationService>().Notifications.Select(x => x.Title).ToList();
        Assert.Contains("Welcome", titles);
        Assert.Contains("Bulk transfers", titles);
    }

    [Fact]
    public async Task Only_notices_for_this_version_and_user_stay_visible()
    {
        using var program = new ProgramFixture();
        var service = program.Get<NotificationService>();
        var settings = program.Get<AppSettingsManager>().SystemSettings;
        // Waiting until both startup notices are stored and saved means clearing the list leaves
        // only the notices added below.
        await TestData.WaitFor(() => settings.Notifications.Count == 2 && File.ReadAllText(Path.Combine(PriveRex.Managers.Distribution.DistributionData.Root, "systemsettings.json")).Contains("Bulk transfers"));
        var stored = settings.Notifications;
        stored.Clear();
        SystemNotificationModel Notice(string title) { var n = new SystemNotificationModel { Id = Guid.NewGuid(), Title = title, DateCreated = DateTime.UtcNow }; stored.Add(n); return n; }

        Notice("current");
        Notice("newer version").MinimumVersion = "99.0";
        Notice("older version").MaximumVersion = "1.0";
        Notice("subscribers").HasSubscription = true;
        Notice("non-subscribers").HasSubscription = false;
        Notice("expired").ExpirationDate = DateTime.UtcNow.AddMinutes(-1);
        var readLongAgo = Notice("read long ago");
        (readLongAgo.IsRead, readLongAgo.DateRead) = (true, DateTime.UtcNow.AddDays(-16));

        // Of the seven notices only current and non-subscribers stay visible: both version limits,
        // the subscriber-only notice, the expired one and the one read 16 days ago are hidden.
        // Marking current as read succeeds once, and non-subscribers stays unread.
        Assert.Equal(["current", "non-subscribers"], service.Notifications.Select(x => x.Title).Order());
        Assert.True(service.MarkAsRead(stored[0].Id));
        Assert.False(service.MarkAsRead(stored[0].Id));
        Assert.Equal(1, service.UnreadCount);
    }
}
