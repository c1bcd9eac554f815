using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ObbeRa.Tests;

/// <summary>
/// The stand-in taxonomy of stubs/taxonomy for tests: its package zipped from the folder, a
/// registry listing it, a cache with it installed, and its two sample filings.
/// </summary>
internal static class StandInTaxonomy
{
    public const string Family = "Solvency II";
    public const string Version = "0.1.0";
    public const string Entrypoint = "http://eiopa.europa.eu/eu/xbrl/s2md/fws/solvency/solvency2/0.1.0/mod/qrs.xsd";
    public const string PackageFileName = "s2-standin-0.1.0.zip";
    /// <summary>The taxonomy's own folder in the package, for <see cref="CacheWithChangedPackage"/>.</summary>
    public const string TaxonomyFolder = "eiopa.europa.eu/eu/xbrl/s2md/fws/solvency/solvency2/0.1.0/";

    private static readonly Lazy<byte[]> ZipBytes = new(() =>
    {
        var path = Path.Combine(TestFiles.Directory("taxonomy-zip"), PackageFileName);
        ZipFile.CreateFromDirectory(Path.Combine(Folder, "package"), path, CompressionLevel.Optimal, includeBaseDirectory: true);
        return File.ReadAllBytes(path);
    });

    private static readonly Lazy<(string Cache, string Registry)> InstalledCache = new(() =>
    {
        var cache = TestFiles.Directory("taxonomy-cache");
        var registry = WriteRegistry("http://127.0.0.1/" + PackageFileName);
        var taxonomy = RegistryLoader.Load(registry).Taxonomies.Single();
        var path = TaxonomyStore.PackagePath(cache, taxonomy, taxonomy.Packages.Single());
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Zip);
        // Code that takes the default cache and registry, as the add-in and the importer do,
        // finds the same ones.
        Environment.SetEnvironmentVariable("PENGUIN_TAXONOMY_DIR", cache);
        Environment.SetEnvironmentVariable("PENGUIN_TAXONOMY_REGISTRY", registry);
        return (cache, registry);
    });

    public static string Folder { get; } = Path.Combine(RepositoryRoot(), "stubs", "taxonomy");
    public static string ValidSample => Path.Combine(Folder, "samples", "qrs-valid.xbrl");
    public static string FailingSample => Path.Combine(Folder, "samples", "qrs-failing.xbrl");

    /// <summary>The package folder zipped under one top folder, as the serve command does.</summary>
    public static byte[] Zip => ZipBytes.Value;

    /// <summary>A cache folder with the package installed, and a registry listing it.</summary>
    public static (string Cache, string Registry) Installed => InstalledCache.Value;

    /// <summary>
    /// The registry of stubs/taxonomy with its package at the given address, and the size and
    /// SHA-256 of the zip.
    /// </summary>
    public static string WriteRegistry(string packageUrl)
    {
        var registry = RegistryLoader.Load(Path.Combine(Folder, "registry.json"));
        registry.Taxonomies.Single().Packages = [new TaxonomyPackage { Url = packageUrl, Size = Zip.Length, Checksum = NetCompat.Sha256Hex(Zip) }];
        return TestFiles.Write("registry.json", JsonSerializer.Serialize(registry));
    }

    /// <summary>
    /// A cache folder with the package installed under a name of its own (the caches on disk are
    /// keyed by package names), each of its entries under package/ changed as given.
    /// </summary>
    public static string CacheWithChangedPackage(params (string Entry, Func<string, string> Change)[] changes)
    {
        var cache = TestFiles.Directory("taxonomy-cache");
        var taxonomy = RegistryLoader.Load(Installed.Registry).Taxonomies.Single();
        var path = TaxonomyStore.PackagePath(cache, taxonomy, taxonomy.Packages.Single());
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, Zip);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
        foreach (var (entry, change) in changes.Prepend(("META-INF/taxonomyPackage.xml", text => text.Replace("0.1.0</tp:identifier>", "0.1.0-" + Guid.NewGuid().ToString("N") + "</tp:identifier>"))))
        {
            var old = zip.GetEntry("package/" + entry);
            string text = "";
            if (old != null) using (var reader = new StreamReader(old.Open())) text = reader.ReadToEnd();
            old?.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("package/" + entry).Open());
            writer.Write(change(text));
        }
        return cache;
    }

    private static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "ObbeRa.sln")))
        {
            folder = folder.Parent ?? throw new InvalidOperationException("ObbeRa.sln not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
        return folder.FullName;
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// The stand-in publisher on this machine, serving the stand-in package on every request, with
    /// a registry listing it at its address and the given install folder, in force until disposed.
    /// </summary>
    public sealed class Publisher : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly (string Cache, string Registry) installed = StandInTaxonomy.Installed;

        public Publisher(string cache)
        {
            Url = $"http://127.0.0.1:{FreePort()}/{StandInTaxonomy.PackageFileName}";
            listener.Prefixes.Add(Url.Substring(0, Url.LastIndexOf('/') + 1));
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var response = listener.GetContext().Response;
                    response.OutputStream.Write(StandInTaxonomy.Zip, 0, StandInTaxonomy.Zip.Length);
                    response.Close();
                }
            });
            Environment.SetEnvironmentVariable("PENGUIN_TAXONOMY_REGISTRY", StandInTaxonomy.WriteRegistry(Url));
            Environment.SetEnvironmentVariable("PENGUIN_TAXONOMY_DIR", cache);
        }

        public string Url { get; }

        public void Dispose()
        {
            listener.Stop();
            Environment.SetEnvironmentVariable("PENGUIN_TAXONOMY_REGISTRY", installed.Registry);
            Environment.SetEnvironmentVariable("PENGUIN_TAXONOMY_DIR", installed.Cache);
        }
    }
}
