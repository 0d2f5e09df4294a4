/*
 * Asks Windows whether the running process has a package identity and passes that answer, plus the
 * package publisher when there is one, to the distribution classifier.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using PriveRex.Managers.Distribution;

namespace PriveRex.Platforms.Windows;

internal static class WindowsPackageIdentity
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length, nint fullName);

    /// <summary>
    /// The publisher is read only when HasIdentity is true, and null is passed otherwise; each read
    /// of HasIdentity calls the API again.
    /// </summary>
    public static InstallationKind Kind => DistributionConfig.ClassifyInstallation(
        HasIdentity,
        HasIdentity ? global::Windows.ApplicationModel.Package.Current.Id.Publisher : null);

    public static bool HasIdentity
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            uint length = 0;
            // Zero length and a null buffer request only a status: 15700 means no identity, 0 or
            // 122 mean identity, and any other code throws.
            int result = GetCurrentPackageFullName(ref length, 0);

            if (result == 15700) return false;
            if (result == 122 || result == 0) return true;
            throw new Win32Exception(result);
        }
    }
}
