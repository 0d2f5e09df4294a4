/*
 * Decides where the application keeps its data and its authentication cache, depending on whether
 * it runs as the EXE build. On EXE startup it also imports or re-validates the data files.
 * PrepareStartup runs the import through a DataMigration wired to ValidateFile and Log. Any
 * exception switches the process into ReadOnly mode and sets a user-facing StartupMessage.
 * ValidateFile checks each known file's JSON shape and contents, and Log appends timestamped lines
 * under the data root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriveRex.Models;
using PriveRex.Platforms.Windows;
using Microsoft.Identity.Client.Extensions.Msal;
using Microsoft.Maui.Storage;
using Newtonsoft.Json.Linq;

namespace PriveRex.Managers.Distribution;

public static class DistributionData
{
    public static bool IsExe => WindowsPackageIdentity.Kind == InstallationKind.Exe;
    /// <summary>
    /// Set only by PrepareStartup when import or validation throws, and never cleared in this
    /// class.
    /// </summary>
    public static bool ReadOnly { get; private set; }
    public static MigrationReceipt? StartupReceipt { get; private set; }
    public static string? StartupMessage { get; private set; }
    /// <summary>
    /// Each access recomputes the path and creates the folder if needed. In the EXE build the
    /// packaged app data directory is not consulted.
    /// </summary>
    public static string Root { get { var root = DistributionConfig.ResolveDataRoot(IsExe, System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), IsExe ? "" : FileSystem.Current.AppDataDirectory); Directory.CreateDirectory(root); return root; } }
    /// <summary>
    /// The EXE build keeps the token cache inside the data root; other builds use the MSAL cache
    /// helper's default user root.
    /// </summary>
    public static string AuthCacheRoot { get { var root = IsExe ? Path.Combine(Root, "AuthCache") : MsalCacheHelper.UserRootDirectory; Directory.CreateDirectory(root); return root; } }
    public static DataMigration CreateMigration() => new(ValidateFile, Log);
    public static void PrepareStartup()
    {
        // Non-EXE builds skip migration and validation, so ReadOnly stays false for them.
        if (!IsExe) return;
        try
        {
            // Source discovery runs only when no marker exists. With a marker, a null source is
            // passed, and Import re-checks the marker and returns null.
            StartupReceipt = CreateMigration().Import(!File.Exists(Path.Combine(Root, DataMigration.MarkerName)) ? MsixDataDiscovery.FindSource() : null, Root);
            // When nothing was imported, the existing data files are still validated, so a damaged
            // file here also leads to read-only mode.
            if (StartupReceipt == null)
                foreach (var name in DataMigration.DataFiles) { var path = Path.Combine(Root, name); if (File.Exists(path)) ValidateFile(name, path); }
            if (StartupReceipt != null)
            {
                var preserved = StartupReceipt.PreservedDestinationFiles;
                // For example, preserved settings.json and Schema.json add "Existing destination
                // files were preserved: settings.json, Schema.json. " between the fixed sentences.
                StartupMessage = "Settings migration completed and validated. Original MSIX data was retained. " + (preserved.Count == 0 ? "" : "Existing destination files were preserved: " + string.Join(", ", preserved) + ". ") + "Microsoft sign-in may be required again.";
            }
        }
        catch (Exception ex)
        {
            ReadOnly = true;
            // Only the exception type name is logged, not its message.
            Log("Startup migration/validation failed (" + ex.GetType().Name + "). No success marker for failed imports. Recovery session is read-only.");
            StartupMessage = "Settings migration or data validation failed. This session uses temporary defaults and will not save changes. Your original data is retained. Close PriveRex, contact support with the distribution log, and retry after recovery.";
        }
    }
    public static void ValidateFile(string name, string path)
    {
        try
        {
            var text = File.ReadAllText(path);
            JToken token = JToken.Parse(text);
            List<OperationHistoryItem>? history;
            switch (name)
            {
                case "settings.json":
                    // The raw token must be an object with a Connections array and a Preferences
                    // object before typed deserialization is attempted.
                    if (token.Type != JTokenType.Object || token["Connections"] is not { Type: JTokenType.Array } || token["Preferences"] is not { Type: JTokenType.Object }) throw new InvalidDataException("Invalid settings structure.");
                    var settings = Newtonsoft.Json.JsonConvert.DeserializeObject<AppSettings>(text) ?? throw new InvalidDataException("Missing settings.");
                    if (settings.Connections == null || settings.Queries == null || settings.Folders == null || settings.QueryTemplates == null || settings.BulkTransfers == null || settings.BulkUpdates == null || settings.BulkOperations == null || settings.EntraAccounts == null || settings.Preferences == null) throw new InvalidDataException("Invalid settings collections.");
                    foreach (var connection in settings.Connections)
                    {
                        // A connection that has no Databases list or holds a plaintext connection
                        // string fails validation.
                        if (connection == null || connection.Databases == null || !string.IsNullOrEmpty(connection.PlainTextConnectionString)) throw new InvalidDataException("Invalid or plaintext connection data.");
                        // The getter is read only for its effect: if it throws, the catch below
                        // turns that into a validation failure.
                        if (!string.IsNullOrEmpty(connection.EncryptedConnectionString)) _ = connection.ConnectionString;
                    }
                    break;
                case "systemsettings.json":
                    if (token.Type != JTokenType.Object || Newtonsoft.Json.JsonConvert.DeserializeObject<SystemSettingsModel>(text)?.SystemId is not { } id || id == Guid.Empty) throw new InvalidDataException("Invalid system settings.");
                    break;
                case "Schema.json":
                    if (token.Type != JTokenType.Object || Newtonsoft.Json.JsonConvert.DeserializeObject<ContainerSchemaSettingsModel>(text)?.Schemas == null) throw new InvalidDataException("Invalid schema settings.");
                    break;
                case "operationhistory.json":
                    // The file must be a JSON array whose elements all deserialize to non-null
                    // items; an empty array passes.
                    if (token.Type != JTokenType.Array || (history = Newtonsoft.Json.JsonConvert.DeserializeObject<List<OperationHistoryItem>>(text)) == null || history.Any(x => x == null)) throw new InvalidDataException("Invalid operation history.");
                    break;
                default: throw new InvalidDataException("Unsupported migration file.");
            }
        }
        catch (Exception)
        {
            // Any exception, from JSON parsing or from the explicit checks above, is replaced by
            // one InvalidDataException that names only the file.
            Log("Data validation failed: " + name);
            throw new InvalidDataException("Data validation failed: " + name);
        }
    }
    public static void Log(string message)
    {
        // Logging does nothing outside the EXE build, and any write failure is swallowed so
        // logging never breaks the caller.
        if (!IsExe) return;
        try { var dir = Path.Combine(Root, "logs"); Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "distribution.log"), DateTime.UtcNow.ToString("O") + " " + message + System.Environment.NewLine); }
        catch (Exception) { }
    }
}
