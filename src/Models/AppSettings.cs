using Newtonsoft.Json;
using System.Collections.ObjectModel;

namespace PriveRex.Models;

/// <summary>
/// The user's settings, saved as settings.json.
/// </summary>
public class AppSettings
{
    public List<AppSettingConnection> Connections { get; set; } = [];
    public List<AppSettingQuery> Queries { get; set; } = [];
    public List<AppSettngFolder> Folders { get; set; } = [];
    public ObservableCollection<AppSettingQueryTemplate> QueryTemplates { get; set; } = [];
    public List<AppSettingBulkTransfer> BulkTransfers { get; set; } = [];
    /// <summary>
    /// Bulk updates saved before bulk operations replaced them; kept so such files still load.
    /// </summary>
    public List<AppSettingBulkOperation> BulkUpdates { get; set; } = [];
    public List<AppSettingBulkOperation> BulkOperations { get; set; } = [];
    public List<AppSettingEntraAccount> EntraAccounts { get; set; } = [];
    public AppSettingPreferences Preferences { get; set; } = new();

    [JsonIgnore]
    public AppSettingEntraAccount? PrmaryAccount => EntraAccounts.FirstOrDefault(x => x.IsPrimary);

    /// <summary>
    /// Finds an account by its id or, failing that, by the Entra user's unique id.
    /// </summary>
    public AppSettingEntraAccount? GetEntraAccount(Guid? entraAccountId, string? userUniqueId)
    {
        return EntraAccounts.FirstOrDefault(x => entraAccountId.HasValue && x.Id == entraAccountId)
            ?? EntraAccounts.FirstOrDefault(x => !string.IsNullOrEmpty(userUniqueId) && x.EntraUserUniqueId == userUniqueId);
    }
}

public class AppSettingPreferences
{
    public bool DarkMode { get; set; }
    public bool EnableBetaUpdates { get; set; }
}

/// <summary>
/// The settings of this installation, saved as systemsettings.json.
/// </summary>
public class SystemSettingsModel
{
    public Guid SystemId { get; set; }
    public string? CurrentInstalledVersion { get; set; }
    public List<SystemNotificationModel> Notifications { get; set; } = [];
}
