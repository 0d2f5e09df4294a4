/*
 * Checks DataMigration.Import against a temporary source and destination folder: which files it
 * copies, when it refuses, and how its marker file blocks a second run. Each test writes its files
 * with Write, builds the migration with Migration() and a source from SourceInfo, and Dispose
 * removes the whole temporary tree.
 */
using PriveRex.Managers.Distribution;

namespace PriveRex.Tests;

public class DataMigrationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("privex-migration").FullName;
    private string Source => Path.Combine(_root, "source");
    private string Destination => Path.Combine(_root, "destination");
    private readonly List<string> _log = [];

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The validator rejects any file whose text contains corrupt, and every log line lands in _log
    /// for later asserts.
    /// </summary>
    private DataMigration Migration() => new((name, path) =>
    {
        if (File.ReadAllText(path).Contains("corrupt")) throw new InvalidDataException(name);
    }, _log.Add);

    /// <summary>
    /// Defaults to the direct publisher; one test passes the store publisher to see the source
    /// refused.
    /// </summary>
    private MigrationSource SourceInfo(string publisher = DistributionConfig.DirectPublisher) => new()
    {
        PackageFullName = "Renvilin.PriveRex_1.40.0.0_x64__abc",
        Publisher = publisher,
        SourceVersion = "1.40.0.0",
        SourceRoot = Source
    };

    private void Write(string folder, string name, string content)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), content);
    }

    /// <summary>
    /// settings.json is new to the destination and is copied, while Schema.json already exists
    /// there with other content, so it is kept unchanged and listed as preserved.
    /// </summary>
    [Fact]
    public void Import_copies_the_data_files_once_and_keeps_differing_destination_files()
    {
        Write(Source, "settings.json", "{\"a\":1}");
        Write(Source, "Schema.json", "{\"Schemas\":[]}");
        Write(Destination, "Schema.json", "{\"Schemas\":[1]}");

        var receipt = Migration().Import(SourceInfo(), Destination);

        Assert.NotNull(receipt);
        Assert.True(receipt.Completed);
        Assert.Equal(["Schema.json"], receipt.PreservedDestinationFiles);
        Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(Destination, "settings.json")));
        Assert.Equal("{\"Schemas\":[1]}", File.ReadAllText(Path.Combine(Destination, "Schema.json")));
        Assert.True(File.Exists(Path.Combine(Destination, DataMigration.MarkerName)));

        // The marker stops a second run, even when a source is offered again.
        Assert.Null(Migration().Import(SourceInfo(), Destination));
        Assert.Contains("Migration previously completed; no automatic import.", _log);
    }

    [Fact]
    public void Import_refuses_a_source_that_is_not_the_direct_package()
    {
        Write(Source, "settings.json", "{}");

        Assert.Throws<InvalidDataException>(() => Migration().Import(SourceInfo(DistributionConfig.StorePublisher), Destination));
        Assert.False(File.Exists(Path.Combine(Destination, "settings.json")));
    }

    [Fact]
    public void Import_needs_settings_json_in_the_source()
    {
        Write(Source, "Schema.json", "{}");

        var error = Assert.Throws<InvalidDataException>(() => Migration().Import(SourceInfo(), Destination));
        Assert.Equal("Discovered MSIX settings are missing.", error.Message);
    }

    /// <summary>
    /// operationhistory.json fails validation, and neither settings.json nor the marker is then
    /// present, so every file is checked before the first write.
    /// </summary>
    [Fact]
    public void One_invalid_file_stops_the_import_before_anything_is_written()
    {
        Write(Source, "settings.json", "{}");
        Write(Source, "operationhistory.json", "corrupt");

        Assert.Throws<InvalidDataException>(() => Migration().Import(SourceInfo(), Destination));
        Assert.False(File.Exists(Path.Combine(Destination, "settings.json")));
        Assert.False(File.Exists(Path.Combine(Destination, DataMigration.MarkerName)));
    }

    /// <summary>
    /// A marker that exists but says Completed false is not treated as absent: Import throws
    /// instead of copying again.
    /// </summary>
    [Fact]
    public void An_incomplete_marker_is_an_error_rather_than_a_new_import()
    {
        Write(Source, "settings.json", "{}");
        Write(Destination, DataMigration.MarkerName, "{\"Completed\":false,\"FormatVersion\":1}");

        Assert.Throws<InvalidDataException>(() => Migration().Import(SourceInfo(), Destination));
    }
}
