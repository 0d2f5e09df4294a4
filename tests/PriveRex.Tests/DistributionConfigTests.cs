/*
 * Checks how DistributionConfig parses the feed settings and the migration offer, and how it
 * classifies an installation and picks its data folder from the package identity.
 */
using PriveRex.Managers.Distribution;

namespace PriveRex.Tests;

public class DistributionConfigTests
{
    /// <summary>
    /// A feed address is accepted only over https and without a query string, and LatestVersion
    /// must parse as a version, so next is refused.
    /// </summary>
    [Fact]
    public void Parse_reads_an_https_feed_and_refuses_other_addresses()
    {
        var config = DistributionConfig.Parse("{\"FeedBaseUrl\":\"https://downloads.example/feed/\",\"LatestVersion\":\"2.1.0.0\",\"LatestBetaVersion\":\"2.2.0.0\"}");

        Assert.Equal("2.1.0.0", config.LatestVersion);
        Assert.Throws<InvalidDataException>(() => DistributionConfig.Parse("{\"FeedBaseUrl\":\"http://downloads.example/feed/\"}"));
        Assert.Throws<InvalidDataException>(() => DistributionConfig.Parse("{\"FeedBaseUrl\":\"https://downloads.example/?a=1\"}"));
        Assert.Throws<InvalidDataException>(() => DistributionConfig.Parse("{\"FeedBaseUrl\":\"https://downloads.example/\",\"LatestVersion\":\"next\"}"));
    }

    /// <summary>
    /// A disabled offer gives null; an enabled one must name an installer under the given feed and
    /// carry a 64-character checksum, so another host or the three-character abc throws.
    /// </summary>
    [Fact]
    public void A_migration_offer_must_point_at_the_feed_with_a_checksum()
    {
        const string feed = "https://downloads.example/feed";
        string Offer(bool enabled, string url, string sha) =>
            $"{{\"ExeMigration\":{{\"Enabled\":{enabled.ToString().ToLower()},\"Version\":\"2.0.0.0\",\"InstallerUrl\":\"{url}\",\"Sha256\":\"{sha}\"}}}}";
        var sha = new string('a', 64);

        Assert.Null(DistributionConfig.ParseMigrationOffer(Offer(false, feed + "/setup.exe", sha), feed));
        Assert.NotNull(DistributionConfig.ParseMigrationOffer(Offer(true, feed + "/setup.exe", sha), feed));
        Assert.Throws<InvalidDataException>(() => DistributionConfig.ParseMigrationOffer(Offer(true, "https://elsewhere.example/feed/setup.exe", sha), feed));
        Assert.Throws<InvalidDataException>(() => DistributionConfig.ParseMigrationOffer(Offer(true, feed + "/setup.exe", "abc"), feed));
    }

    [Fact]
    public void Installation_kind_and_data_root_follow_the_package_identity()
    {
        Assert.Equal(InstallationKind.Unpackaged, DistributionConfig.ClassifyInstallation(false, null));
        Assert.Equal(InstallationKind.Store, DistributionConfig.ClassifyInstallation(true, DistributionConfig.StorePublisher));
        Assert.Equal(InstallationKind.Exe, DistributionConfig.ClassifyInstallation(true, DistributionConfig.DirectPublisher));
        Assert.Equal(Path.Combine("/local", "Renvilin", "PriveRex"), DistributionConfig.ResolveDataRoot(true, "/local", null));
        Assert.Equal(Path.Combine("/packaged", "PriveRex"), DistributionConfig.ResolveDataRoot(false, "/local", "/packaged"));
        Assert.True(DistributionConfig.ShouldOfferExeMigration(true, DistributionConfig.PackageId, DistributionConfig.DirectPublisher, "1.40.2.0"));
        Assert.False(DistributionConfig.ShouldOfferExeMigration(true, DistributionConfig.PackageId, DistributionConfig.DirectPublisher, "1.39.0.0"));
    }
}
