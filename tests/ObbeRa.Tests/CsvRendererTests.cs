/*
 * Renders the valid sample as an XBRL-CSV report package and reads its files back out of the zip.
 * It also checks that an empty output folder yields an error diagnostic. Render fixes country NL
 * and the installed taxonomy cache and registry with network downloads off, so both tests run
 * offline.
 */
using System.IO.Compression;
using Penguin.Rendering;
using Penguin.Rendering.Csv;
using Xunit;

namespace ObbeRa.Tests;

public class CsvRendererTests
{
    private static RenderResult Render(string instance, string folder) => new CsvRenderer().Render(new RenderRequest
    {
        InstancePath = instance,
        OutputPath = folder,
        Format = RenderFormat.XbrlCsv,
        CountryCode = "NL",
        ValidationOptions = new ValidationOptions { TaxonomyCacheDirectory = StandInTaxonomy.Installed.Cache, RegistryPath = StandInTaxonomy.Installed.Registry, AllowNetworkDownloads = false }
    });

    [Fact]
    public void WritesTheSampleAsAReportPackageWithEachFactInItsTable()
    {
        var folder = TestFiles.Directory("csv");

        var result = Render(StandInTaxonomy.ValidSample, folder);

        Assert.True(result.Success, string.Join("; ", result.Diagnostics.Select(d => d.Message)));
        // The zip is named from the entity identifier, country, entry point name and reference
        // date joined by underscores.
        Assert.Equal(Path.Combine(folder, "5299000STANDIN000042_NL_qrs_2024-12-31.zip"), result.OutputPath);
        using var zip = ZipFile.OpenRead(result.OutputPath);
        // Entries sit under a folder named like the zip. Line breaks become "|", so each file
        // compares as one string.
        string Read(string path) => new StreamReader(zip.GetEntry("5299000STANDIN000042_NL_qrs_2024-12-31/" + path)!.Open()).ReadToEnd().Replace("\r\n", "|");
        Assert.Contains("\"extends\":[\"http://eiopa.europa.eu/eu/xbrl/s2md/fws/solvency/solvency2/0.1.0/mod/qrs.json\"]", Read("reports/report.json"));
        Assert.Contains("report-package", Read("META-INF/reportPackage.json"));
        Assert.Equal("name,value|entityID,entity:5299000STANDIN000042|refPeriod,2024-12-31|baseCurrency,iso4217:EUR|", Read("reports/parameters.csv"));
        Assert.Equal("templateID,reported|S.01.01,true|S.02.01,true|S.04.01,true|S.06.02,true|", Read("reports/FilingIndicators.csv"));
        Assert.Equal("RowCode,C0010|R0010,s2c_CN:x1|R0020,s2c_CN:x1|R0030,s2c_CN:x1|", Read("reports/s.01.01.01.01.csv"));
        // Tables with a z axis get a ZCode column. Each fact is one row keyed by row code and Z
        // code.
        Assert.Equal("RowCode,ZCode,C0010|R0010,Z0010,1000|R0020,Z0010,800|R0030,Z0010,s2c_VM:x1|R0010,Z0020,500|R0020,Z0020,300|", Read("reports/s.02.01.01.01.csv"));
        Assert.Equal("RowCode,ZCode,BL,GA,C0040|R0010,Z0010,s2c_LB:x1,s2c_GA:BE,250|R0010,Z0010,s2c_LB:x1,s2c_GA:NL,150|R0020,Z0010,s2c_LB:x1,s2c_GA:BE,90|", Read("reports/s.04.01.01.01.csv"));
        Assert.Equal("UI,C0010,C0020|BOND-2030,Government bond 2030,600|EQUITY-01,Listed equity,400|", Read("reports/s.06.02.01.01.csv"));
    }

    [Fact]
    public void FailsWithADiagnosticWithoutAFolder()
    {
        var noFolder = Render(StandInTaxonomy.ValidSample, "");

        Assert.False(noFolder.Success);
        // An empty folder yields exactly one error-severity diagnostic.
        Assert.Equal("No folder was chosen for the XBRL-CSV report package.", Assert.Single(noFolder.Diagnostics, d => d.Severity == Severity.Error).Message);
    }
}
