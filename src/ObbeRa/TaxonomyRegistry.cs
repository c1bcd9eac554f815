/*
 * Plain data classes for a taxonomy registry and for the options and results of taxonomy store,
 * manager and install operations. TaxonomyOrder builds a string key that RegistryLoader sorts
 * ordinally in descending order to pick the newest taxonomy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace ObbeRa
{
    /// <summary>
    /// The list of taxonomies a publisher offers, read from a registry JSON file by RegistryLoader.
    /// </summary>
    public sealed class TaxonomyRegistry
    {
        public string RegistryVersion { get; set; } = "";
        public List<Taxonomy> Taxonomies { get; set; } = new List<Taxonomy>();
    }

    public sealed class Taxonomy
    {
        public string Publisher { get; set; } = "";
        public string Family { get; set; } = "";
        public string Version { get; set; } = "";
        public string Label { get; set; } = "";
        public string Description { get; set; } = "";
        public string SourceUrl { get; set; } = "";
        public string PublicationDate { get; set; } = "";
        public bool Installed { get; set; }
        public List<TaxonomyPackage> Packages { get; set; } = new List<TaxonomyPackage>();
        public List<TaxonomyEntrypoint> Entrypoints { get; set; } = new List<TaxonomyEntrypoint>();
    }

    public sealed class TaxonomyEntrypoint
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public List<string> SchemaRefs { get; set; } = new List<string>();
    }

    public sealed class TaxonomyPackage
    {
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string Checksum { get; set; } = "";
    }

    public static class TaxonomyOrder
    {
        /// <summary>
        /// Orders versions numerically and then by publication date: every run of digits is
        /// padded, so "2.10.0" sorts above "2.9.0".
        /// </summary>
        public static string SortKey(Taxonomy taxonomy)
        {
            // Digit runs are buffered and padded to 10 characters when a non-digit ends them.
            // Other characters are lower-cased, so "RC" and "rc" give the same key. Runs longer
            // than 10 digits are left unpadded.
            var builder = new StringBuilder();
            var digits = new StringBuilder();
            // The trailing "\n" flushes a final digit run. The separator sorts below "." and every
            // digit or letter, so version "2.1" gives "0000000002.0000000001\n…" and sorts below
            // "2.1.1", whose next character is ".".
            foreach (var ch in taxonomy.Version + "\n" + taxonomy.PublicationDate + "\n")
            {
                if (char.IsDigit(ch))
                {
                    digits.Append(ch);
                    continue;
                }
                if (digits.Length > 0)
                {
                    builder.Append(digits.ToString().PadLeft(10, '0'));
                    digits.Clear();
                }
                builder.Append(char.ToLowerInvariant(ch));
            }
            return builder.ToString();
        }
    }

    public sealed class TaxonomyStoreOptions
    {
        public string TaxonomyCacheDirectory { get; set; }
        public string RegistryPath { get; set; }
        /// <summary>
        /// Both flags default to true when not set.
        /// </summary>
        public bool AllowNetworkDownloads { get; set; } = true;
        public bool CopyDiscoveredPackagesToCache { get; set; } = true;
        public List<string> TaxonomySourceDirectories { get; set; } = new List<string>();
        public Action<PenguinProgress> ProgressCallback { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }

    public sealed class TaxonomyManagerOptions
    {
        public string RegistryPath { get; set; }
        public string TaxonomyCacheDirectory { get; set; }
        public Action<TaxonomyDownloadProgress> DownloadProgressCallback { get; set; }
    }

    public sealed class TaxonomyInstallOptions
    {
        public bool Force { get; set; }
        public TaxonomyInstallResolution Resolution { get; set; }
    }

    public sealed class TaxonomyOperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public bool ConfirmationRequired { get; set; }
        /// <summary>
        /// Starts as an empty taxonomy rather than null.
        /// </summary>
        public Taxonomy Taxonomy { get; set; } = new Taxonomy();
        public List<string> AffectedFiles { get; } = new List<string>();
        public List<Diagnostic> Diagnostics { get; } = new List<Diagnostic>();
    }

    public sealed class TaxonomyDownloadProgress
    {
        public string Family { get; set; } = "";
        public string Version { get; set; } = "";
        public string PackageUrl { get; set; } = "";
        public int PackageIndex { get; set; }
        public int PackageCount { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public int PackagePercentage { get; set; }
        public int OverallPercentage { get; set; }
    }
}
