/*
 * Loads the taxonomy registry, marks each taxonomy as installed or not by checking its package
 * files in the cache directory, and installs or removes one taxonomy's packages. Each public
 * operation reads the registry again through RegistryLoader, refreshes the Installed flags from
 * disk, and picks one taxonomy by family or publisher plus version. It then downloads or deletes
 * that taxonomy's package files and collects affected paths and diagnostics in a
 * TaxonomyOperationResult. Download progress goes to an optional callback from the options. Apart
 * from the options, no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace ObbeRa
{
    /// <summary>
    /// FirstError looks only at Error entries when it builds a failure message.
    /// </summary>
    public enum Severity
    {
        Info,
        Warning,
        Error,
        Inconsistency
    }

    public enum TaxonomyInstallResolution
    {
        RequireConfirmation,
        InstallRequested,
        InstallNewest
    }

    /// <summary>
    /// Only the options are stored, so every call re-reads the registry and checks the disk again
    /// instead of trusting earlier results.
    /// </summary>
    public sealed class TaxonomyManager
    {
        private readonly TaxonomyManagerOptions options;

        public TaxonomyManager(TaxonomyManagerOptions options = null)
        {
            // With null options, a default options object supplies the registry path and the cache
            // directory setting.
            this.options = options ?? new TaxonomyManagerOptions();
        }

        public TaxonomyRegistry LoadRegistry()
        {
            var registry = RegistryLoader.Load(options.RegistryPath);
            // The returned registry already has its Installed flags set from the files in the
            // cache directory.
            UpdateInstalledStates(registry, CacheDirectory());
            return registry;
        }

        public List<Taxonomy> ListTaxonomies() => LoadRegistry().Taxonomies;
        /// <summary>
        /// When the options leave the cache directory null, the store's default directory is used
        /// instead.
        /// </summary>
        public string CacheDirectory() => options.TaxonomyCacheDirectory ?? TaxonomyStore.DefaultCacheDirectory();

        public bool IsInstalled(Taxonomy taxonomy)
        {
            // A taxonomy with no packages never counts as installed.
            return taxonomy.Packages.Count > 0 && taxonomy.Packages.All(p => PackageInstalled(CacheDirectory(), taxonomy, p));
        }

        public TaxonomyOperationResult InstallTaxonomy(string family, string version, bool force = false)
        {
            return InstallTaxonomy(family, version, new TaxonomyInstallOptions { Force = force });
        }

        /// <summary>
        /// Flow: load the registry, refresh install flags, resolve the taxonomy (which throws if it
        /// is missing or ambiguous), then handle each package in registry order. Per-package
        /// failures become diagnostics and are not thrown.
        /// </summary>
        public TaxonomyOperationResult InstallTaxonomy(string family, string version, TaxonomyInstallOptions installOptions)
        {
            var result = new TaxonomyOperationResult();
            var registry = RegistryLoader.Load(options.RegistryPath);
            var cacheDir = CacheDirectory();
            // The cache root is created before the taxonomy subfolder, so the first install works
            // on a clean machine.
            Directory.CreateDirectory(cacheDir);
            UpdateInstalledStates(registry, cacheDir);
            result.Taxonomy = FindTaxonomy(registry, family, version);
            var taxonomyDir = TaxonomyStore.TaxonomyCacheDirectory(cacheDir, result.Taxonomy);
            Directory.CreateDirectory(taxonomyDir);
            // Unknown or negative sizes count as zero toward the overall percentage.
            var total = result.Taxonomy.Packages.Sum(p => Math.Max(p.Size, 0));
            // Counts bytes of completed or skipped packages for the overall percentage. It is
            // never reset within a call.
            long cumulative = 0L;
            for (var index = 0; index < result.Taxonomy.Packages.Count; index++)
            {
                var package = result.Taxonomy.Packages[index];
                var localPath = PackagePath(cacheDir, result.Taxonomy, package);
                // Already-installed packages are skipped, but their size still counts toward the
                // overall progress.
                if (!installOptions.Force && PackageInstalled(cacheDir, result.Taxonomy, package))
                {
                    cumulative += Math.Max(package.Size, 0);
                    continue;
                }

                try
                {
                    // The start notice reports 0 for the package and the overall share of earlier
                    // packages. For example, with sizes 100 and 300 (total 400), the second
                    // package starts at 25 and ends at 100.
                    Notify(result.Taxonomy, package, index + 1, result.Taxonomy.Packages.Count, 0, package.Size, 0, Percent(cumulative, total));
                    // A new client is made for each package. The download blocks until the whole
                    // body is in memory, and timeouts or HTTP errors land in the catch below.
                    using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                    {
                        var bytes = client.GetByteArrayAsync(package.Url).GetAwaiter().GetResult();
                        // Size and checksum are checked before anything is written, so a bad
                        // download never replaces an existing file. Either check is skipped when
                        // the registry leaves it unset.
                        if (package.Size > 0 && bytes.Length != package.Size)
                        {
                            throw new InvalidOperationException($"downloaded size {bytes.Length} does not match registry size {package.Size}");
                        }
                        if (!string.IsNullOrWhiteSpace(package.Checksum))
                        {
                            var actual = NetCompat.Sha256Hex(bytes);
                            if (!string.Equals(actual, package.Checksum, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException("SHA-256 mismatch for " + package.Url);
                            }
                        }
                        // Downloads always go to the taxonomy-folder path, never to the flat
                        // URL-filename location that PackageInstalled also accepts.
                        File.WriteAllBytes(localPath, bytes);
                        result.AffectedFiles.Add(localPath);
                        // With no registry size, the actual byte count is added. This can push the
                        // total past 100, and Notify clamps it.
                        cumulative += package.Size > 0 ? package.Size : bytes.Length;
                        // The registry size is passed as the total bytes, so it can be zero when
                        // the registry gives no size.
                        Notify(result.Taxonomy, package, index + 1, result.Taxonomy.Packages.Count, bytes.Length, package.Size, 100, Percent(cumulative, total));
                    }
                }
                catch (Exception ex)
                {
                    // A failed package is recorded and the loop continues with the remaining
                    // packages.
                    Diagnostics.Add(result.Diagnostics, Severity.Error, "taxonomy.install", "Could not install package '" + package.Url + "': " + ex.Message);
                }
            }

            // Install state is checked again from disk instead of being inferred from this loop,
            // so packages skipped earlier still count.
            result.Taxonomy.Installed = IsInstalled(result.Taxonomy);
            // Success needs both a complete install and no errors. Packages that were already
            // present can make Installed true even while a forced refresh failed.
            result.Success = result.Taxonomy.Installed && !Diagnostics.HasErrors(result.Diagnostics);
            // Three outcomes: full success, installed but with refresh errors, or incomplete,
            // which reports the first error message or a generic one.
            result.Message = result.Success
                ? TaxonomyName(result.Taxonomy) + " installed"
                : result.Taxonomy.Installed
                    ? TaxonomyName(result.Taxonomy) + " is installed, but one or more package refreshes failed"
                    : FirstError(result.Diagnostics) ?? TaxonomyName(result.Taxonomy) + " is not fully installed";
            return result;
        }

        public TaxonomyOperationResult ReinstallTaxonomy(string family, string version)
        {
            // Force makes every package download again, even ones that already pass the install
            // check.
            return InstallTaxonomy(family, version, new TaxonomyInstallOptions { Force = true });
        }

        public TaxonomyOperationResult ReinstallTaxonomy(string family, string version, TaxonomyInstallResolution resolution)
        {
            return InstallTaxonomy(family, version, new TaxonomyInstallOptions
            {
                Force = true,
                Resolution = resolution
            });
        }

        /// <summary>
        /// Removal deletes package files only and leaves the taxonomy folder itself in place.
        /// </summary>
        public TaxonomyOperationResult RemoveTaxonomy(string family, string version)
        {
            var result = new TaxonomyOperationResult();
            var registry = RegistryLoader.Load(options.RegistryPath);
            var cacheDir = CacheDirectory();
            UpdateInstalledStates(registry, cacheDir);
            result.Taxonomy = FindTaxonomy(registry, family, version);

            foreach (var package in result.Taxonomy.Packages)
            {
                // The package may be stored under the taxonomy folder or flat under its URL
                // filename. Both locations are deleted.
                foreach (var local in PackagePaths(cacheDir, result.Taxonomy, package).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.Delete(local);
                        result.AffectedFiles.Add(local);
                    }
                    catch (Exception ex)
                    {
                        Diagnostics.Add(result.Diagnostics, Severity.Error, "taxonomy.remove", "Could not remove package '" + local + "': " + ex.Message);
                    }
                }
            }

            result.Taxonomy.Installed = IsInstalled(result.Taxonomy);
            // Success depends only on delete errors, so removing a taxonomy whose files were
            // already gone still succeeds.
            result.Success = !Diagnostics.HasErrors(result.Diagnostics);
            result.Message = result.Success ? TaxonomyName(result.Taxonomy) + " removed" : FirstError(result.Diagnostics) ?? "remove failed";
            return result;
        }

        private void Notify(Taxonomy taxonomy, TaxonomyPackage package, int packageIndex, int packageCount, long downloaded, long total, int packagePercentage, int overallPercentage)
        {
            // With no callback set, progress is dropped. Both percentages are clamped to the 0 to
            // 100 range before they are reported.
            options.DownloadProgressCallback?.Invoke(new TaxonomyDownloadProgress
            {
                Family = taxonomy.Family,
                Version = taxonomy.Version,
                PackageUrl = package.Url,
                PackageIndex = packageIndex,
                PackageCount = packageCount,
                DownloadedBytes = downloaded,
                TotalBytes = total,
                PackagePercentage = NetCompat.Clamp(packagePercentage, 0, 100),
                OverallPercentage = NetCompat.Clamp(overallPercentage, 0, 100)
            });
        }

        private static void UpdateInstalledStates(TaxonomyRegistry registry, string cacheDir)
        {
            foreach (var taxonomy in registry.Taxonomies)
            {
                // Same rule as IsInstalled, applied here to every registry entry with a fixed
                // cache directory.
                taxonomy.Installed = taxonomy.Packages.Count > 0 && taxonomy.Packages.All(p => PackageInstalled(cacheDir, taxonomy, p));
            }
        }

        private static Taxonomy FindTaxonomy(TaxonomyRegistry registry, string family, string version)
        {
            // Family or publisher match case-insensitively, but the version must match exactly.
            // More than one match is an error rather than a choice.
            var matches = registry.Taxonomies.Where(t => string.Equals(t.Family, family, StringComparison.OrdinalIgnoreCase) && t.Version == version ||
                                                         string.Equals(t.Publisher, family, StringComparison.OrdinalIgnoreCase) && t.Version == version).ToList();
            if (matches.Count == 0) throw new InvalidOperationException("taxonomy not found: " + family + " " + version);
            if (matches.Count > 1) throw new InvalidOperationException("taxonomy name is ambiguous: " + family + " " + version);
            return matches[0];
        }

        private static bool PackageInstalled(string cacheDir, Taxonomy taxonomy, TaxonomyPackage package)
        {
            // Either location counts, as long as the file length equals the registry size. A size
            // of zero or below (unknown) accepts any existing file.
            return PackagePaths(cacheDir, taxonomy, package).Any(path => File.Exists(path) && (package.Size <= 0 || new FileInfo(path).Length == package.Size));
        }

        private static string PackagePath(string cacheDir, Taxonomy taxonomy, TaxonomyPackage package) => TaxonomyStore.PackagePath(cacheDir, taxonomy, package);

        private static IEnumerable<string> PackagePaths(string cacheDir, Taxonomy taxonomy, TaxonomyPackage package)
        {
            // The taxonomy-folder path comes first and the flat path second. Any() stops at the
            // first location that passes the check.
            yield return TaxonomyStore.PackagePath(cacheDir, taxonomy, package);
            yield return Path.Combine(cacheDir, TaxonomyStore.FilenameFromUrl(package.Url));
        }

        /// <summary>
        /// Falls back to Label when either Family or Version is empty.
        /// </summary>
        private static string TaxonomyName(Taxonomy taxonomy) => string.IsNullOrEmpty(taxonomy.Family) || string.IsNullOrEmpty(taxonomy.Version) ? taxonomy.Label : taxonomy.Family + " " + taxonomy.Version;
        private static string FirstError(IEnumerable<Diagnostic> diagnostics) => diagnostics.FirstOrDefault(d => d.Severity == Severity.Error)?.Message;
        /// <summary>
        /// For example, part 150 and total 400 give 37. The value is capped at 100, and the total
        /// must be above zero.
        /// </summary>
        private static int Percent(long part, long total) => total <= 0 ? 0 : (int)Math.Min(100L, part * 100L / total);
    }
}
