/*
 * Keeps the in-app notification list stored in the system settings and decides which entries the
 * user sees. Local notifications come from the install and update events, and remote ones come
 * from the API service, first when settings are first loaded and then once a day. Both kinds go
 * through AddOrUpdate, which matches entries by Id. Reads filter the stored list by read age,
 * expiry, subscription state and installed version. Any change that is saved raises Changed so
 * that views can refresh.
 */
using System.Security.Cryptography;
using System.Text;
using PriveRex.Managers.Distribution;
using PriveRex.Models;
using PriveRex.Models.User;
using Microsoft.Extensions.Logging;

namespace PriveRex.Managers;

public class NotificationService
{
    /// <summary>
    /// Raised after a change is saved, and also once when the background refresh starts, even if
    /// nothing was removed.
    /// </summary>
    public event Action? Changed;
    private readonly ILogger<NotificationService> _logger;
    private readonly AppSettingsManager _appSettingsManager;
    private readonly EventService _eventService;
    private readonly ApiService _apiService;
    private readonly AccountManager _accountManager;
    /// <summary>
    /// Makes sure only the first settings update starts the refresh loop; later updates do nothing
    /// here.
    /// </summary>
    private bool _backgroundStarted;
    private readonly object _syncLock = new object();

    public NotificationService(ILogger<NotificationService> logger,
        AppSettingsManager appSettingsManager,
        EventService eventService,
        ApiService apiService,
        AccountManager accountManager)
    {
        _logger = logger;
        _appSettingsManager = appSettingsManager;
        _eventService = eventService;
        _apiService = apiService;
        _accountManager = accountManager;

        _eventService.OnAppFirstInstall += OnApplicationInstalled;
        _eventService.OnApplicationUpdated += OnApplicationUpdated;
        _eventService.OnSettingsUpdated += OnSettingsUpdated;
    }

    /// <summary>
    /// Builds a new filtered list on each read. Unread entries and entries with no read date always
    /// pass the first filter. A read entry passes only if it was read within the last 15 days, so
    /// one read 20 days ago is hidden but stays stored until cleanup. The version and subscription
    /// checks come next, and the result is sorted newest first.
    /// </summary>
    public IReadOnlyList<SystemNotificationModel> Notifications
    {
        get
        {
            var source = _appSettingsManager.SystemSettings?.Notifications ?? new List<SystemNotificationModel>();
            return source
                .Where(x => !x.IsRead || !x.DateRead.HasValue || x.DateRead.Value > DateTime.UtcNow.AddDays(-15))
                .Where(IsVisibleForCurrentVersion)
                .OrderByDescending(x => x.DateCreated)
                .ToList();
        }
    }

    /// <summary>
    /// Counts only visible entries, so unread notifications that are hidden by version, expiry or
    /// subscription are not included.
    /// </summary>
    public int UnreadCount => Notifications.Count(x => !x.IsRead);

    private void OnSettingsUpdated()
    {
        if (_backgroundStarted)
        {
            return;
        }

        // The flag is set before cleanup, so a settings update raised during cleanup or saving
        // returns at the check above.
        _backgroundStarted = true;
        CleanupNotifications();
        Changed?.Invoke();
        StartBackgroundRefresh();
    }

    private void OnApplicationInstalled()
    {
        var notification = new SystemNotificationModel
        {
            Id = BuildDeterministicGuid("local-installed-" + AppInfo.Current.VersionString),
            Title = "Welcome",
            Body = "Thank you for installing PriveRex! To get the most out of the app, check out the quick tour on the home page, then add a database connection and start querying!",
            MaximumVersion = AppInfo.Current.VersionString,
            DateCreated = DateTime.UtcNow
        };

        AddOrUpdate(notification);
    }

    private void OnApplicationUpdated(string previousVersion, string currentVersion)
    {
        var notification = new SystemNotificationModel
        {
            Id = BuildDeterministicGuid("local-updated-" + currentVersion),
            Title = "Application Updated",
            Body = $"PriveRex updated to version {currentVersion}.  To see what's new, click HELP at the top right of the page and go to the Recent Changes section.",
            MaximumVersion = currentVersion,
            DateCreated = DateTime.UtcNow
        };

        AddOrUpdate(notification);
    }

    private void StartBackgroundRefresh()
    {
        // Runs in the background and is not awaited. It fetches at once and then every 24 hours
        // for the life of the process. Failures are caught inside FetchAndMergeNotifications, so
        // the loop keeps running after a failed fetch.
        _ = Task.Run(async () =>
        {
            await FetchAndMergeNotifications();

            while (true)
            {
                await Task.Delay(TimeSpan.FromHours(24));
                await FetchAndMergeNotifications();
            }
        });
    }

    private async Task FetchAndMergeNotifications()
    {
        try
        {
            // Without a known installed version, there is nothing to send to the API and no way to
            // filter results, so the fetch is skipped.
            var currentVersion = _appSettingsManager.SystemSettings?.CurrentInstalledVersion;
            if (string.IsNullOrWhiteSpace(currentVersion))
            {
                return;
            }

            var apiNotifications = await _apiService.GetNotifications(currentVersion);
            if (apiNotifications == null || apiNotifications.Count == 0)
            {
                return;
            }

            var changed = false;
            foreach (var apiItem in apiNotifications)
            {
                var item = new SystemNotificationModel
                {
                    Id = apiItem.Id,
                    Title = apiItem.Title,
                    Body = apiItem.Body,
                    MinimumVersion = apiItem.MinimumVersion,
                    MaximumVersion = apiItem.MaximumVersion,
                    ExpirationDate = apiItem.ExpirationDate,
                    HasSubscription = apiItem.HasSubscription,
                    DateCreated = DateTime.UtcNow
                };

                // Passing false stops each item from saving and raising Changed; all changes from
                // this fetch are saved once below.
                changed |= AddOrUpdate(item, false);
            }

            changed |= CleanupNotifications(false);

            if (changed)
            {
                _appSettingsManager.SaveSystemSettings();
                Changed?.Invoke();
            }
        }
        catch (Exception ex)
        {
            // Logged only at debug level; the next attempt is the next daily cycle.
            _logger.LogDebug(ex, "Notification refresh failed.");
        }
    }

    /// <summary>
    /// Returns false for an unknown Id or an entry that is already read, in which case nothing is
    /// saved and Changed is not raised.
    /// </summary>
    public bool MarkAsRead(Guid id)
    {
        var item = _appSettingsManager.SystemSettings.Notifications.FirstOrDefault(x => x.Id == id);
        if (item == null || item.IsRead)
        {
            return false;
        }

        item.IsRead = true;
        item.DateRead = DateTime.UtcNow;
        _appSettingsManager.SaveSystemSettings();
        Changed?.Invoke();
        return true;
    }

    public void MarkAllAsRead()
    {
        var updated = false;
        // Works on the full stored list, not the filtered view, so hidden unread entries are
        // marked as read too.
        foreach (var item in _appSettingsManager.SystemSettings.Notifications.Where(x => !x.IsRead))
        {
            item.IsRead = true;
            item.DateRead = DateTime.UtcNow;
            updated = true;
        }

        if (!updated)
        {
            return;
        }

        _appSettingsManager.SaveSystemSettings();
        Changed?.Invoke();
    }

    public SystemNotificationModel? Get(Guid id)
    {
        // Searches only the visible list, so a stored entry that is filtered out returns null.
        return Notifications.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Adds the item if no stored entry has its Id; otherwise copies the remote fields onto the
    /// stored entry. Returns true when anything was added or changed. With save set to false, the
    /// caller must save and raise Changed itself.
    /// </summary>
    private bool AddOrUpdate(SystemNotificationModel item, bool save = true)
    {
        lock (_syncLock)
        {
            var systemSettings = _appSettingsManager.SystemSettings;
            if (systemSettings == null)
            {
                return false;
            }

            systemSettings.Notifications ??= new List<SystemNotificationModel>();

            var existing = systemSettings.Notifications.FirstOrDefault(x => x.Id == item.Id);
            if (existing == null)
            {
                systemSettings.Notifications.Add(item);
                if (save)
                {
                    _appSettingsManager.SaveSystemSettings();
                    Changed?.Invoke();
                }

                return true;
            }

            var changed = false;
            if (!string.Equals(existing.Title, item.Title, StringComparison.Ordinal))
            {
                existing.Title = item.Title;
                changed = true;
            }

            if (!string.Equals(existing.Body, item.Body, StringComparison.Ordinal))
            {
                existing.Body = item.Body;
                changed = true;
            }

            // Version bounds are compared ignoring case, while titles and bodies must match
            // exactly.
            if (!string.Equals(existing.MinimumVersion, item.MinimumVersion, StringComparison.OrdinalIgnoreCase))
            {
                existing.MinimumVersion = item.MinimumVersion;
                changed = true;
            }

            if (!string.Equals(existing.MaximumVersion, item.MaximumVersion, StringComparison.OrdinalIgnoreCase))
            {
                existing.MaximumVersion = item.MaximumVersion;
                changed = true;
            }

            if (existing.ExpirationDate != item.ExpirationDate)
            {
                existing.ExpirationDate = item.ExpirationDate;
                changed = true;
            }
            
            if (existing.HasSubscription != item.HasSubscription)
            {
                existing.HasSubscription = item.HasSubscription;
                changed = true;
            }

            if (changed && save)
            {
                _appSettingsManager.SaveSystemSettings();
                Changed?.Invoke();
            }

            return changed;
        }
    }

    /// <summary>
    /// Drops entries created more than 180 days ago, whether or not they were read, and puts a new
    /// list in place of the old one. It saves only when something was removed and save is true, and
    /// it never raises Changed itself.
    /// </summary>
    private bool CleanupNotifications(bool save = true)
    {
        var systemSettings = _appSettingsManager.SystemSettings;
        if (systemSettings?.Notifications == null || systemSettings.Notifications.Count == 0)
        {
            return false;
        }

        var nowUtc = DateTime.UtcNow;
        var originalCount = systemSettings.Notifications.Count;

        systemSettings.Notifications = systemSettings.Notifications
            .Where(x => x.DateCreated > nowUtc.AddDays(-180))
            .ToList();

        var changed = originalCount != systemSettings.Notifications.Count;
        if (changed && save)
        {
            _appSettingsManager.SaveSystemSettings();
        }

        return changed;
    }

    private bool IsVisibleForCurrentVersion(SystemNotificationModel notification)
    {
        // An entry expires at its expiration instant; one that expires exactly now is already
        // hidden.
        if (notification.ExpirationDate.HasValue && notification.ExpirationDate.Value <= DateTime.UtcNow)
        {
            return false;
        }

        if (!IsSubscriptionMatch(notification))
        {
            return false;
        }

        return IsVersionMatch(notification, _appSettingsManager.SystemSettings.CurrentInstalledVersion);
    }

    /// <summary>
    /// A null HasSubscription shows the entry to everyone. True shows it only when the primary
    /// account is signed in and has a subscription, and false shows it only when that is not the
    /// case.
    /// </summary>
    private bool IsSubscriptionMatch(SystemNotificationModel notification)
    {
        if (!notification.HasSubscription.HasValue)
        {
            return true;
        }

        var isSubscribed = _accountManager.IsPrimaryAccountAuthenticated
                           && _accountManager.UserData?.HasSubscription == true;

        if (notification.HasSubscription.Value)
        {
            return isSubscribed;
        }

        return !isSubscribed;
    }

    /// <summary>
    /// Both bounds are inclusive. For example, with a minimum of 1.2.0 and a maximum of 1.4.0,
    /// version 1.4.0 is shown and 1.5.0 is not. A bound that is blank or cannot be parsed is
    /// ignored, but an installed version that cannot be parsed hides every entry.
    /// </summary>
    private static bool IsVersionMatch(SystemNotificationModel notification, string currentVersion)
    {
        if (!Version.TryParse(currentVersion, out var current))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(notification.MinimumVersion) && Version.TryParse(notification.MinimumVersion, out var minimum))
        {
            if (current < minimum)
            {
                return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(notification.MaximumVersion) && Version.TryParse(notification.MaximumVersion, out var maximum))
        {
            if (current > maximum)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An MD5 hash is 16 bytes, which is exactly a Guid's size, so the same input string always
    /// gives the same Id.
    /// </summary>
    private static Guid BuildDeterministicGuid(string input)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(input));
        return new Guid(hash);
    }
}
