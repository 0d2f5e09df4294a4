namespace PriveRex.Managers.Distribution;

/// <summary>
/// How the running program was installed, as DistributionConfig.ClassifyInstallation tells it.
/// </summary>
public enum InstallationKind
{
    Unpackaged,
    Store,
    Exe
}
