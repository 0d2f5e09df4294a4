// Stand-in for Microsoft.Maui.Essentials' AppInfo, which throws on plain net10.0 outside a MAUI host.
// Only the member the program calls: the version string, read from the program's own assembly.
namespace Microsoft.Maui.ApplicationModel;

public interface IAppInfo
{
    string VersionString { get; }
}

public static class AppInfo
{
    public static IAppInfo Current { get; } = new AssemblyAppInfo();

    private sealed class AssemblyAppInfo : IAppInfo
    {
        public string VersionString => typeof(AppInfo).Assembly.GetName().Version!.ToString(3);
    }
}
