/*
 * Builds an in-memory list of taxonomy packages (ZIP archives holding META-INF/catalog.xml) and
 * maps URLs and relative references to entries inside them. Prepare clears the list, picks a
 * registry taxonomy for the entrypoints, copies older and discovered ZIPs into a per-taxonomy
 * cache folder, and loads that folder. If some entrypoints still do not resolve and downloads are
 * allowed, it fetches the missing packages and reloads. A resolved document is a package index
 * plus a path, so it is only meaningful against the list as it stood when it was resolved. The
 * static helpers build cache paths and normalise ZIP entry paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace ObbeRa;

public sealed class TaxonomyStore
{
    /// <summary>
    /// Packages in load order. ResolvedDocument.PackageIndex points into this list, and both
    /// Prepare and the reload after a download clear it, which invalidates indices handed out
    /// earlier.
    /// </summary>
    private readonly List<Package> packages = new();

    public int PackageCount => packages.Count;

    public void Prepare(
        string instancePath,
        TaxonomyStoreOptions options,
        List<string> entrypoints,
        List<Diagnostic> diagnostics)
    {
        // Clearing first means a second Prepare replaces the loaded set instead of adding to it.
        packages.Clear();
        options.CancellationToken.ThrowIfCancellationRequested();
        ReportProgress(options, "taxonomy-preparation", "Preparing taxonomy packages");

        string cacheRoot = options.TaxonomyCacheDirectory ?? DefaultCacheDirectory();
        Directory.CreateDirectory(cacheRoot);

        // Null when the registry cannot be loaded or no taxonomy lists any entrypoint; the cache
        // root is then used directly, without a family/version subfolder.
        Taxonomy? selectedTaxonomy = FindTaxonomyForEntrypoints(options.RegistryPath, entrypoints);
        string cacheDir = selectedTaxonomy is null ? cacheRoot : TaxonomyCacheDirectory(cacheRoot, selectedTaxonomy);
        Directory.CreateDirectory(cacheDir);

        // Copies archives from the flat cache root into the versioned folder, so packages cached
        // there earlier are not downloaded again.
        if (selectedTaxonomy is not null)
        {
            ImportLegacyPackagesForTaxonomy(cacheRoot, cacheDir, selectedTaxonomy, diagnostics);
        }

        if (options.CopyDiscoveredPackagesToCache)
        {
            ImportSourceDirectories(
                cacheDir,
                CollectSourceDirectories(instancePath, options),
                diagnostics,
                selectedTaxonomy,
                options.CancellationToken);
        }

        // Loading happens before the network check, so packages already in the cache count as
        // resolvable.
        LoadDirectory(cacheDir, diagnostics, selectedTaxonomy, options);

        // The environment variable overrides the option by changing the caller's options object.
        // Only the three exact spellings match, so for example "True" or "yes" leave downloads as
        // configured.
        string? noDownload = Environment.GetEnvironmentVariable("PENGUIN_NO_DOWNLOAD");
        if (noDownload is "1" or "true" or "TRUE")
        {
            options.AllowNetworkDownloads = false;
        }

        EnsureEntrypointsAvailable(cacheRoot, cacheDir, options, entrypoints, selectedTaxonomy, diagnostics);
        options.CancellationToken.ThrowIfCancellationRequested();
    }

    public bool CanResolveUrl(string url) => ResolveUrl(url) is not null;

    public ResolvedDocument? ResolveUrl(string url)
    {
        ResolvedDocument? result = null;
        int longestMatch = 0;
        for (int packageIndex = 0; packageIndex < packages.Count; packageIndex++)
        {
            foreach (RewriteRule rule in packages[packageIndex].RewriteRules)
            {
                if (!url.StartsWith(rule.UriStart, StringComparison.Ordinal) || rule.UriStart.Length < longestMatch)
                {
                    continue;
                }

                string remainder = url[rule.UriStart.Length..];
                string prefix = rule.InternalPrefix;
                // A separator is added only when there is both a remainder and a prefix, so a URL
                // that equals UriStart maps to the prefix itself.
                if (remainder.Length > 0 && prefix.Length > 0 && !prefix.EndsWith("/", StringComparison.Ordinal))
                {
                    prefix += "/";
                }

                // Normalising removes doubled slashes and resolves "." and ".." before the
                // existence check.
                string candidate = NormalizeZipPath(prefix + remainder);
                if (packages[packageIndex].Archive.Contains(candidate))
                {
                    result = new ResolvedDocument(packageIndex, candidate);
                    longestMatch = rule.UriStart.Length;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Absolute http(s) hrefs go through URL resolution over all packages. Other hrefs are joined
    /// to the base document's folder within the same package. If that entry is missing, the joined
    /// path is turned back into a URL and looked up in every package, which lets a relative
    /// reference reach a different package.
    /// </summary>
    public ResolvedDocument? ResolveRelative(ResolvedDocument baseDocument, string href)
    {
        if (IsAbsoluteUrl(href))
        {
            return ResolveUrl(href);
        }

        // Guards against an index left over from before the package list was cleared.
        if (baseDocument.PackageIndex >= packages.Count)
        {
            return null;
        }

        string normalized = JoinZipPath(ParentZipDirectory(baseDocument.Path), href);
        if (packages[baseDocument.PackageIndex].Archive.Contains(normalized))
        {
            return new ResolvedDocument(baseDocument.PackageIndex, normalized);
        }

        string? officialUrl = OfficialUrlForInternalPath(normalized);
        return officialUrl is null ? null : ResolveUrl(officialUrl);
    }

    /// <summary>
    /// Indexes the package list without the bounds check that Contains performs, so the document
    /// must come from the current load.
    /// </summary>
    public string ReadText(ResolvedDocument document) => packages[document.PackageIndex].Archive.ReadText(document.Path);

    public bool Contains(ResolvedDocument document) =>
        document.PackageIndex < packages.Count && packages[document.PackageIndex].Archive.Contains(document.Path);

    /// <summary>
    /// Matches case-insensitively and yields results in package order, then archive entry order.
    /// </summary>
    public IEnumerable<ResolvedDocument> DocumentsEndingWith(string suffix)
    {
        for (int packageIndex = 0; packageIndex < packages.Count; packageIndex++)
        {
            foreach (string entry in packages[packageIndex].Archive.EntryNames)
            {
                if (entry.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    yield return new ResolvedDocument(packageIndex, entry);
                }
            }
        }
    }

    /// <summary>
    /// Same traversal as DocumentsEndingWith, but the fragment may appear anywhere in the entry
    /// path.
    /// </summary>
    public IEnumerable<ResolvedDocument> DocumentsContaining(string pathFragment)
    {
        for (int packageIndex = 0; packageIndex < packages.Count; packageIndex++)
        {
            foreach (string entry in packages[packageIndex].Archive.EntryNames)
            {
                if (entry.IndexOf(pathFragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    yield return new ResolvedDocument(packageIndex, entry);
                }
            }
        }
    }

    /// <summary>
    /// Maps a URL prefix to a path prefix inside the package archive, as read from the catalog.
    /// </summary>
    public sealed record RewriteRule(string UriStart, string InternalPrefix);

    /// <summary>
    /// Identifies an entry by its position in the package list and its normalised path inside that
    /// archive.
    /// </summary>
    public sealed record ResolvedDocument(int PackageIndex, string Path);

    /// <summary>
    /// Metadata parsed from META-INF/taxonomyPackage.xml; empty strings stand for absent values.
    /// </summary>
    public sealed class PackageInfo
    {
        public string Identifier { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Version { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string PublisherUrl { get; set; } = "";
        public string PublicationDate { get; set; } = "";
        public List<EntrypointInfo> Entrypoints { get; } = new();
    }

    public sealed class EntrypointInfo
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Version { get; set; } = "";
        public string Href { get; set; } = "";
    }

    /// <summary>
    /// Info stays null when the archive has no taxonomyPackage.xml.
    /// </summary>
    private sealed class Package
    {
        public required ZipPackage Archive { get; init; }
        public List<RewriteRule> RewriteRules { get; } = new();
        public PackageInfo? Info { get; set; }
    }

    /// <summary>
    /// Returns the first package in load order that declares an entrypoint whose Href exactly
    /// equals the argument (ordinal, case-sensitive).
    /// </summary>
    public PackageInfo? PackageInfoForEntrypoint(string entrypoint)
    {
        foreach (Package package in packages)
        {
            if (package.Info?.Entrypoints.Any(e => e.Href == entrypoint) == true)
            {
                return package.Info;
            }
        }
        return null;
    }

    /// <summary>
    /// One display name per package: the file name from the identifier if set, else the package
    /// name, else the archive label.
    /// </summary>
    public List<string> PackageNames() =>
        packages
            .Select(p =>
            {
                if (p.Info is { Identifier.Length: > 0 })
                    return FilenameFromUrl(p.Info.Identifier);
                if (p.Info is { Name.Length: > 0 })
                    return p.Info.Name;
                return p.Archive.Label;
            })
            .ToList();

    /// <summary>
    /// Copies ZIPs from the source folders into the cache. A file is copied when it is missing or
    /// its size differs, so a same-sized file with different content is not replaced. Each failed
    /// copy becomes a warning, and the remaining files are still processed.
    /// </summary>
    private void ImportSourceDirectories(
        string cacheDir,
        IEnumerable<string> sourceDirs,
        List<Diagnostic> diagnostics,
        Taxonomy? taxonomy,
        CancellationToken cancellationToken)
    {
        // With no taxonomy, or a taxonomy whose package URLs yield no file names, the set is null
        // or empty and every ZIP is accepted. Names are compared case-insensitively.
        HashSet<string>? allowedArchives = taxonomy is null
            ? null
            : taxonomy.Packages.Select(p => FilenameFromUrl(p.Url)).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (string sourceDir in sourceDirs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Directory.Exists(sourceDir))
            {
                continue;
            }

            foreach (string sourceZip in Directory.EnumerateFiles(sourceDir, "*.zip"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (allowedArchives is not null &&
                    allowedArchives.Count > 0 &&
                    !allowedArchives.Contains(Path.GetFileName(sourceZip)))
                {
                    continue;
                }

                try
                {
                    string dest = Path.Combine(cacheDir, Path.GetFileName(sourceZip));
                    if (!File.Exists(dest) || new FileInfo(sourceZip).Length != new FileInfo(dest).Length)
                    {
                        File.Copy(sourceZip, dest, overwrite: true);
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics.Add(diagnostics, Severity.Warning, "taxonomy.import", $"Could not import taxonomy ZIP '{sourceZip}': {ex.Message}");
                }
            }
        }
    }

    /// <summary>
    /// Moves archives from the flat cache root into the taxonomy's own folder. A legacy file is
    /// skipped when the registry gives a positive size and the file's size differs from it.
    /// </summary>
    private static void ImportLegacyPackagesForTaxonomy(
        string cacheRoot,
        string cacheDir,
        Taxonomy taxonomy,
        List<Diagnostic> diagnostics)
    {
        // When the per-taxonomy folder resolves to the root itself, copying would target the same
        // files, so nothing is done. Trailing separators are removed before comparing so "x" and
        // "x/" are treated as the same folder.
        if (string.Equals(
                Path.GetFullPath(cacheRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(cacheDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        foreach (TaxonomyPackage package in taxonomy.Packages)
        {
            string filename = FilenameFromUrl(package.Url);
            if (filename.Length == 0)
            {
                continue;
            }

            string legacyPath = Path.Combine(cacheRoot, filename);
            if (!File.Exists(legacyPath))
            {
                continue;
            }

            if (package.Size > 0 && new FileInfo(legacyPath).Length != package.Size)
            {
                continue;
            }

            string newPath = Path.Combine(cacheDir, filename);
            try
            {
                if (!File.Exists(newPath) || new FileInfo(newPath).Length != new FileInfo(legacyPath).Length)
                {
                    File.Copy(legacyPath, newPath, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Add(diagnostics, Severity.Warning, "taxonomy.import", $"Could not import taxonomy ZIP '{legacyPath}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Order: configured folders, then the environment variable split on the platform path
    /// separator, then "taxonomy" next to the instance and in its parent folder. Duplicates are
    /// kept; a repeated copy is skipped by the size check.
    /// </summary>
    private static List<string> CollectSourceDirectories(string instancePath, TaxonomyStoreOptions options)
    {
        var dirs = new List<string>(options.TaxonomySourceDirectories);
        string? env = Environment.GetEnvironmentVariable("PENGUIN_TAXONOMY_SOURCE_DIR");
        if (!string.IsNullOrWhiteSpace(env))
        {
            dirs.AddRange(env.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries));
        }

        string? instanceDir = Path.GetDirectoryName(Path.GetFullPath(instancePath));
        if (!string.IsNullOrWhiteSpace(instanceDir))
        {
            dirs.Add(Path.Combine(instanceDir, "taxonomy"));
            DirectoryInfo? parent = Directory.GetParent(instanceDir);
            if (parent is not null)
            {
                dirs.Add(Path.Combine(parent.FullName, "taxonomy"));
            }
        }
        return dirs;
    }

    /// <summary>
    /// Loads every ZIP in the folder that passes the taxonomy filter. Progress is reported before
    /// the filter, so skipped files are announced too. Cancellation is rethrown; any other load
    /// failure becomes a warning for that file only.
    /// </summary>
    private void LoadDirectory(string directory, List<Diagnostic> diagnostics, Taxonomy? taxonomy = null, TaxonomyStoreOptions? options = null)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        HashSet<string>? allowedArchives = taxonomy is null
            ? null
            : taxonomy.Packages.Select(p => FilenameFromUrl(p.Url)).Where(n => n.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (string zip in Directory.EnumerateFiles(directory, "*.zip"))
        {
            options?.CancellationToken.ThrowIfCancellationRequested();
            options?.ProgressCallback?.Invoke(new PenguinProgress
            {
                Operation = "taxonomy",
                Phase = "taxonomy-package-load",
                Message = $"Loading taxonomy package {Path.GetFileName(zip)}",
                CurrentFile = zip,
            });
            if (allowedArchives is not null &&
                allowedArchives.Count > 0 &&
                !allowedArchives.Contains(Path.GetFileName(zip)))
            {
                continue;
            }

            try
            {
                LoadArchiveRecursive(ZipPackage.FromFile(zip), diagnostics, options);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Diagnostics.Add(diagnostics, Severity.Warning, "taxonomy.zip", $"Could not load taxonomy ZIP '{zip}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// An archive that contains a catalog becomes a package, and its nested ZIPs are then ignored.
    /// Otherwise each nested .zip entry is opened from memory and searched the same way. Depths 0
    /// to 2 are read, so the outer file plus two nested levels; deeper archives produce a warning.
    /// </summary>
    private void LoadArchiveRecursive(
        ZipPackage archive,
        List<Diagnostic> diagnostics,
        TaxonomyStoreOptions? options = null,
        int depth = 0)
    {
        options?.CancellationToken.ThrowIfCancellationRequested();
        if (depth > 2)
        {
            Diagnostics.Add(diagnostics, Severity.Warning, "taxonomy.zip.depth", $"Nested ZIP depth exceeded while reading {archive.Label}");
            return;
        }

        if (archive.EntryNames.Any(n => n.EndsWith("META-INF/catalog.xml", StringComparison.OrdinalIgnoreCase)))
        {
            var package = new Package { Archive = archive };
            LoadCatalog(package);
            LoadTaxonomyPackageInfo(package);
            packages.Add(package);
            return;
        }

        foreach (string nested in archive.EntryNames.Where(n => n.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)))
        {
            options?.CancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The label "outer!inner" records the nesting chain for messages and serves as the
                // fallback package name.
                LoadArchiveRecursive(ZipPackage.FromBytes(archive.Label + "!" + nested, archive.Read(nested)), diagnostics, options, depth + 1);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Diagnostics.Add(diagnostics, Severity.Warning, "taxonomy.nestedzip", $"Could not load nested taxonomy ZIP '{nested}': {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Only the first catalog entry found is used. Its folder, for example "pkg/META-INF", is
    /// passed to the parser as the base for the rewrite prefixes. The rules are then sorted longest
    /// UriStart first.
    /// </summary>
    private void LoadCatalog(Package package)
    {
        string? entry = package.Archive.EntryNames.FirstOrDefault(n => n.EndsWith("META-INF/catalog.xml", StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return;
        }

        string baseDir = ParentZipDirectory(entry);
        package.RewriteRules.AddRange(XmlTaxonomyParsers.ParseCatalog(package.Archive.ReadText(entry), baseDir));
        package.RewriteRules.Sort((a, b) => b.UriStart.Length.CompareTo(a.UriStart.Length));
    }

    /// <summary>
    /// Without this file the package still loads and resolves URLs, but it has no metadata for
    /// PackageInfoForEntrypoint or PackageNames.
    /// </summary>
    private void LoadTaxonomyPackageInfo(Package package)
    {
        string? entry = package.Archive.EntryNames.FirstOrDefault(n =>
            n.EndsWith("META-INF/taxonomyPackage.xml", StringComparison.OrdinalIgnoreCase));
        if (entry is null)
        {
            return;
        }

        package.Info = XmlTaxonomyParsers.ParsePackageInfo(package.Archive.ReadText(entry));
    }

    /// <summary>
    /// Does nothing when every entrypoint already resolves or downloads are off. For each
    /// unresolved entrypoint it takes the selected taxonomy or a registry lookup, then downloads
    /// every package of that taxonomy that is not already cached at the registry size. It reloads
    /// only if at least one file was written.
    /// </summary>
    private void EnsureEntrypointsAvailable(
        string cacheRoot,
        string cacheDir,
        TaxonomyStoreOptions options,
        List<string> entrypoints,
        Taxonomy? selectedTaxonomy,
        List<Diagnostic> diagnostics)
    {
        options.CancellationToken.ThrowIfCancellationRequested();
        if (entrypoints.All(CanResolveUrl) || !options.AllowNetworkDownloads)
        {
            return;
        }

        string? registryPath = options.RegistryPath;
        bool downloaded = false;
        string loadDir = cacheDir;
        Taxonomy? taxonomyForPaths = selectedTaxonomy;
        foreach (string entrypoint in entrypoints.Where(e => !CanResolveUrl(e)))
        {
            options.CancellationToken.ThrowIfCancellationRequested();
            Taxonomy taxonomy;
            try
            {
                // A null registry path is passed as an empty string. A failed lookup is recorded
                // as an error and that entrypoint is skipped.
                taxonomy = selectedTaxonomy ?? RegistryLoader.FindForEntrypoint(registryPath ?? "", entrypoint);
                // The first taxonomy found fixes the folder that is reloaded afterwards; later
                // entrypoints do not change it.
                if (taxonomyForPaths is null)
                {
                    taxonomyForPaths = taxonomy;
                    loadDir = TaxonomyCacheDirectory(cacheRoot, taxonomy);
                }
            }
            catch (Exception ex)
            {
                Diagnostics.Add(diagnostics, Severity.Error, "taxonomy.registry.match", ex.Message);
                continue;
            }

            foreach (TaxonomyPackage package in taxonomy.Packages)
            {
                options.CancellationToken.ThrowIfCancellationRequested();
                string dest = PackagePath(cacheRoot, taxonomy, package);
                Directory.CreateDirectory(Path.GetDirectoryName(dest) ?? cacheDir);
                // The cache is trusted only when the registry gives a positive size. With size 0
                // or missing, the file is downloaded again on every run that reaches here.
                if (File.Exists(dest) && package.Size > 0 && new FileInfo(dest).Length == package.Size)
                {
                    continue;
                }

                try
                {
                    options.ProgressCallback?.Invoke(new PenguinProgress
                    {
                        Operation = "taxonomy",
                        Phase = "taxonomy-package-download",
                        Message = $"Downloading taxonomy package {FilenameFromUrl(package.Url)}",
                        CurrentFile = package.Url,
                    });
                    // Each package gets its own client with a ten-minute timeout. The registration
                    // aborts the pending request when the token is cancelled, and the result is
                    // awaited synchronously.
                    using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                    using var cancellation = options.CancellationToken.Register(client.CancelPendingRequests);
                    options.CancellationToken.ThrowIfCancellationRequested();
                    byte[] bytes = client.GetByteArrayAsync(package.Url).GetAwaiter().GetResult();
                    options.CancellationToken.ThrowIfCancellationRequested();
                    // Size and SHA-256 are checked before writing, so a rejected download leaves
                    // any earlier file in place. The hex digest is compared case-insensitively and
                    // only when a checksum is given.
                    if (package.Size > 0 && bytes.Length != package.Size)
                    {
                        throw new InvalidOperationException($"downloaded size {bytes.Length} does not match registry size {package.Size}");
                    }
                    if (!string.IsNullOrWhiteSpace(package.Checksum))
                    {
                        string digest = Sha256Hex(bytes);
                        if (!string.Equals(digest, package.Checksum, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException($"SHA-256 mismatch for {package.Url}");
                        }
                    }
                    File.WriteAllBytes(dest, bytes);
                    downloaded = true;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Diagnostics.Add(diagnostics, Severity.Error, "taxonomy.download", $"Could not download taxonomy package '{package.Url}': {ex.Message}");
                }
            }
        }

        // The reload clears everything and reads only the first taxonomy's folder. Indices
        // resolved before this point no longer apply.
        if (downloaded)
        {
            packages.Clear();
            LoadDirectory(loadDir, diagnostics, taxonomyForPaths, options);
        }
    }

    private static void ReportProgress(TaxonomyStoreOptions options, string phase, string message)
    {
        options.ProgressCallback?.Invoke(new PenguinProgress
        {
            Operation = "taxonomy",
            Phase = phase,
            Message = message,
        });
    }

    /// <summary>
    /// The environment variable wins when it is non-blank; otherwise a Penguin/Taxonomies folder
    /// under the user's local application data is used.
    /// </summary>
    public static string DefaultCacheDirectory()
    {
        string? env = Environment.GetEnvironmentVariable("PENGUIN_TAXONOMY_DIR");
        if (!string.IsNullOrWhiteSpace(env))
        {
            return env;
        }
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "Penguin", "Taxonomies");
    }

    /// <summary>
    /// Builds root/family/version, using the publisher when the family is blank. Both parts are
    /// sanitised, so family "My Family" and version "1.0" give root/my-family/1.0.
    /// </summary>
    public static string TaxonomyCacheDirectory(string cacheRoot, Taxonomy taxonomy)
    {
        string family = string.IsNullOrWhiteSpace(taxonomy.Family) ? taxonomy.Publisher : taxonomy.Family;
        return Path.Combine(cacheRoot, PathSegment(family), PathSegment(taxonomy.Version));
    }

    public static string PackagePath(string cacheRoot, Taxonomy taxonomy, TaxonomyPackage package) =>
        Path.Combine(TaxonomyCacheDirectory(cacheRoot, taxonomy), FilenameFromUrl(package.Url));

    /// <summary>
    /// For an absolute URI this is the last segment of its path, so query strings are dropped.
    /// Otherwise it is the text after the last slash or backslash, for example "a/b/c.zip" gives
    /// "c.zip". A URL ending in a slash yields an empty string, and callers skip such packages.
    /// </summary>
    public static string FilenameFromUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return Path.GetFileName(uri.LocalPath);
        }

        int slash = url.LastIndexOfAny(new[] { '/', '\\' });
        return slash < 0 ? url : url[(slash + 1)..];
    }

    /// <summary>
    /// Goes through the entrypoints in order and returns the best match for the first one that any
    /// taxonomy lists in a schema reference; the best match is the one with the highest sort key.
    /// Any exception, including a registry that fails to load, yields null, so Prepare continues
    /// without a taxonomy.
    /// </summary>
    private static Taxonomy? FindTaxonomyForEntrypoints(string? registryPath, IEnumerable<string> entrypoints)
    {
        try
        {
            TaxonomyRegistry registry = RegistryLoader.Load(registryPath);
            return entrypoints
                .Select(entrypoint => registry.Taxonomies
                    .Where(t => t.Entrypoints.Any(e => e.SchemaRefs.Contains(entrypoint, StringComparer.Ordinal)))
                    .OrderByDescending(t => TaxonomyOrder.SortKey(t))
                    .FirstOrDefault())
                .FirstOrDefault(t => t is not null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lowercases and trims the value, replaces each character other than letters, digits, '-', '.'
    /// and '_' with '-', and then strips those characters from both ends. For example " IFRS Full "
    /// becomes "ifrs-full". A value with nothing left becomes "unknown", so it never produces an
    /// empty folder name.
    /// </summary>
    private static string PathSegment(string value)
    {
        string lower = value.Trim().ToLowerInvariant();
        var builder = new StringBuilder();
        foreach (char ch in lower)
        {
            builder.Append(char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '-');
        }
        string result = builder.ToString().Trim('-', '.', '_');
        return result.Length == 0 ? "unknown" : result;
    }

    public static bool IsAbsoluteUrl(string value) =>
        value.StartsWith("http://", StringComparison.Ordinal) ||
        value.StartsWith("https://", StringComparison.Ordinal);

    /// <summary>
    /// Converts backslashes to slashes, drops empty, "." and whitespace-only-trimmed segments, and
    /// resolves "..", so "a/./b/../c" becomes "a/c". A ".." at the top is discarded rather than
    /// kept, which keeps the result inside the archive, and a leading slash disappears.
    /// </summary>
    public static string NormalizeZipPath(string path)
    {
        var parts = new List<string>();
        foreach (string rawPart in path.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string part = rawPart.Trim();
            if (part == ".")
            {
                continue;
            }
            if (part == "..")
            {
                if (parts.Count > 0)
                {
                    parts.RemoveAt(parts.Count - 1);
                }
                continue;
            }
            parts.Add(part);
        }
        return string.Join("/", parts);
    }

    /// <summary>
    /// With an empty base, the relative path is normalised on its own, which avoids a leading
    /// slash.
    /// </summary>
    public static string JoinZipPath(string basePath, string relative) =>
        NormalizeZipPath(string.IsNullOrEmpty(basePath) ? relative : basePath + "/" + relative);

    /// <summary>
    /// Returns "" for a top-level entry, which JoinZipPath treats as the archive root.
    /// </summary>
    public static string ParentZipDirectory(string path)
    {
        int i = path.LastIndexOf('/');
        return i < 0 ? "" : path[..i];
    }

    private static string? OfficialUrlForInternalPath(string path)
    {
        string normalized = path.Replace('\\', '/').TrimStart('/');
        int offset = 0;
        foreach (string segment in normalized.Split('/'))
        {
            if (LooksLikeHost(segment))
            {
                return "http://" + normalized[offset..];
            }
            offset += segment.Length + 1;
        }
        return null;
    }

    /// <summary>
    /// Requires a dot, at least one ASCII letter, no underscore, and only ASCII letters, digits,
    /// '-' and '.'. A file name such as "x.xsd" also passes, so only segments before it can be
    /// picked.
    /// </summary>
    private static bool LooksLikeHost(string segment) =>
        segment.Contains(".") &&
        !segment.Contains("_") &&
        segment.Any(IsAsciiLetter) &&
        segment.All(c => IsAsciiLetterOrDigit(c) || c is '-' or '.');

    /// <summary>
    /// The result is compared case-insensitively with the registry checksum, so the hex letter case
    /// does not matter.
    /// </summary>
    private static string Sha256Hex(byte[] bytes)
    {
        return NetCompat.Sha256Hex(bytes);
    }

    private static bool IsAsciiLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    private static bool IsAsciiLetterOrDigit(char c) => IsAsciiLetter(c) || c is >= '0' and <= '9';
}
