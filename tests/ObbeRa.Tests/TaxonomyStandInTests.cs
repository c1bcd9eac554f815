using Xunit;

namespace ObbeRa.Tests;

public class TaxonomyStandInTests
{
    [Fact]
    public void ValidatorPassesTheSampleFilingAndReportsTheBrokenRuleOfTheOther()
    {
        // Installed is built once per run and also sets the default cache and registry variables.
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
        // Each bound fact is given by its row and column codes.
        Assert.Equal(["r0010,c0010", "r0020,c0010"], failure.Cells);
        // The 500 and 700 are the failing sample's facts, filled into the rule's text in place of
        // its variables.
        Assert.Equal("Total assets {S.02.01.01.01, r0010, c0010} (500) must not be less than total liabilities {S.02.01.01.01, r0020, c0010} (700).", failure.Message);

        // The rule's message as a CDATA section.
        cache = StandInTaxonomy.CacheWithChangedPackage((StandInTaxonomy.TaxonomyFolder + "val/vr-bv101.xml", text => text.Replace(">Total", "><![CDATA[Total").Replace("{$b}).", "{$b}).]]>")));
        // Wrapping the message text in a CDATA section must not change the message.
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
        // Only the registry is reused; the cache comes from the changed package.
        var (_, registry) = StandInTaxonomy.Installed;
        // A linkbaseRef to vr-r.xml is inserted before the first existing one in qrs.xsd. vr-r.xml
        // is new, so its change starts from empty text and ignores it.
        var cache = StandInTaxonomy.CacheWithChangedPackage(
            (StandInTaxonomy.TaxonomyFolder + "mod/qrs.xsd", text => text.Replace("<link:linkbaseRef ", """<link:linkbaseRef xlink:type="simple" xlink:href="../val/vr-r.xml"/><link:linkbaseRef """)),
            (StandInTaxonomy.TaxonomyFolder + "val/vr-r.xml", _ => $"""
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
                """));

        // With the facts 1000 and 500, each test holds. Both are positive, and 1049 and 549 round
        // to 1000 and 500 at hundreds. Digits are name characters but not name-start characters,
        // so both values match the last pattern.
        var result = new Validator().Validate(StandInTaxonomy.FailingSample, new ValidationOptions { EvaluateFormulaRules = true, TaxonomyCacheDirectory = cache, RegistryPath = registry, AllowNetworkDownloads = false });

        Assert.Empty(result.Diagnostics);
        // R should be evaluated once per fact and hold both times. If R is missing,
        // SingleOrDefault gives (0, 0) and the check fails.
        Assert.Equal((2, 0), result.Formula.Rules.Where(rule => rule.Rule == "R").Select(rule => (rule.Satisfied, rule.Unsatisfied)).SingleOrDefault());
    }
}
