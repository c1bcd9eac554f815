using Penguin.Importing;
using ObbeRa;

namespace Penguin.Rendering.Excel;

/// <summary>
/// The request for an empty Penguin workbook of one entrypoint: the template report's request,
/// plus where the workbook goes. IncludedTableCodes empty writes the table catalogue only; a
/// code adds that table's sheet.
/// </summary>
public sealed class ExcelTemplateRequest : TemplateRenderRequest
{
    /// <summary>
    /// Where the workbook goes. It is also the template's source path: taxonomy packages in a
    /// taxonomy folder beside it are found, as beside an instance.
    /// </summary>
    public string OutputPath { get => SourcePath; set => SourcePath = value; }
    public bool HideUnreportedTables { get; set; } = true;
}

public sealed class ExcelTemplateResult
{
    public bool Success { get; set; }
    public string OutputPath { get; set; } = "";
    public TimeSpan Elapsed { get; set; }
    public int TablesRendered { get; set; }
    public List<Diagnostic> Diagnostics { get; } = new();
    public RenderedReport Report { get; set; } = new();
}

/// <summary>
/// Generates a template workbook: the fact-less report of the entrypoint, written as a Penguin
/// workbook whose import map is a template map with every table's filing indicator not filed.
/// </summary>
public sealed class ExcelTemplateRenderer
{
    public ExcelTemplateResult Generate(ExcelTemplateRequest request)
    {
        var result = new ExcelTemplateResult();
        using (Diagnostics.Measure(elapsed => result.Elapsed = elapsed))
        {
            try
            {
                result.Report = TemplateRenderedReportBuilder.Build(request, result.Diagnostics);
                if (!Diagnostics.HasErrors(result.Diagnostics))
                {
                    var report = result.Report;
                    var importMap = new XbrlImportMap
                    {
                        IsTemplate = true,
                        SourceFileName = report.FileName,
                        SchemaRefs = [report.SchemaRef],
                        TemplateMetadata = new TemplateMetadataInfo
                        {
                            Identifier = report.EntityIdentifier,
                            IdentifierScheme = report.EntityScheme,
                            ReferenceDate = report.ReportingDate,
                            PeriodStartDate = report.PeriodStartDate,
                            PeriodEndDate = report.PeriodEndDate,
                            ReportingCurrency = report.Metadata.ReportingCurrency
                        },
                        FilingIndicators = report.NotFiledIndicators.Select(indicator => new FilingIndicatorInfoMap { Value = indicator.Code, Filed = false }).ToList()
                    };
                    var renderRequest = new RenderRequest
                    {
                        // Without an output path the workbook takes the template's file name.
                        InstancePath = report.FileName,
                        OutputPath = request.OutputPath,
                        HideUnreportedTables = request.HideUnreportedTables,
                        ValidationOptions = request.ValidationOptions,
                        ProgressCallback = request.ProgressCallback,
                        CancellationToken = request.CancellationToken
                    };
                    ExcelRenderer.WriteWorkbook(renderRequest, report, importMap, new ExcelWorkbookWriteOptions { IncludedTableCodes = request.IncludedTableCodes });
                    result.OutputPath = renderRequest.OutputPath;
                    result.TablesRendered = report.Tables.Count(table => !table.MetadataOnly);
                    result.Success = true;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Diagnostics.Add(result.Diagnostics, Severity.Error, "template", ex.Message);
            }
        }
        return result;
    }
}
