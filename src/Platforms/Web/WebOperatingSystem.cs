using PriveRex.Managers.Distribution;
using PriveRex.Managers.Interfaces;
using PriveRex.Platforms.Windows;

namespace PriveRex.Platforms.Web;

/// <summary>
/// The system seen from the web host: the window is a browser tab, which the server cannot raise.
/// </summary>
public class WebOperatingSystem : IOperatingSystem
{
    public bool IsDeployedFromMicrosoftStore => WindowsPackageIdentity.Kind == InstallationKind.Store;

    public void BringToForeground()
    {
    }
}
