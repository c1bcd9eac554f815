using System.Net;
using System.Net.Sockets;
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

    [Fact]
    public void ManagerInstallsTheServedPackageAndRemovesIt()
    {
        var port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serving = Task.Run(() =>
        {
            var context = listener.GetContext();
            context.Response.ContentLength64 = StandInTaxonomy.Zip.Length;
            context.Response.OutputStream.Write(StandInTaxonomy.Zip, 0, StandInTaxonomy.Zip.Length);
            context.Response.Close();
        });
        var manager = new TaxonomyManager(new TaxonomyManagerOptions
        {
            RegistryPath = StandInTaxonomy.WriteRegistry($"http://127.0.0.1:{port}/{StandInTaxonomy.PackageFileName}"),
            TaxonomyCacheDirectory = TestFiles.Directory("install")
        });

        var install = manager.InstallTaxonomy(StandInTaxonomy.Family, StandInTaxonomy.Version);
        serving.Wait(TimeSpan.FromMinutes(1));
        listener.Stop();

        Assert.True(install.Success, install.Message);
        Assert.True(install.Taxonomy.Installed);
        Assert.Equal(StandInTaxonomy.Zip, File.ReadAllBytes(Assert.Single(install.AffectedFiles)));
        var remove = manager.RemoveTaxonomy(StandInTaxonomy.Family, StandInTaxonomy.Version);
        Assert.True(remove.Success, remove.Message);
        Assert.False(Assert.Single(manager.ListTaxonomies()).Installed);
        Assert.False(File.Exists(install.AffectedFiles[0]));
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
