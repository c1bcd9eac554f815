/*
 * Tests of the taxonomy library on small inputs written on the fly: the registry loader and its
 * entrypoint lookup, the instance parser, the validator on a malformed file, the store's
 * catalog-based resolution of URLs inside a cached zip, and the taxonomy index's loading of
 * schemas and their imports. Each test writes its files through TestFiles. Where a package is
 * needed, it builds a zip in a fresh cache folder with the Add helper and prepares a TaxonomyStore
 * over it, with network downloads and copying to the cache turned off.
 */
using System.IO.Compression;
using ObbeRa;
using Xunit;

namespace ObbeRa.Tests;

public class TaxonomyLibraryTests
{
    /// <summary>
    /// The instance's schemaRef, the registry's schemaRefs and the package's entryPointDocument all
    /// name this URL.
    /// </summary>
    private const string Entrypoint = "http://example.test/tax/2024/mod/main.xsd";

    [Fact]
    public void RegistryFindsTheNewestTaxonomyForAnEntrypoint()
    {
        // Family F lists the same entrypoint under 2.9.0 and 2.10.0, and only 2.9.0 has a package.
        // As plain text "2.9.0" sorts after "2.10.0", so expecting 2.10.0 below checks that
        // versions are compared part by part, with 10 beating 9.
        var registry = TestFiles.Write("registry.json", """
            { "registryVersion": "7", "taxonomies": [
              { "publisher": "P", "family": "F", "version": "2.9.0", "entrypoints": [ { "name": "main", "schemaRefs": [ "http://example.test/tax/2024/mod/main.xsd" ] } ],
                "packages": [ { "url": "http://127.0.0.1/f-2.9.0.zip", "size": 10, "checksum": "ab" } ] },
              { "publisher": "P", "family": "F", "version": "2.10.0", "entrypoints": [ { "name": "main", "schemaRefs": [ "http://example.test/tax/2024/mod/main.xsd" ] } ] },
              { "publisher": "P", "family": "G", "version": "9.0", "entrypoints": [ { "name": "other", "schemaRefs": [ "http://example.test/other.xsd" ] } ] } ] }
            """);

        var loaded = RegistryLoader.Load(registry);
        Assert.Equal("7", loaded.RegistryVersion);
        Assert.Equal(10, loaded.Taxonomies[0].Packages[0].Size);
        Assert.Equal("2.10.0", RegistryLoader.FindForEntrypoint(registry, Entrypoint).Version);
        // An entrypoint that no taxonomy lists is expected to throw, not to return null.
        Assert.Throws<InvalidOperationException>(() => RegistryLoader.FindForEntrypoint(registry, "http://example.test/none.xsd"));
        // The values of the named key are expected from any depth, whether a bare string or
        // strings in an array, in document order; other keys such as "x" are skipped.
        Assert.Equal(["S.01.01", "S.02.01"], RegistryLoader.ExtractStringValues("""{ "a": { "FilingIndicator": "S.01.01" }, "b": [ { "FilingIndicator": [ "S.02.01" ], "x": "y" } ] }""", "FilingIndicator"));
    }

    [Fact]
    public void InstanceParserReadsContextsUnitsFactsAndIndicators()
    {
        // One context with an explicit and a typed dimension, one unit, one indicator marked not
        // filed, and two facts: a monetary one and one whose text is a prefixed name.
        var path = TestFiles.Write("instance.xbrl", """
            <xbrli:xbrl xmlns:xbrli="http://www.xbrl.org/2003/instance" xmlns:link="http://www.xbrl.org/2003/linkbase" xmlns:xlink="http://www.w3.org/1999/xlink"
                xmlns:xbrldi="http://xbrl.org/2006/xbrldi" xmlns:find="http://www.eurofiling.info/xbrl/ext/filing-indicators" xmlns:iso4217="http://www.xbrl.org/2003/iso4217"
                xmlns:m="http://example.test/met" xmlns:d="http://example.test/dim" xmlns:x="http://example.test/mem">
              <link:schemaRef xlink:type="simple" xlink:href="http://example.test/tax/2024/mod/main.xsd"/>
              <xbrli:context id="c1">
                <xbrli:entity><xbrli:identifier scheme="http://standards.iso.org/iso/17442">LEI1</xbrli:identifier>
                  <xbrli:segment><xbrldi:explicitMember dimension="d:BL">x:m1</xbrldi:explicitMember><xbrldi:typedMember dimension="d:ID"><d:id>K7</d:id></xbrldi:typedMember></xbrli:segment></xbrli:entity>
                <xbrli:period><xbrli:instant>2024-12-31</xbrli:instant></xbrli:period>
              </xbrli:context>
              <xbrli:unit id="EUR"><xbrli:measure>iso4217:EUR</xbrli:measure></xbrli:unit>
              <find:fIndicators><find:filingIndicator contextRef="c1" find:filed="false">S.02.01</find:filingIndicator></find:fIndicators>
              <m:mi1 contextRef="c1" unitRef="EUR" decimals="2">12.5</m:mi1>
              <m:ei1 contextRef="c1">x:m2</m:ei1>
            </xbrli:xbrl>
            """);

        var data = InstanceParser.Parse(path);

        Assert.Empty(data.Diagnostics);
        Assert.Equal([Entrypoint], data.SchemaRefs);
        var context = data.Contexts["c1"];
        Assert.Equal(("LEI1", "2024-12-31"), (context.Identifier, context.Instant));
        // Dimension keys and explicit member values are expanded names: the namespace URI, a
        // newline, then the local name. So d:BL becomes the dim namespace plus BL, while a typed
        // member gives its inner text, K7.
        Assert.Equal("http://example.test/mem\nm1", context.Dimensions["http://example.test/dim\nBL"]);
        Assert.Equal("K7", context.Dimensions["http://example.test/dim\nID"]);
        Assert.Equal("http://www.xbrl.org/2003/iso4217", data.Units["EUR"].Measure.NamespaceUri);
        Assert.False(data.FilingIndicators.Single().Filed);
        Assert.Equal(["mi1", "ei1"], data.Facts.Select(f => f.LocalName));
        // Only x:m2 is read as a QName; 12.5 is not.
        Assert.Equal((false, true, "m2"), (data.Facts[0].HasQNameValue, data.Facts[1].HasQNameValue, data.Facts[1].QNameValue.LocalName));
        Assert.Equal(12, data.Facts[0].Line);
    }

    [Fact]
    public void MalformedInstanceGivesALocatedErrorAndAnInvalidResult()
    {
        var path = TestFiles.Write("broken.xbrl", "<xbrl>\n  <open>\n</xbrl>");

        var data = InstanceParser.Parse(path);
        // The validator is expected to report the same single error, tied to the file's path, and
        // give an invalid result.
        var result = new Validator().Validate(path, new ValidationOptions { AllowNetworkDownloads = false });

        var error = Assert.Single(data.Diagnostics);
        Assert.Equal((Severity.Error, 3), (error.Severity, error.Line));
        Assert.False(result.Valid);
        Assert.Equal(path, Assert.Single(result.Diagnostics).File);
    }

    [Fact]
    public void StoreResolvesEntrypointThroughThePackageCatalog()
    {
        var cache = TestFiles.Directory("cache");
        // One top folder, tax. The catalog's rewritePrefix is relative to tax/META-INF, so the
        // entrypoint maps to tax/example.test/tax/2024/mod/main.xsd.
        using (var zip = ZipFile.Open(Path.Combine(cache, "tax.zip"), ZipArchiveMode.Create))
        {
            Add(zip, "tax/META-INF/catalog.xml", """<catalog xmlns="urn:oasis:names:tc:entity:xmlns:xml:catalog"><rewriteURI uriStartString="http://example.test/tax/" rewritePrefix="../example.test/tax/"/></catalog>""");
            Add(zip, "tax/META-INF/taxonomyPackage.xml", """<taxonomyPackage xmlns="http://xbrl.org/2016/taxonomy-package"><identifier>http://example.test/tax</identifier><name>Tax</name><entryPoints><entryPoint><name>main</name><entryPointDocument href="http://example.test/tax/2024/mod/main.xsd"/></entryPoint></entryPoints></taxonomyPackage>""");
            Add(zip, "tax/example.test/tax/2024/mod/main.xsd", "<schema/>");
            Add(zip, "tax/example.test/tax/2024/dict/met.xsd", "<schema/>");
        }
        var store = new TaxonomyStore();
        var diagnostics = new List<Diagnostic>();

        // The instance path names no file. The test expects the package to be found from the cache
        // folder and the entrypoint alone, with no diagnostics added.
        store.Prepare(Path.Combine(cache, "none.xbrl"), new TaxonomyStoreOptions { TaxonomyCacheDirectory = cache, AllowNetworkDownloads = false, CopyDiscoveredPackagesToCache = false }, [Entrypoint], diagnostics);

        var main = store.ResolveUrl(Entrypoint);
        Assert.Equal("tax/example.test/tax/2024/mod/main.xsd", main!.Path);
        // The relative href resolves against main.xsd's path in the zip: mod/../dict gives
        // dict/met.xsd.
        Assert.Equal("tax/example.test/tax/2024/dict/met.xsd", store.ResolveRelative(main, "../dict/met.xsd")!.Path);
        // A URL outside the catalog's rewrite prefix resolves to nothing.
        Assert.Null(store.ResolveUrl("http://example.test/other/x.xsd"));
        Assert.Equal("main", store.PackageInfoForEntrypoint(Entrypoint)!.Entrypoints.Single().Name);
        Assert.Empty(diagnostics);
        // A label's text may come as a CDATA section.
        Assert.Equal([("met_mi1", "Total <assets>")], XmlTaxonomyParsers.ParseLabels("""<linkbase><loc label="l" href="met.xsd#met_mi1"/><label label="t"><![CDATA[Total <assets>]]></label><labelArc from="l" to="t"/></linkbase>"""));
    }

    [Fact]
    public void IndexKeepsTheConceptsOfSchemasSharedByEntrypointsAndOfTheirImports()
    {
        // A package name of its own: the index cache on disk is keyed by entrypoint and package names.
        var cache = TestFiles.Directory("cache");
        // Six schemas under t/s. Schemas a, c and e import shared, shared imports dict, and b and
        // dict import nothing. Each declares an element named after itself plus 1, in a namespace
        // of the same name.
        using (var zip = ZipFile.Open(Path.Combine(cache, "index.zip"), ZipArchiveMode.Create))
        {
            Add(zip, "t/META-INF/catalog.xml", """<catalog><rewriteURI uriStartString="http://example.test/idx/" rewritePrefix="../s/"/></catalog>""");
            Add(zip, "t/META-INF/taxonomyPackage.xml", $"<taxonomyPackage><identifier>http://example.test/idx-{Guid.NewGuid():N}</identifier></taxonomyPackage>");
            foreach (var (name, import) in new[] { ("a", "shared"), ("b", ""), ("c", "shared"), ("e", "shared"), ("shared", "dict"), ("dict", "") })
            {
                Add(zip, $"t/s/{name}.xsd", $"""<schema targetNamespace="http://example.test/{name}">{(import.Length > 0 ? $"<import schemaLocation=\"{import}.xsd\"/>" : "")}<element name="{name}1"/></schema>""");
            }
        }
        var store = new TaxonomyStore();
        store.Prepare(Path.Combine(cache, "none.xbrl"), new TaxonomyStoreOptions { TaxonomyCacheDirectory = cache, AllowNetworkDownloads = false, CopyDiscoveredPackagesToCache = false }, [], []);
        string Url(string name) => "http://example.test/idx/" + name + ".xsd";
        bool Has(TaxonomyIndex index, string name) => index.FindConcept("http://example.test/" + name, name + "1") != null;
        TaxonomyIndex Index(params string[] entrypoints)
        {
            // Each call builds a fresh index over the one store, so only the disk cache carries
            // over between calls.
            var index = new TaxonomyIndex(store);
            foreach (var entrypoint in entrypoints) index.LoadEntrypoint(Url(entrypoint));
            return index;
        }

        // b is read from the disk cache between a and c, which share a schema.
        Index("b");
        // c's own concept and those of shared and dict, two imports deep, are expected to be
        // present even though a already brought shared in.
        var abc = Index("a", "b", "c");
        Assert.Equal((true, true, true), (Has(abc, "c"), Has(abc, "shared"), Has(abc, "dict")));
        // Loaded alone, c must reach dict through shared as well.
        Assert.True(Has(Index("c"), "dict"));
        // A schema read on demand, without its imports, and then imported by an entrypoint brings them.
        var onDemand = new TaxonomyIndex(store) { MissingConceptSchemaResolver = ns => ns == "http://example.test/shared" ? Url("shared") : null };
        Assert.True(Has(onDemand, "shared"));
        // e imports the schema already read on demand; its import, dict, is expected to follow.
        onDemand.LoadEntrypoint(Url("e"));
        Assert.True(Has(onDemand, "dict"));
    }

    /// <summary>
    /// A zip in Create mode allows only one open entry stream, so the writer is disposed before the
    /// next entry is made.
    /// </summary>
    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }
}
