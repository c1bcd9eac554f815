using System;
using System.Collections.Generic;
using System.Linq;
using ObbeRa;

namespace Penguin.Rendering;

/// <summary>
/// A renderer builds the report model of a filed instance and writes it in its own format.
/// Render throws only on cancellation: other failures end in a failed result with their
/// diagnostic.
/// </summary>
public abstract class RendererBase
{
    public RenderResult Render(RenderRequest request)
    {
        var result = new RenderResult();
        using (Diagnostics.Measure(elapsed => result.Elapsed = elapsed))
        {
            try
            {
                request.CancellationToken.ThrowIfCancellationRequested();
                var report = BuildReport(request, result.Diagnostics);
                request.CancellationToken.ThrowIfCancellationRequested();
                // An invalid filing is still written, with its status shown; errors that leave
                // nothing to show, such as a taxonomy that can't be found, fail the render.
                if (report.Tables.Count > 0 || !Diagnostics.HasErrors(result.Diagnostics))
                {
                    Write(request, report);
                    result.Success = true;
                    result.OutputPath = request.OutputPath;
                    result.TablesRendered = report.Tables.Count(t => !t.MetadataOnly);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Diagnostics.Add(result.Diagnostics, Severity.Error, "render", ex.Message);
            }
        }
        return result;
    }

    protected virtual RenderedReport BuildReport(RenderRequest request, List<Diagnostic> diagnostics) => RenderedReportBuilder.Build(request, diagnostics);

    protected abstract void Write(RenderRequest request, RenderedReport report);
}
