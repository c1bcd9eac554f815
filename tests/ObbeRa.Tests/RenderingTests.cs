/*
 * Tests the rendering library without the add-in: HTML output of the sample, the render model of
 * changed taxonomy copies, an Excel round trip through the importer, failures reported as
 * diagnostics, and template generation. Request points validation at the installed cache and
 * registry with network downloads off. Its cache argument swaps in a copy from
 * StandInTaxonomy.CacheWithChangedPackage, which takes pairs of a package path and a text rewrite.
 * ModelRenderer overrides only Write, so the model is kept for inspection. Facts turns an import
 * map into sorted strings, so two filings compare whatever their fact or context order.
 */
using ClosedXML.Excel;
using Penguin.Importing;
using Penguin.Importing.Excel;
using Penguin.Rendering;
using Penguin.Rendering.Excel;
using Penguin.Rendering.Html;
using Xunit;

namespace ObbeRa.Tests;

public class RenderingTests
{
    private static RenderRequest Request(string instance, string output, string? cache = null) => new()
    {
        InstancePath = instance,
        OutputPath = output,
        ValidationOptions = new ValidationOptions { TaxonomyCacheDirectory = cache ?? StandInTaxonomy.Installed.Cache, RegistryPath = StandInTaxonomy.Installed.Registry, AllowNetworkDownloads = false }
    };

    /// <summary>Keeps the render model that the renderers write.</summary>
    private sealed class ModelRenderer : RendererBase
    {
        public RenderedReport Report { get; private set; } = new();

        /// <summary>
        /// Write receives the finished model. Here it only keeps it, so a render with an empty
        /// OutputPath still succeeds.
        /// </summary>
        protected override void Write(RenderRequest request, RenderedReport report) => Report = report;
    }

    [Fact]
    public void HtmlRendererPlacesTheSampleFactsInTheirTables()
    {
        var output = Path.Combine(TestFiles.Directory("html"), "qrs.html");

        var result = new HtmlRenderer().Render(Request(StandInTaxonomy.ValidSample, output));

        Assert.True(result.Success, string.Join("; ", result.Diagnostics.Select(d => d.Message)));
        Assert.Equal(output, result.OutputPath);
        var html = File.ReadAllText(output);
        // Amounts appear as written text, with group separators, for example 1,000.
        foreach (var value in new[] { "1,000", "800", "250", "Government bond 2030", "EQUITY-01", "5299000STANDIN000042" })
        {
            Assert.Contains(value, html);
        }
        Assert.Contains("S.06.02.01.01", html);
        // Money is tagged with the format its text is written in: comma groups, dot decimals.
        Assert.Matches("format=\"ixt:num-dot-decimal\"[^>]*>1,000</ix:nonFraction>", html);

        // The filing renders as well on a DNB-published copy whose presentation groups loop back to
        // the top, with each table under its group, and on a copy whose dimension defaults take a
        // second link with a locator label of the first.
        var dnbLoop = StandInTaxonomy.CacheWithChangedPackage(
            ("META-INF/taxonomyPackage.xml", text => text.Replace("EIOPA (stand-in)", "DNB (stand-in)")),
            (StandInTaxonomy.TaxonomyFolder + "mod/qrs-pre.xml", text => text.Replace("#s2md_t", "#dnb_t").Replace("  </gen:link>",
                "    <gen:arc xlink:type=\"arc\" xlink:arcrole=\"http://www.eurofiling.info/xbrl/arcrole/group-table\" xlink:from=\"tgS.06.02\" xlink:to=\"qrs\" order=\"2\"/>\n  </gen:link>")));
        var twoLinks = StandInTaxonomy.CacheWithChangedPackage(("eiopa.europa.eu/eu/xbrl/s2c/dict/dim/dim-def.xml", text => text.Replace("</link:linkbase>",
            "  <link:definitionLink xlink:type=\"extended\" xlink:role=\"http://example.test/role/other\">\n    <link:loc xlink:type=\"locator\" xlink:label=\"BL\" xlink:href=\"dim.xsd#s2c_dim_BL\"/>\n  </link:definitionLink>\n</link:linkbase>")));
        // On the first copy the title carries the table's group in brackets. On the second it is
        // the bare code.
        foreach (var (cache, title) in new[] { (dnbLoop, "S.06.02.01.01(S.06.02)"), (twoLinks, "S.06.02.01.01") })
        {
            // Both copies write the same qrs.html, so each is read right after its own render.
            var copy = new HtmlRenderer().Render(Request(StandInTaxonomy.ValidSample, Path.Combine(TestFiles.Directory("html"), "qrs.html"), cache));
            Assert.True(copy.Success, string.Join("; ", copy.Diagnostics.Select(d => d.Message)));
            Assert.Contains("Government bond 2030", File.ReadAllText(copy.OutputPath));
            Assert.Contains(title, File.ReadAllText(copy.OutputPath));
        }
    }

    [Fact]
    public void RenderModelSpansTheColumnsWithItsBannerAndGivesAnItemItsOwnAllowedValues()
    {
        var cache = StandInTaxonomy.CacheWithChangedPackage(
            // The activity table's columns take a second labelled breakdown.
            (StandInTaxonomy.TaxonomyFolder + "tab/s.04.01.01.01/s.04.01.01.01-rend.xml", text => text.Replace("  </gen:link>", """
                    <table:tableBreakdownArc xlink:type="arc" xlink:arcrole="http://xbrl.org/arcrole/2014/table-breakdown" xlink:from="s2md_tS.04.01.01.01" xlink:to="bx2" axis="x" order="4"/>
                    <table:breakdown xlink:type="resource" xlink:label="bx2" id="bx2" parentChildOrder="parent-first"/>
                    <table:breakdownTreeArc xlink:type="arc" xlink:arcrole="http://xbrl.org/arcrole/2014/breakdown-tree" xlink:from="bx2" xlink:to="c0040" order="1"/>
                    <table:ruleNode xlink:type="resource" xlink:label="c0040" id="c0040"/>
                  </gen:link>
                """)),
            (StandInTaxonomy.TaxonomyFolder + "tab/s.04.01.01.01/s.04.01.01.01-lab-en.xml", text => text.Replace("  </gen:link>", """
                    <link:loc xlink:type="locator" xlink:label="loc_bx" xlink:href="s.04.01.01.01-rend.xml#bx"/>
                    <label:label xlink:type="resource" xlink:label="lab_bx" xlink:role="http://www.xbrl.org/2008/role/label" xml:lang="en">Country</label:label>
                    <gen:arc xlink:type="arc" xlink:arcrole="http://xbrl.org/arcrole/2008/element-label" xlink:from="loc_bx" xlink:to="lab_bx"/>
                    <link:loc xlink:type="locator" xlink:label="loc_bx2" xlink:href="s.04.01.01.01-rend.xml#bx2"/>
                    <label:label xlink:type="resource" xlink:label="lab_bx2" xlink:role="http://www.xbrl.org/2008/role/label" xml:lang="en">Premiums</label:label>
                    <gen:arc xlink:type="arc" xlink:arcrole="http://xbrl.org/arcrole/2008/element-label" xlink:from="loc_bx2" xlink:to="lab_bx2"/>
                  </gen:link>
                """)),
            // A template ahead of the balance sheet's own names an item R0030 too, with another list.
            (StandInTaxonomy.TaxonomyFolder + "tab/s.02.01.01.01/s.02.01.01.01.json", text => text.Replace("\"tableTemplates\": {", """
                "tableTemplates": {
                    "S.02.01.01.02": { "rows": { "R0030": {
                      "dimensions": { "concept": "s2md_met:ei1001" },
                      "eba:documentation": { "rowCode": "R0030", "AllowedValue": { "s2c_VM:x2": 1 } } } } },
                """)));
        var renderer = new ModelRenderer();

        // An empty OutputPath is fine because ModelRenderer writes no file.
        var result = renderer.Render(Request(StandInTaxonomy.ValidSample, "", cache));

        Assert.True(result.Success, string.Join("; ", result.Diagnostics.Select(d => d.Message)));
        var activity = renderer.Report.Tables.First(t => t.Code == "S.04.01.01.01");
        Assert.NotEmpty(activity.SuperHeaderLevels);
        // Every super-header level must span exactly the headers: with 3 header columns, each
        // level's group colspans add up to 3.
        Assert.All(activity.SuperHeaderLevels, level => Assert.Equal(activity.Headers.Count, level.Sum(g => g.Colspan)));
        // The balance sheet's second page files no valuation method: the empty cell offers the
        // values of its own R0030.
        var valuation = renderer.Report.Tables.Last(t => t.Code == "S.02.01.01.01").Rows.SelectMany(r => r.Cells).Single(c => c.LocalName == "ei1006");
        // The set is looked up by the cell's EnumerationSetId and must hold exactly these two
        // values, in this order.
        Assert.Equal(["s2c_VM:x1", "s2c_VM:x2"], renderer.Report.EnumerationSets.Single(s => s.Id == valuation.EnumerationSetId).Options.Select(o => o.Value));
    }

    [Fact]
    public void ExcelRendererWritesAPenguinWorkbookThatImportsBackToTheSameFacts()
    {
        var folder = TestFiles.Directory("roundtrip");
        var workbook = Path.Combine(folder, "qrs.xlsx");

        var request = Request(StandInTaxonomy.ValidSample, workbook);
        // Unreported tables are asked to be hidden. The importer then turns the written workbook
        // back into an XBRL file in the same folder.
        request.HideUnreportedTables = true;
        var render = new ExcelRenderer().Render(request);
        var import = new ExcelImporter().Import(new ImportRequest { InputPath = workbook, OutputPath = Path.Combine(folder, "qrs.xbrl") });

        Assert.True(render.Success, string.Join("; ", render.Diagnostics.Select(d => d.Message)));
        using (var book = new XLWorkbook(workbook))
        {
            // The four reserved sheets must all be among the workbook's sheets. Table sheets come
            // on top of them.
            Assert.Subset(book.Worksheets.Select(s => s.Name).ToHashSet(), new HashSet<string> { "GeneralData", "Index", "TableData", "PenguinMetadata" });
            var assets = book.Worksheets.Single(s => s.Name.StartsWith("S.06.02.01.01"));
            Assert.Contains(assets.CellsUsed(), c => c.GetString() == "Government bond 2030");
            // The filed balance sheet shows with both its z-axis pages.
            Assert.Equal([XLWorksheetVisibility.Visible, XLWorksheetVisibility.Visible], book.Worksheets.Where(s => s.Name.StartsWith("S.02.01.01.01")).Select(s => s.Visibility));
            // TableData keeps each table row's index row type and open-z flag beside the filing
            // information's currency list.
            var tableData = book.Worksheet("TableData");
            // TableData column 10 holds table codes. The open-z table's row locates its cells in
            // columns 15 and 16.
            var openZRow = tableData.Column(10).CellsUsed().Single(c => c.GetString() == "S.04.01.01.01").Address.RowNumber;
            Assert.Equal(["Index Row Type", "Open Z Table", "z-open", "Yes"], new[] { tableData.Cell(1, 15), tableData.Cell(1, 16), tableData.Cell(openZRow, 15), tableData.Cell(openZRow, 16) }.Select(c => c.GetString()));
            // The defined name pp_general_currencies starts at a cell holding EUR.
            Assert.Equal("EUR", book.DefinedName("pp_general_currencies").Ranges.Single().FirstCell().GetString());
        }
        Assert.True(ExcelImporter.IsPenguinWorkbook(workbook));
        Assert.Contains(StandInTaxonomy.Entrypoint, ExcelImporter.ReadImportMap(workbook).SchemaRefs);
        Assert.True(import.Success, string.Join("; ", import.Diagnostics.Select(d => d.Message)));
        var original = XbrlImportMapReader.Read(StandInTaxonomy.ValidSample);
        var roundTrip = XbrlImportMapReader.Read(import.OutputPath);
        // Facts compares local name, value, whether a unit is set and the sorted dimensions, so
        // context ids and order may change in the round trip.
        Assert.Equal(Facts(original), Facts(roundTrip));
        // Only filed indicators are compared, sorted by value.
        Assert.Equal(original.FilingIndicators.Where(i => i.Filed).Select(i => i.Value).OrderBy(v => v), roundTrip.FilingIndicators.Where(i => i.Filed).Select(i => i.Value).OrderBy(v => v));
        Assert.Equal(["iso4217:EUR"], roundTrip.Units.Select(u => u.Measure.Raw).Distinct());
    }

    [Fact]
    public void RenderersAndTheImporterFailWithADiagnosticInsteadOfThrowing()
    {
        var folder = TestFiles.Directory("failures");
        // Points the schema reference at a version the registry does not list, so the HTML render
        // cannot resolve its taxonomy.
        var unknown = TestFiles.Write("unknown.xbrl", File.ReadAllText(StandInTaxonomy.ValidSample).Replace("/0.1.0/mod/qrs.xsd", "/9.9.9/mod/qrs.xsd"));
        var plainWorkbook = Path.Combine(folder, "plain.xlsx");
        using (var book = new XLWorkbook())
        {
            book.AddWorksheet("Sheet1").Cell(1, 1).Value = "not a Penguin workbook";
            book.SaveAs(plainWorkbook);
        }

        var html = new HtmlRenderer().Render(Request(unknown, Path.Combine(folder, "unknown.html")));
        // No OutputPath is given; the plain workbook fails with the single diagnostic
        // import.excel.
        var import = new ExcelImporter().Import(new ImportRequest { InputPath = plainWorkbook });

        Assert.False(html.Success);
        Assert.Contains(html.Diagnostics, d => d.Severity == Severity.Error);
        // A failed render leaves no output file behind.
        Assert.False(File.Exists(Path.Combine(folder, "unknown.html")));
        Assert.False(ExcelImporter.IsPenguinWorkbook(plainWorkbook));
        Assert.False(import.Success);
        Assert.Equal("import.excel", Assert.Single(import.Diagnostics).Code);
    }

    [Fact]
    public void TemplateRendererWritesTheCatalogueAndOnlyTheIncludedTableSheets()
    {
        var registry = RegistryLoader.Load(StandInTaxonomy.Installed.Registry).Taxonomies.Single();
        ExcelTemplateResult Generate(string[] included, TaxonomyEntrypoint entrypoint) => new ExcelTemplateRenderer().Generate(new ExcelTemplateRequest
        {
            Taxonomy = registry,
            Entrypoint = entrypoint,
            OutputPath = Path.Combine(TestFiles.Directory("template"), "template.xlsx"),
            IncludedTableCodes = included,
            ValidationOptions = new ValidationOptions { TaxonomyCacheDirectory = StandInTaxonomy.Installed.Cache, RegistryPath = StandInTaxonomy.Installed.Registry, AllowNetworkDownloads = false }
        });

        var catalogue = Generate([], registry.Entrypoints.Single());
        var oneTable = Generate(["S.02.01.01.01"], registry.Entrypoints.Single());
        // An entry point whose schema is not in the taxonomy must fail with an error diagnostic.
        var missing = Generate([], new TaxonomyEntrypoint { Name = "none", SchemaRefs = ["http://example.test/none.xsd"] });

        Assert.True(catalogue.Success, string.Join("; ", catalogue.Diagnostics.Select(d => d.Message)));
        using (var book = new XLWorkbook(catalogue.OutputPath))
        {
            // False sorts before true, so GeneralData, Index and TableData come first and
            // PenguinMetadata last, whatever order the template writes.
            Assert.Equal(["GeneralData", "Index", "TableData", "PenguinMetadata"], book.Worksheets.Select(s => s.Name).OrderBy(n => n != "GeneralData").ThenBy(n => n != "Index").ThenBy(n => n != "TableData"));
            Assert.Contains(book.Worksheet("Index").CellsUsed(), c => c.GetString().StartsWith("S.06.02"));
        }
        // A catalogue-only workbook reads back as a template in its import map.
        Assert.True(ExcelImporter.ReadImportMap(catalogue.OutputPath).IsTemplate);
        using (var book = new XLWorkbook(oneTable.OutputPath))
        {
            // One sheet per member of the table's z-axis.
            Assert.Equal(["S.02.01.01.01 (x1)", "S.02.01.01.01 (x2)"], book.Worksheets.Select(s => s.Name).Where(n => n.StartsWith("S.")));
        }
        Assert.False(missing.Success);
        Assert.Contains(missing.Diagnostics, d => d.Severity == Severity.Error);
    }

    private static IEnumerable<string> Facts(XbrlImportMap map)
    {
        // Contexts are keyed by Id, so each fact's ContextRef must name a context in the map.
        var contexts = map.Contexts.ToDictionary(c => c.Id);
        // Each fact becomes localName|value|hasUnit|dims, where dims are Dimension=member pairs
        // sorted and joined by commas, and typed dimensions give their typed value. For example, a
        // fact with a unit and two dimensions reads like m1|250|True|A=x,B=y.
        return map.Facts
            .Select(f => string.Join("|", f.QName.LocalName, f.Value, f.UnitRef.Length > 0,
                string.Join(",", contexts[f.ContextRef].Dimensions.Select(d => d.Dimension.LocalName + "=" + (d.IsTyped ? d.TypedValue : d.Member.LocalName)).OrderBy(d => d))))
            .OrderBy(f => f);
    }
}
