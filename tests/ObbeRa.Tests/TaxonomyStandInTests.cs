using System.IO.Compression;
using Xunit;

namespace ObbeRa.Tests;

public class TaxonomyStandInTests
{
    [Fact]
    public void ValidatorPassesTheSampleFilingAndReportsTheBrokenRuleOfTheOther()
    {
        var (cache, registry) = StandInTaxonomy.Installed;
        ValidationResult Validate(string instance) => new Validator().Validate(instance, new ValidationOptions
        {
            EvaluateFormulaRules = true,
            TaxonomyCacheDirectory = cache,
            RegistryPath = registry,
            AllowNetworkDownloads = false
        });

        var valid = Validate(StandInTaxonomy.ValidSample);
        var failing = Validate(StandInTaxonomy.FailingSample);

        Assert.Empty(valid.Diagnostics);
        Assert.True(valid.Valid);
        Assert.Equal((2, 0), (valid.Formula.SatisfiedRules, valid.Formula.UnsatisfiedRules));
        Assert.Empty(failing.Diagnostics);
        var failure = Assert.Single(failing.Formula.Unsatisfied);
        Assert.Equal(("BV101", "S.02.01.01.01", Severity.Inconsistency), (failure.Rule, failure.Table, failure.Severity));
        Assert.Equal(["r0010,c0010", "r0020,c0010"], failure.Cells);
        Assert.Equal("Total assets {S.02.01.01.01, r0010, c0010} (500) must not be less than total liabilities {S.02.01.01.01, r0020, c0010} (700).", failure.Message);

        // The rule's message as a CDATA section, in a package of a name of its own (the caches on
        // disk are keyed by names).
        cache = TestFiles.Directory("taxonomy-cache");
        var taxonomy = RegistryLoader.Load(registry).Taxonomies.Single();
        var package = TaxonomyStore.PackagePath(cache, taxonomy, taxonomy.Packages.Single());
        Directory.CreateDirectory(Path.GetDirectoryName(package)!);
        File.WriteAllBytes(package, StandInTaxonomy.Zip);
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Update))
        {
            void Replace(string entry, Func<string, string> change)
            {
                string text;
                using (var reader = new StreamReader(zip.GetEntry("package/" + entry)!.Open())) text = reader.ReadToEnd();
                zip.GetEntry("package/" + entry)!.Delete();
                using var writer = new StreamWriter(zip.CreateEntry("package/" + entry).Open());
                writer.Write(change(text));
            }
            Replace("META-INF/taxonomyPackage.xml", text => text.Replace("0.1.0</tp:identifier>", Guid.NewGuid().ToString("N") + "</tp:identifier>"));
            Replace("eiopa.europa.eu/eu/xbrl/s2md/fws/solvency/solvency2/0.1.0/val/vr-bv101.xml", text => text.Replace(">Total", "><![CDATA[Total").Replace("{$b}).", "{$b}).]]>"));
        }
        Assert.Equal(failure.Message, Assert.Single(Validate(StandInTaxonomy.FailingSample).Formula.Unsatisfied).Message);
    }

    /// <summary>
    /// A rule R added to the stand-in package: $a is each total assets fact (1000 and 500), picked
    /// by a concept filter and a general filter whose arcs come before the variable.
    /// </summary>
    [Theory]
    [InlineData("true()", "$a gt 0")]
    [InlineData("true()", "round-half-to-even($a + 49, -2) eq $a")]
    [InlineData(@"matches(., '^\c+$')", @"matches($a, '^[\c-[\i]]+$')")]
    public void ValidatorEvaluatesARuleInEachForm(string filter, string test)
    {
        var (_, registry) = StandInTaxonomy.Installed;
        var cache = TestFiles.Directory("taxonomy-cache");
        var taxonomy = RegistryLoader.Load(registry).Taxonomies.Single();
        var path = TaxonomyStore.PackagePath(cache, taxonomy, taxonomy.Packages.Single());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, StandInTaxonomy.Zip);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            const string Folder = "package/eiopa.europa.eu/eu/xbrl/s2md/fws/solvency/solvency2/0.1.0/";
            string Read(string name) { using var reader = new StreamReader(zip.GetEntry(name)!.Open()); return reader.ReadToEnd(); }
            void Write(string name, string text) { zip.GetEntry(name)?.Delete(); using var writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(text); }
            // A package name of its own keeps this run's rules out of the formula caches of others.
            Write("package/META-INF/taxonomyPackage.xml", Read("package/META-INF/taxonomyPackage.xml").Replace("0.1.0</tp:identifier>", "0.1.0-" + Guid.NewGuid().ToString("N") + "</tp:identifier>"));
            Write(Folder + "mod/qrs.xsd", Read(Folder + "mod/qrs.xsd").Replace("<link:linkbaseRef ", """<link:linkbaseRef xlink:type="simple" xlink:href="../val/vr-r.xml"/><link:linkbaseRef """));
            Write(Folder + "val/vr-r.xml", $"""
                <link:linkbase xmlns:link="http://www.xbrl.org/2003/linkbase" xmlns:xlink="http://www.w3.org/1999/xlink" xmlns:gen="http://xbrl.org/2008/generic" xmlns:va="http://xbrl.org/2008/assertion/value"
                    xmlns:variable="http://xbrl.org/2008/variable" xmlns:cf="http://xbrl.org/2008/filter/concept" xmlns:gf="http://xbrl.org/2008/filter/general" xmlns:s2md_met="http://eiopa.europa.eu/xbrl/s2md/dict/met">
                  <gen:link xlink:type="extended" xlink:role="http://www.xbrl.org/2003/role/link">
                    <va:valueAssertion xlink:type="resource" xlink:label="R" id="R" test="{test}"/>
                    <variable:variableArc xlink:type="arc" xlink:arcrole="http://xbrl.org/arcrole/2008/variable-set" xlink:from="R" xlink:to="v" name="a"/>
                    <variable:variableFilterArc xlink:type="arc" xlink:arcrole="http://xbrl.org/arcrole/2008/variable-filter" xlink:from="v" xlink:to="f"/>
                    <variable:variableFilterArc xlink:type="arc" xlink:arcrole="http://xbrl.org/arcrole/2008/variable-filter" xlink:from="v" xlink:to="g"/>
                    <variable:factVariable xlink:type="resource" xlink:label="v" bindAsSequence="false" fallbackValue="0"/>
                    <cf:conceptName xlink:type="resource" xlink:label="f"><cf:concept><cf:qname>s2md_met:mi1004</cf:qname></cf:concept></cf:conceptName>
                    <gf:general xlink:type="resource" xlink:label="g" test="{filter}"/>
                  </gen:link>
                </link:linkbase>
                """);
        }

        var result = new Validator().Validate(StandInTaxonomy.FailingSample, new ValidationOptions { EvaluateFormulaRules = true, TaxonomyCacheDirectory = cache, RegistryPath = registry, AllowNetworkDownloads = false });

        Assert.Empty(result.Diagnostics);
        Assert.Equal((2, 0), result.Formula.Rules.Where(rule => rule.Rule == "R").Select(rule => (rule.Satisfied, rule.Unsatisfied)).SingleOrDefault());
    }
}
