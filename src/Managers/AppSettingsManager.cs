using Newtonsoft.Json;
using PriveRex.Managers.Distribution;
using PriveRex.Models;
using PriveRex.Utilities;

namespace PriveRex.Managers;

/// <summary>
/// Loads and saves the user's settings (settings.json), this installation's settings
/// (systemsettings.json) and the container schemas (Schema.json) under DistributionData.Root.
/// Nothing is written while the distribution data is read-only.
/// </summary>
public class AppSettingsManager
{
    private const string SettingsFile = "settings.json";
    private const string SystemSettingsFile = "systemsettings.json";
    private const string SchemaFile = "Schema.json";

    private readonly EventService _eventService;
    private readonly object _saveLock = new();

    public static Guid SystemId { get; private set; }
    public static Guid SessionId { get; } = Guid.NewGuid();

    public AppSettings UserSettings { get; private set; } = new();
    public SystemSettingsModel SystemSettings { get; private set; } = new();
    public ContainerSchemaSettingsModel SchemaSettings { get; private set; } = new();

    public AppSettingsManager(EventService eventService)
    {
        _eventService = eventService;
    }

    /// <summary>
    /// Called once by the start. A missing systemsettings.json means a first install; a stored version
    /// other than the running one means an update. The settings-updated event follows either way.
    /// </summary>
    public void Load()
    {
        UserSettings = Read<AppSettings>(SettingsFile) ?? new();
        SchemaSettings = Read<ContainerSchemaSettingsModel>(SchemaFile, true) ?? new();
        var systemSettings = Read<SystemSettingsModel>(SystemSettingsFile);
        SystemSettings = systemSettings ?? new() { SystemId = Guid.NewGuid() };
        SystemId = SystemSettings.SystemId;

        var previousVersion = SystemSettings.CurrentInstalledVersion;
        var currentVersion = AppInfo.Current.VersionString;
        SystemSettings.CurrentInstalledVersion = currentVersion;

        SaveSettings();
        SaveSystemSettings();
        SaveSchemaSettings();

        if (systemSettings == null)
        {
            _eventService.AppFirstInstall();
        }
        else if (previousVersion != currentVersion)
        {
            _eventService.ApplicationUpdated(previousVersion, currentVersion);
        }
        _eventService.SettingsUpdated();
    }

    public void SaveSettings()
    {
        // A connection whose Entra account was removed can no longer fetch its key.
        foreach (var connection in UserSettings.Connections)
        {
            connection.ConnectionWarning = connection.AuthType == AppSettingConnectionAuthType.AzureAuth && UserSettings.GetEntraAccount(connection.EntraAccountId, null) == null
                ? AuthenticationExceptionType.EntraAccountMissing.GetDescription()
                : null;
        }
        Write(SettingsFile, JsonConvert.SerializeObject(UserSettings, Formatting.Indented));
    }

    public void SaveSystemSettings() => Write(SystemSettingsFile, JsonConvert.SerializeObject(SystemSettings, Formatting.Indented));

    public void SaveSchemaSettings() => Write(SchemaFile, System.Text.Json.JsonSerializer.Serialize(SchemaSettings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

    private static T? Read<T>(string name, bool systemTextJson = false) where T : class
    {
        var path = Path.Combine(DistributionData.Root, name);
        if (!File.Exists(path))
        {
            return null;
        }

        var text = File.ReadAllText(path);
        return systemTextJson ? System.Text.Json.JsonSerializer.Deserialize<T>(text) : JsonConvert.DeserializeObject<T>(text);
    }

    private void Write(string name, string content)
    {
        if (DistributionData.ReadOnly)
        {
            return;
        }

        lock (_saveLock)
        {
            File.WriteAllText(Path.Combine(DistributionData.Root, name), content);
        }
    }
}
