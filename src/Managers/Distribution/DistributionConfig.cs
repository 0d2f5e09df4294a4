/*
 * Parses and checks the distribution JSON that describes the feed, the release versions and an
 * optional installer offer. It also holds small pure predicates that classify the running
 * installation by package identity, publisher and version. Parse and ParseMigrationOffer
 * deserialize the same DistributionConfig shape. Parse checks the feed URL and version strings,
 * while ParseMigrationOffer validates only the installer offer, against a feed base URL supplied
 * by the caller rather than the one in the JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PriveRex.Managers.Distribution;

public sealed class InstallerMigrationConfig
{
    public bool Enabled { get; set; }
    public string Version { get; set; } = "";
    public string InstallerUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";

    public void Validate(string feedBaseUrl)
    {
        // A disabled offer is rejected outright.
        if (!Enabled) throw new InvalidDataException("Installer migration is not enabled.");
        var feed = DistributionConfig.RequireHttps(feedBaseUrl);
        var installer = DistributionConfig.RequireHttps(InstallerUrl);
        if (!System.Version.TryParse(Version, out var installedVersion) || installedVersion < new System.Version(2, 0, 0, 0)) throw new InvalidDataException("Invalid EXE version.");
        // The installer must be on the feed's host, and its path must start with the feed path,
        // case-sensitively. With feed path /releases/, /releases/app.exe passes and /other/app.exe
        // fails.
        if (installer.Host != feed.Host || !installer.AbsolutePath.StartsWith(feed.AbsolutePath, StringComparison.Ordinal)) throw new InvalidDataException("Installer is outside the configured distribution host/path.");
        if (!DistributionConfig.IsSha256(Sha256)) throw new InvalidDataException("Invalid installer SHA-256.");
    }
}

public sealed class DistributionConfig
{
    public const string PackageId = "Renvilin.PriveRex";
    public const string StorePublisher = "CN=00000000-0000-0000-0000-000000000000";
    public const string DirectPublisher = "CN=Renvilin, O=Renvilin, L=Sampleton, S=Nowhere, C=US";
    public string FeedBaseUrl { get; set; } = "";
    public string LatestVersion { get; set; } = "2.0.0.0";
    public string LatestBetaVersion { get; set; } = "2.0.0.0";
    public InstallerMigrationConfig? ExeMigration { get; set; }

    public static DistributionConfig Parse(string json)
    {
        var config = JsonSerializer.Deserialize<DistributionConfig>(json) ?? throw new InvalidDataException("Missing EXE configuration.");
        RequireHttps(config.FeedBaseUrl);
        if (!System.Version.TryParse(config.LatestVersion, out _) || !System.Version.TryParse(config.LatestBetaVersion, out _)) throw new InvalidDataException("Invalid release versions.");
        return config;
    }
    public static Uri RequireHttps(string value)
    {
        if (!(Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps && string.IsNullOrEmpty(uri.UserInfo) && string.IsNullOrEmpty(uri.Query)) || !string.IsNullOrEmpty(uri.Fragment)) throw new InvalidDataException("An absolute HTTPS URL without credentials/query/fragment is required.");
        return uri;
    }
    public static InstallerMigrationConfig? ParseMigrationOffer(string json, string controlledFeedBaseUrl)
    {
        var config = JsonSerializer.Deserialize<DistributionConfig>(json) ?? throw new InvalidDataException("Missing EXE offer metadata.");
        // A missing or disabled offer yields null instead of an error.
        if (config.ExeMigration?.Enabled != true) return null;
        config.ExeMigration.Validate(controlledFeedBaseUrl);
        return config.ExeMigration;
    }
    /// <summary>
    /// True only for exactly 64 hexadecimal characters in either case, the length of a hex SHA-256
    /// digest.
    /// </summary>
    public static bool IsSha256(string value) => value is not null && value.Length == 64 && value.All(System.Uri.IsHexDigit);
    public static bool IsNewExeVersion(int major, int minor, int build, int revision) => major >= 2 && minor >= 0 && build >= 0 && revision >= 0;
    public static bool ShouldWarnOldInstallation(bool hasPackageIdentity, string? name, string? publisher, bool newExeInstalled) => hasPackageIdentity && name == PackageId && publisher == DirectPublisher && newExeInstalled;
    public static bool MatchesExecutableVersion(int major, int minor, int build, int revision, string expected) => major >= 0 && minor >= 0 && build >= 0 && revision >= 0 && System.Version.TryParse(expected, out var parsed) && new System.Version(major, minor, build, revision) == parsed;
    /// <summary>
    /// Without package identity the installation is Unpackaged. With identity, only the store
    /// publisher counts as Store, and every other publisher is treated as Exe.
    /// </summary>
    public static InstallationKind ClassifyInstallation(bool hasPackageIdentity, string? publisher) => !hasPackageIdentity ? InstallationKind.Unpackaged : publisher == StorePublisher ? InstallationKind.Store : InstallationKind.Exe;
    public static bool IsFinalDirectVersion(string? value) => System.Version.TryParse(value, out var version) && version.Major == 1 && version.Minor == 40;
    /// <summary>
    /// Uses the same identity test as ShouldWarnOldInstallation, with the opposite newExeInstalled
    /// condition and the added 1.40 version check.
    /// </summary>
    public static bool ShouldOfferExeMigration(bool hasPackageIdentity, string? name, string? publisher, string? version, bool newExeInstalled = false) => hasPackageIdentity && name == PackageId && publisher == DirectPublisher && IsFinalDirectVersion(version) && !newExeInstalled;
    /// <summary>
    /// The EXE build keeps its data in a fixed subfolder under LocalApplicationData. Packaged
    /// builds use the supplied app data directory, which must then be non-null.
    /// </summary>
    public static string ResolveDataRoot(bool isExe, string localAppData, string? packagedAppData) => isExe ? Path.Combine(localAppData, "Renvilin", "PriveRex") : Path.Combine(packagedAppData!, "PriveRex");
}
