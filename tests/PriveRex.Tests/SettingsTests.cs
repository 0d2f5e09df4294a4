/*
 * Covers the settings manager's start-up. A first start raises the install and settings events and
 * writes files that pass validation, with the connection string kept out of plain text. A start
 * after a different version raises the update event, and validation rejects malformed data files.
 */
using PriveRex.Managers;
using PriveRex.Managers.Distribution;
using PriveRex.Models;
using Microsoft.Maui.ApplicationModel;

namespace PriveRex.Tests;

public class SettingsTests
{
    [Fact]
    public void First_start_writes_valid_files_and_a_saved_connection_reads_back_decrypted()
    {
        var root = TestData.NewRoot();
        var events = new EventService();
        var raised = new List<string>();
        events.OnAppFirstInstall += () => raised.Add("install");
        events.OnSettingsUpdated += () => raised.Add("settings");

        // Load on an empty data folder counts as a first install. The later SaveSettings raises
        // the settings event, and the test expects them in that order.
        var manager = new AppSettingsManager(events);
        manager.Load();
        manager.UserSettings.Connections.Add(new AppSettingConnection { Name = "Local", AuthType = AppSettingConnectionAuthType.ConnectionString, ConnectionString = "AccountEndpoint=https://localhost:8081/;AccountKey=a2V5;" });
        manager.SaveSettings();

        Assert.Equal(["install", "settings"], raised);
        // Only data files that actually exist after the first start are validated, and each must
        // pass without throwing.
        foreach (var name in DataMigration.DataFiles.Where(x => File.Exists(Path.Combine(root, x))))
        {
            DistributionData.ValidateFile(name, Path.Combine(root, name));
        }
        // The saved file must not hold the account key in readable form.
        Assert.DoesNotContain("AccountKey", File.ReadAllText(Path.Combine(root, "settings.json")));

        var reloaded = new AppSettingsManager(new EventService());
        reloaded.Load();
        // A fresh manager on the same folder decrypts the connection string back to the exact text
        // that was saved and keeps the same SystemId.
        Assert.Equal("AccountEndpoint=https://localhost:8081/;AccountKey=a2V5;", reloaded.UserSettings.Connections.Single().ConnectionString);
        Assert.Equal(manager.SystemSettings.SystemId, reloaded.SystemSettings.SystemId);
    }

    [Fact]
    public void A_start_after_another_version_raises_the_update()
    {
        var root = TestData.NewRoot();
        // A system settings file recording an older installed version makes the next Load see an
        // upgrade rather than a first install.
        File.WriteAllText(Path.Combine(root, "systemsettings.json"), $"{{\"SystemId\":\"{Guid.NewGuid()}\",\"CurrentInstalledVersion\":\"1.40.0\"}}");
        var events = new EventService();
        (string? previous, string current)? update = null;
        var installed = false;
        events.OnApplicationUpdated += (previous, current) => update = (previous, current);
        events.OnAppFirstInstall += () => installed = true;

        new AppSettingsManager(events).Load();

        Assert.False(installed);
        // The update event carries the recorded version as previous and the running app's version
        // as current.
        Assert.Equal(("1.40.0", AppInfo.Current.VersionString), update);
    }

    /// <summary>
    /// Each case writes a single file that validation must refuse. The cases are a plain-text
    /// connection string, an encrypted field that is not encrypted, null Folders, an all-zero
    /// SystemId, an empty schema list and a null history entry.
    /// </summary>
    [Theory]
    [InlineData("settings.json", "{\"Connections\":[{\"PlainTextConnectionString\":\"AccountEndpoint=x\",\"Databases\":[]}],\"Preferences\":{}}")]
    [InlineData("settings.json", "{\"Connections\":[{\"EncryptedConnectionString\":\"not-encrypted\",\"Databases\":[]}],\"Preferences\":{}}")]
    [InlineData("settings.json", "{\"Connections\":[],\"Preferences\":{},\"Folders\":null}")]
    [InlineData("systemsettings.json", "{\"SystemId\":\"00000000-0000-0000-0000-000000000000\"}")]
    [InlineData("Schema.json", "[]")]
    [InlineData("operationhistory.json", "[null]")]
    public void Validation_refuses_files_the_program_cannot_use(string name, string content)
    {
        var path = Path.Combine(TestData.NewRoot(), name);
        File.WriteAllText(path, content);

        // Refusal surfaces as InvalidDataException and not as any other exception type.
        Assert.Throws<InvalidDataException>(() => DistributionData.ValidateFile(name, path));
    }
}
