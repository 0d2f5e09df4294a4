using Flurl;
using Flurl.Http;
using Microsoft.JSInterop;
using MudBlazor;
using PriveRex.Managers.Distribution;
using PriveRex.Platforms.Windows;
using PriveRex.Settings;

namespace PriveRex.Managers;

/// <summary>
/// Services of the window: messages, confirmations, clipboard and files, flyout sizes, the pages'
/// last opened items, the bulk services and the update check. One per window.
/// </summary>
public class AppService
{
    private readonly ISnackbar _snackbar;
    private readonly IDialogService _dialogService;
    private readonly IJSRuntime _jsRuntime;
    private readonly EventService _eventService;
    private readonly AppSettingsManager _appSettingsManager;
    private readonly ILogger<AppService> _logger;

    public AppService(ISnackbar snackbar, IDialogService dialogService, IJSRuntime jsRuntime, EventService eventService, AppSettingsManager appSettingsManager, ILogger<AppService> logger,
        BulkDataUpdaterService bulkDataUpdaterService, BulkDataTransferService bulkDataTransferService)
    {
        BulkDataUpdaterService = bulkDataUpdaterService;
        BulkDataTransferService = bulkDataTransferService;
        _snackbar = snackbar;
        _dialogService = dialogService;
        _jsRuntime = jsRuntime;
        _eventService = eventService;
        _appSettingsManager = appSettingsManager;
        _logger = logger;
    }

    public BulkDataUpdaterService BulkDataUpdaterService { get; }
    public BulkDataTransferService BulkDataTransferService { get; }

    public Guid? BulkOperationLastOpened { get; set; }
    public Guid? BulkTransferLastOpened { get; set; }

    public int WindowWidth => _eventService.WindowWidth;

    /// <summary>
    /// Half the window, between 400 and 800 pixels; 600 until the window has reported its size.
    /// </summary>
    public int FlyoutWidth => WindowWidth <= 0 ? 600 : Math.Clamp(WindowWidth / 2, 400, 800);
    public string FlyoutWidthPx => $"{FlyoutWidth}px";
    public string FlyoutWidthLargePx => $"{(WindowWidth <= 0 ? FlyoutWidth * 2 : Math.Min(FlyoutWidth * 2, WindowWidth * 9 / 10))}px";

    public void ShowSuccessMessage(string message) => _snackbar.Add(message, Severity.Success);

    public void ShowErrorMessage(string message) => _snackbar.Add(message, Severity.Error);

    public async Task<bool> ShowConfirmationDialog(string title, string message, string cancelText, string confirmText)
    {
        return await _dialogService.ShowMessageBox(title, message, yesText: confirmText, cancelText: cancelText) == true;
    }

    public Task<bool> ShowDeleteConfirmationDialog(string message) => ShowConfirmationDialog("Delete", message, "Cancel", "Delete");

    public async Task CopyTextToClipboard(string text, bool showMessage = true)
    {
        await _jsRuntime.InvokeVoidAsync("priveRex.copyText", text);
        if (showMessage)
        {
            ShowSuccessMessage("Copied to clipboard");
        }
    }

    public async Task SaveFileAsync(string fileName, byte[] data)
    {
        await _jsRuntime.InvokeVoidAsync("priveRex.saveFile", fileName, Convert.ToBase64String(data));
    }

    /// <summary>
    /// Lets the user pick a file with the given extension; null when the pick is cancelled.
    /// </summary>
    public async Task<byte[]?> GetFile(string extension)
    {
        return await _jsRuntime.InvokeAsync<byte[]?>("priveRex.openFile", "." + extension);
    }

    #region Updates

    public bool CheckingForUpdates { get; private set; }
    public bool UpdatesAvailable { get; private set; }
    public string? UpdateVersion { get; private set; }
    public bool InstallingUpdates { get; private set; }

    /// <summary>
    /// Reads the distribution config from the back end's feed and compares its latest version (the
    /// beta one on the beta track) with the running version.
    /// </summary>
    public async Task CheckForUpdatesNow()
    {
        CheckingForUpdates = true;
        try
        {
            var config = DistributionConfig.Parse(await AppSettings.ApiUrl.AppendPathSegment("distribution/config.json").GetStringAsync());
            var latest = _appSettingsManager.UserSettings.Preferences.EnableBetaUpdates ? config.LatestBetaVersion : config.LatestVersion;
            UpdatesAvailable = FullVersion(latest) > FullVersion(AppInfo.Current.VersionString);
            UpdateVersion = UpdatesAvailable ? latest : null;
            if (!UpdatesAvailable)
            {
                ShowSuccessMessage("You have the latest version.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AppService - Failed to check for updates");
            ShowErrorMessage("Failed to check for updates, please try again.");
        }
        finally
        {
            CheckingForUpdates = false;
        }
    }

    /// <summary>
    /// Updates come from the Store for store installs and from the installer for direct installs;
    /// neither can run in this host, which says so.
    /// </summary>
    public Task InstallUpdates()
    {
        InstallingUpdates = true;
        try
        {
            var kind = WindowsPackageIdentity.Kind;
            ShowErrorMessage(kind == InstallationKind.Unpackaged
                ? $"Version {UpdateVersion} cannot be installed here: this copy of PriveRex was not installed from a package."
                : $"Version {UpdateVersion} must be installed through the {(kind == InstallationKind.Store ? "Microsoft Store" : "installer")}.");
        }
        finally
        {
            InstallingUpdates = false;
        }
        return Task.CompletedTask;
    }

    private static Version FullVersion(string version)
    {
        var parsed = Version.Parse(version);
        return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
    }

    #endregion
}
