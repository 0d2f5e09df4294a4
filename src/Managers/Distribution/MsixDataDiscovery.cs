/*
 * Searches installed packages for direct-publisher installs of this application that still hold a
 * settings.json. It returns the highest-version one as a MigrationSource, or null when none
 * qualify, and logs each step through DistributionData.Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Management.Core;
using Windows.Management.Deployment;

namespace PriveRex.Managers.Distribution;

internal static class MsixDataDiscovery
{
    public static MigrationSource? FindSource()
    {
        var candidates = new List<MigrationSource>();
        foreach (var p in new PackageManager().FindPackagesForUser(""))
        {
            // Packages with another name or publisher are skipped, so only direct-publisher
            // installs become candidates.
            var id = p.Id; if (id.Name != DistributionConfig.PackageId || id.Publisher != DistributionConfig.DirectPublisher) continue;
            var version = $"{id.Version.Major}.{id.Version.Minor}.{id.Version.Build}.{id.Version.Revision}";
            string local;
            // If the package data API throws, the path is built from the
            // Packages\family\LocalState folder under LocalApplicationData instead.
            try
            {
                local = ApplicationDataManager.CreateForPackageFamily(id.FamilyName).LocalFolder.Path;
            }
            catch (Exception ex)
            {
                DistributionData.Log("Package data API unavailable (" + ex.GetType().Name + "); checking registered package's LocalState directory.");
                local = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Packages", id.FamilyName, "LocalState");
            }
            var source = Path.Combine(local, "PriveRex");
            DistributionData.Log("Checking direct package data: " + source);
            // A package without settings.json is skipped, matching the settings file that Import
            // requires.
            if (!File.Exists(Path.Combine(source, "settings.json"))) continue;
            candidates.Add(new MigrationSource { PackageFullName = id.FullName, Publisher = id.Publisher, SourceVersion = version, SourceRoot = source });
        }
        var selected = candidates.OrderByDescending(x => Version.Parse(x.SourceVersion)).FirstOrDefault();
        DistributionData.Log(selected == null ? "No installed direct MSIX settings found; migration can be retried on a later startup." : "Selected direct MSIX settings: " + selected.SourceRoot);
        return selected;
    }
}
