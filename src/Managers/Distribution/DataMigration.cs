/*
 * Copies the known data files from a discovered package folder into a destination folder once, and
 * records success in a JSON receipt so later runs skip the import. Import holds an exclusive lock
 * file for its whole run and checks any existing receipt first. It then validates the source
 * description and hashes and validates every present source file before copying any of them. Each
 * copy goes through a uniquely named temp file that is re-hashed and validated before it is moved
 * into place. Destination files that already exist are never overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace PriveRex.Managers.Distribution;

public sealed class MigrationSource
{
    public string PackageFullName { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string SourceRoot { get; set; } = "";
    public string SourceVersion { get; set; } = "";
}

public sealed class MigrationReceipt
{
    public int FormatVersion { get; set; } = 1;
    public bool Completed { get; set; }
    public System.DateTime CompletedUtc { get; set; }
    public MigrationSource Source { get; set; } = new();
    public List<string> PreservedDestinationFiles { get; set; } = [];
}

public sealed class DataMigration
{
    public const string MarkerName = "msix-migration-complete.json";
    public static readonly IReadOnlyList<string> DataFiles = Array.AsReadOnly(["settings.json", "systemsettings.json", "Schema.json", "operationhistory.json"]);
    /// <summary>
    /// Called with a name from DataFiles and a full path; it reports invalid content by throwing,
    /// which aborts Import before any receipt is written.
    /// </summary>
    private readonly Action<string, string> _validate;
    private readonly Action<string> _log;

    public DataMigration(Action<string, string> validate, Action<string> log) { _validate = validate; _log = log; }

    public MigrationReceipt? Import(MigrationSource? sourceInfo, string destinationRoot)
    {
        _ = Directory.CreateDirectory(destinationRoot);
        RejectReparse(destinationRoot);
        using FileStream lockStream = new(Path.Combine(destinationRoot, ".migration.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        string marker = Path.Combine(destinationRoot, MarkerName);
        if (File.Exists(marker))
        {
            RejectReparse(marker);
            MigrationReceipt existing = Read<MigrationReceipt>(marker);
            // A marker that fails to deserialize, is not Completed or has another FormatVersion
            // stops the run, so a damaged marker never starts a fresh import.
            if (!existing.Completed || existing.FormatVersion != 1) throw new InvalidDataException("Invalid migration success marker; contact support.");
            ValidateSource(existing.Source);
            _log("Migration previously completed; no automatic import.");
            return null;
        }
        if (sourceInfo == null) return null;
        ValidateSource(sourceInfo);
        var sourceRoot = sourceInfo.SourceRoot; RejectReparse(sourceRoot);
        if (!File.Exists(Path.Combine(sourceRoot, "settings.json"))) throw new InvalidDataException("Discovered MSIX settings are missing.");
        // settings.json is required but the other files are optional; only those present are
        // hashed and copied.
        var present = DataFiles.Where(n => File.Exists(Path.Combine(sourceRoot, n))).ToList();
        var hashes = new Dictionary<string, string>();
        // This first pass validates every source file and any existing destination file, so one
        // bad file aborts the run before anything is written.
        foreach (var n in present)
        {
            var p = Path.Combine(sourceRoot, n); RejectReparse(p); _validate(n, p); hashes[n] = Hash(p);
            var d = Path.Combine(destinationRoot, n); if (File.Exists(d)) { RejectReparse(d); _validate(n, d); }
        }
        MigrationReceipt receipt = new() { Source = sourceInfo };
        foreach (var name in present)
        {
            var source = Path.Combine(sourceRoot, name); var dest = Path.Combine(destinationRoot, name);
            if (File.Exists(dest))
            {
                // An existing destination is kept. If its hash differs from the source it is
                // listed in PreservedDestinationFiles; otherwise it counts as already imported.
                if (!string.Equals(Hash(dest), hashes[name], StringComparison.OrdinalIgnoreCase)) { receipt.PreservedDestinationFiles.Add(name); _log($"Preserved differing destination {name}; original MSIX data retained for recovery."); }
                else _log($"Already imported {name}");
                continue;
            }
            // The partial copy is written to a GUID-named temp file beside the destination, so it
            // never appears under the real name. File.Move with overwrite false also fails if dest
            // appeared meanwhile.
            var temp = dest + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (FileStream src = new(source, FileMode.Open, FileAccess.Read, FileShare.Read)) using (FileStream dst = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { src.CopyTo(dst); dst.Flush(true); }
                // Comparing against the first-pass hash detects a source that was rewritten
                // between validation and copy.
                if (!string.Equals(Hash(temp), hashes[name], StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Source changed during copy: " + name);
                _validate(name, temp); File.SetLastWriteTimeUtc(temp, File.GetLastWriteTimeUtc(source)); File.Move(temp, dest, false); _log("Imported " + name);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // Every data file now in the destination, including preserved ones, is re-validated first.
        // A failure here leaves no marker, so a later start can try again.
        foreach (var name in DataFiles) if (File.Exists(Path.Combine(destinationRoot, name))) _validate(name, Path.Combine(destinationRoot, name));
        receipt.Completed = true; receipt.CompletedUtc = System.DateTime.UtcNow; AtomicJson(marker, receipt);
        _log("Validated migration complete; original MSIX data retained.");
        return receipt;
    }
    private static void ValidateSource(MigrationSource source)
    {
        if (source.Publisher != DistributionConfig.DirectPublisher || !source.PackageFullName.StartsWith("Renvilin.PriveRex_", System.StringComparison.Ordinal) || !System.Version.TryParse(source.SourceVersion, out _) || !Path.IsPathFullyQualified(source.SourceRoot)) throw new InvalidDataException("Invalid direct-MSIX migration source.");
    }
    /// <summary>
    /// Returns the SHA-256 of the file contents as 64 uppercase hex characters; callers compare it
    /// ignoring case.
    /// </summary>
    public static string Hash(string path) { using FileStream s = new(path, FileMode.Open, FileAccess.Read, FileShare.Read); return System.Convert.ToHexString(SHA256.HashData(s)); }
    public static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid migration metadata.");
    /// <summary>
    /// The JSON is written and flushed to a temp file, then moved over path with overwrite, so
    /// readers see either the old file or the complete new one.
    /// </summary>
    public static void AtomicJson<T>(string path, T value)
    {
        var temp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try { using (FileStream s = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(s, value, new JsonSerializerOptions { WriteIndented = true }); s.Flush(true); } File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    public static void RejectReparse(string path)
    {
        // Walks from the full path up to its root, for example C:\a\b, then C:\a, then C:\. It
        // throws if any existing component is a reparse point such as a symbolic link or junction,
        // and skips components that do not exist.
        for (var p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)!) if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse paths are not allowed for migration.");
    }
}
