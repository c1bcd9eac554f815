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
    }
}
