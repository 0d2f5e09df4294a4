// Stand-in for Microsoft.Maui.Essentials' FileSystem, which throws on plain net10.0 outside a MAUI host.
// The app data folder comes from the PRIVEREX_APPDATA environment variable, so tests and tries can use a
// temporary folder; without it, a folder under the user's local application data.
namespace Microsoft.Maui.Storage;

public interface IFileSystem
{
    string AppDataDirectory { get; }
}

public static class FileSystem
{
    public static IFileSystem Current { get; } = new EnvironmentFileSystem();

    private sealed class EnvironmentFileSystem : IFileSystem
    {
        public string AppDataDirectory => Environment.GetEnvironmentVariable("PRIVEREX_APPDATA") is { Length: > 0 } folder
            ? folder
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PriveRex.App");
    }
}
