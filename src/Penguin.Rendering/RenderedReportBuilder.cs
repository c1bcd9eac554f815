/*
 * Builds a rendered report from an XBRL instance file in a fixed order: parse the instance, run
 * validation with formula rules off, prepare the taxonomy store, then pick a DNB, EIOPA or
 * entrypoint-based table catalog. Each candidate table code is then located, parsed and laid out.
 * The resulting tables are sorted, and filed and not-filed indicator lists are derived from them.
 * Entity, date and currency metadata come from the instance contexts and units. The cancellation
 * token is checked between phases and before each table, and progress is reported through the
 * request's optional callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObbeRa;

namespace Penguin.Rendering;

// Orchestrates the whole extraction: instance → filing indicators → taxonomy + table catalog → per-table
// parse/layout → metadata. TG-* supporting tables are kept out of the filing-indicator lists.
// Renders every reported table; when IncludeUnreportedTables is set, also renders every other catalog table too.
internal static class RenderedReportBuilder
{
    public static RenderedReport Build(RenderRequest request, List<Diagnostic> diagnostics)
    {
        // A cancellation check before each phase lets a cancelled request stop before the next
        // expensive step starts, rather than only at the end.
        request.CancellationToken.ThrowIfCancellationRequested();
        ReportProgress(request, "instance-parse", "Parsing XBRL instance");
        var instance = RenderInstance.Parse(request.InstancePath, diagnostics);

        request.CancellationToken.ThrowIfCancellationRequested();
        ReportProgress(request, "filing-information", "Gathering filing information");
        var validationOptions = ValidationOptionsForRender(request);
        // The options are rebuilt from the render copy with EvaluateFormulaRules forced to false,
        // so only structural validation runs. Its metadata, stats, validity and elapsed time feed
        // the returned report.
        var validation = new Validator().Validate(request.InstancePath, new ValidationOptions
        {
            RegistryPath = validationOptions.RegistryPath,
            TaxonomyCacheDirectory = validationOptions.TaxonomyCacheDirectory,
            TaxonomySourceDirectories = validationOptions.TaxonomySourceDirectories,
            AllowNetworkDownloads = validationOptions.AllowNetworkDownloads,
            CopyDiscoveredPackagesToCache = validationOptions.CopyDiscoveredPackagesToCache,
            EvaluateFormulaRules = false,
            ProgressCallback = validationOptions.ProgressCallback,
            CancellationToken = validationOptions.CancellationToken
        });
        request.CancellationToken.ThrowIfCancellationRequested();
        // Only Error-severity validation diagnostics are merged into the caller's list, so
        // warnings and lower severities from validation are left out of the rendering diagnostics.
        diagnostics.AddRange(validation.Diagnostics.Where(d => d.Severity == Severity.Error));

        ReportProgress(request, "taxonomy-preparation", "Preparing taxonomy packages");
        var store = new TaxonomyStore();
        // The store gets an empty entry list when the instance has no schemaRef; otherwise it gets
        // a one-element list with that reference.
        store.Prepare(
            request.InstancePath,
            TaxonomyStoreOptionsForRender(request),
            instance.SchemaRef.Length == 0
                ? new List<string>()
                : [instance.SchemaRef],
            diagnostics);
        request.CancellationToken.ThrowIfCancellationRequested();

        // Load the DNB or EIOPA table catalog and prefer its table labels over the entrypoint's.
        ReportProgress(request, "catalog-discovery", "Discovering renderable tables");
        // The profile decides which catalog is loaded. If both flags were set, the DNB catalog
        // would win every later ?? chain, because it is always checked first.
        var profile = RenderProfile.For(validation.Metadata, instance.SchemaRef);
        var dnbCatalog = profile.IsDnb ? DnbTableCatalog.Load(store, instance.SchemaRef, diagnostics) : null;
        var eiopaCatalog = profile.IsEiopa
            ? EiopaTableCatalog.Load(store, instance.SchemaRef, diagnostics)
            : null;
        // Labels fall back in order: DNB catalog labels, then EIOPA catalog labels, then labels
        // read from the entrypoint. These labels later drive the filing-indicator lists.
        var tableLabels = dnbCatalog?.TableLabels
                       ?? eiopaCatalog?.TableLabels
                       ?? RenderTableDiscovery.LoadEntrypointTableLabels(store, instance.SchemaRef, diagnostics);

        var labels = new LabelResolver(store, profile.PreferDutchLabels, profile.IsEiopa);
        var dimensionDefaults = RenderTableDiscovery.LoadDimensionDefaults(store);
        // Only indicators marked as filed count. An indicator present with Filed false is treated
        // the same as an absent one.
        var filedCodes = instance.FilingIndicators
            .Where(i => i.Filed).Select(i => i.Code).ToList();
        // The EIOPA catalog also receives the instance facts, so its candidate and reported sets
        // can depend on facts and not just on filing indicators. Without a catalog, both sets are
        // derived from the filed codes and the label keys.
        var candidateCodes = dnbCatalog?.CandidateTableCodes(filedCodes, request.IncludeUnreportedTables)
                          ?? eiopaCatalog?.CandidateTableCodes(filedCodes, request.IncludeUnreportedTables, instance.Facts)
                          ?? RenderTableDiscovery.CandidateTableCodes(filedCodes, tableLabels);
        var reportedTableCodes = dnbCatalog?.ReportedTableCodes(filedCodes)
                              ?? eiopaCatalog?.ReportedTableCodes(filedCodes, instance.Facts)
                              ?? RenderTableDiscovery.ReportedTableCodes(filedCodes, tableLabels);

        var tables = new List<RenderedTable>();
        // Sets are keyed by Id with ordinal comparison. The first set stored for an Id is kept,
        // because TryAdd ignores later duplicates from other tables.
        var enumerationSets = new Dictionary<string, RenderedEnumerationSet>(StringComparer.Ordinal);
        // Matching is case-insensitive, so a code is recognised as rendered regardless of letter
        // case when building the not-filed list.
        var seenRendered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var tableIndex = 0; tableIndex < candidateCodes.Count; tableIndex++)
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            var code = candidateCodes[tableIndex];
            ReportProgress(request, "render-table", $"Rendering table {code}", tableIndex + 1, candidateCodes.Count, code);
            // A table is skipped silently when its rendering document cannot be found or fails to
            // parse. Parse problems are reported through diagnostics rather than by throwing.
            var located = RenderTableDiscovery.FindRendDocument(store, instance.SchemaRef, code);
            if (located == null) continue;
            var rend = RendParser.Parse(store, located, diagnostics);
            if (rend == null) continue;
            var displayTitle = dnbCatalog?.DisplayTitle(code)
                            ?? eiopaCatalog?.DisplayTitle(code)
                            ?? RenderTableDiscovery.BuildDisplayTitle(code, tableLabels);
            // Enumeration and cell-availability data are loaded per table from the located
            // document and passed into the layout.
            var enumerationCatalog = TableEnumerationCatalog.Load(store, located, code, labels);
            var cellAvailability = TableCellAvailabilityCatalog.Load(store, located, code);
            foreach (var set in enumerationCatalog.Sets) enumerationSets.TryAdd(set.Id, set);
            var layout = LayoutEngine.Build(
                code,
                displayTitle,
                rend,
                instance,
                labels,
                dimensionDefaults,
                request.IncludeUnreportedTables,
                reportedTableCodes.Contains(code),
                enumerationCatalog,
                cellAvailability);
            // Sets are collected again after layout, so any set present in the catalog once Build
            // has run is also captured. Ids already stored are unaffected.
            foreach (var set in enumerationCatalog.Sets) enumerationSets.TryAdd(set.Id, set);
            // A layout with no tables leaves the code out of seenRendered, so the code can still
            // appear in the not-filed list.
            if (layout.Count == 0) continue;
            seenRendered.Add(code);
            tables.AddRange(layout);
        }

        // Tables are sorted by catalog order index first. When a catalog exists, the code key is
        // "" for every table, so ties keep their original position via Index. Without a catalog,
        // every order index is 0, so tables sort by code using RenderedTableCodeComparer, and
        // tables sharing a code keep their layout order.
        tables = tables
            .Select((table, index) => new { Table = table, Index = index })
            .OrderBy(x => dnbCatalog?.OrderIndex(x.Table.Code) ?? eiopaCatalog?.OrderIndex(x.Table.Code) ?? 0)
            .ThenBy(x => dnbCatalog != null || eiopaCatalog != null ? "" : x.Table.Code, RenderedTableCodeComparer.Instance)
            .ThenBy(x => x.Index)
            .Select(x => x.Table)
            .ToList();

        // One layout can yield several tables with the same code, so codes are de-duplicated
        // case-insensitively and then ordered with the same keys as the tables.
        var renderedCodes = tables
            .Select(t => t.Code)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(code => dnbCatalog?.OrderIndex(code) ?? eiopaCatalog?.OrderIndex(code) ?? 0)
            .ThenBy(code => dnbCatalog != null || eiopaCatalog != null ? "" : code, RenderedTableCodeComparer.Instance)
            .ToList();

        // Filed indicators come from the reported (or rendered) tables; the remaining catalog tables,
        // minus TG-* supporting tables, populate the separate "not filed" section.
        var filingIndicators = new List<RenderedFilingIndicator>();
        var notFiledIndicators = new List<RenderedFilingIndicator>();
        if (request.IncludeUnreportedTables)
        {
            // Only codes that have a label entry can appear here. Ordering uses the DNB order
            // index and then the EIOPA tie-breaker, not the EIOPA order index used for the tables.
            filingIndicators.AddRange(tableLabels
                .Where(kv => reportedTableCodes.Contains(kv.Key)
                          && !kv.Key.StartsWith("TG-", StringComparison.OrdinalIgnoreCase))
                .OrderBy(kv => dnbCatalog?.OrderIndex(kv.Key) ?? 0)
                .ThenBy(kv => eiopaCatalog?.OrderTieBreaker(kv.Key) ?? 0)
                .ThenBy(kv => dnbCatalog != null || eiopaCatalog != null ? "" : kv.Key, RenderedTableCodeComparer.Instance)
                .Select(kv => new RenderedFilingIndicator
                {
                    Code = kv.Key,
                    Filed = true,
                    Label = RenderTableDiscovery.CleanTableLabel(kv.Value, kv.Key)
                }));
            // The not-filed list holds every labelled, non-TG code that is absent from the
            // reported set, whether or not it was rendered.
            notFiledIndicators.AddRange(tableLabels
                .Where(kv => !reportedTableCodes.Contains(kv.Key)
                          && !kv.Key.StartsWith("TG-", StringComparison.OrdinalIgnoreCase))
                .OrderBy(kv => dnbCatalog?.OrderIndex(kv.Key) ?? 0)
                .ThenBy(kv => eiopaCatalog?.OrderTieBreaker(kv.Key) ?? 0)
                .ThenBy(kv => dnbCatalog != null || eiopaCatalog != null ? "" : kv.Key, RenderedTableCodeComparer.Instance)
                .Select(kv => new RenderedFilingIndicator
                {
                    Code = kv.Key,
                    Filed = false,
                    Label = RenderTableDiscovery.CleanTableLabel(kv.Value, kv.Key)
                }));
        }
        else
        {
            // Filed indicators follow the rendered order. A code without a label uses the code
            // itself as the label text before cleaning.
            filingIndicators.AddRange(renderedCodes.Where(code => !code.StartsWith("TG-", StringComparison.OrdinalIgnoreCase)).Select(code => new RenderedFilingIndicator
            {
                Code = code,
                Filed = true,
                Label = RenderTableDiscovery.CleanTableLabel(
                    tableLabels.GetValueOrDefault(code, code), code)
            }));
            // A table named by a filing indicator that produced no layout is listed here as not
            // filed, because membership is decided by seenRendered.
            notFiledIndicators.AddRange(tableLabels
                .Where(kv => !seenRendered.Contains(kv.Key)
                          && !kv.Key.StartsWith("TG-", StringComparison.OrdinalIgnoreCase))
                .OrderBy(kv => dnbCatalog?.OrderIndex(kv.Key) ?? 0)
                .ThenBy(kv => eiopaCatalog?.OrderTieBreaker(kv.Key) ?? 0)
                .ThenBy(kv => dnbCatalog != null || eiopaCatalog != null ? "" : kv.Key, RenderedTableCodeComparer.Instance)
                .Select(kv => new RenderedFilingIndicator
                {
                    Code = kv.Key,
                    Filed = false,
                    Label = RenderTableDiscovery.CleanTableLabel(kv.Value, kv.Key)
                }));
        }

        // Only sets referenced by some cell, header part, column header, row corner or z-chip are
        // returned; an empty Id means no set and is dropped.
        var usedEnumerationSetIds = tables
            .SelectMany(t => t.Rows.SelectMany(r => r.Cells.Select(c => c.EnumerationSetId)
                .Concat(r.HeaderParts.Select(p => p.EnumerationSetId)))
                .Concat(t.Headers.Select(h => h.EnumerationSetId))
                .Concat(t.RowCornerParts.Select(p => p.EnumerationSetId))
                .Concat(t.ZChips.Select(z => z.EnumerationSetId)))
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);

        // Entity and dates from the contexts: first identified entity, latest reported date, latest full period.
        var anyEntityContext = instance.Contexts.Values.FirstOrDefault(c => c.EntityIdentifier.Length > 0);
        // Dates are compared as ordinal strings, which picks the latest only for fixed-width forms
        // such as "2023-12-31" beating "2023-06-30". DefaultIfEmpty("") yields an empty date when
        // no context has an instant or end.
        var reportingDate = instance.Contexts.Values.SelectMany(c => new[] { c.PeriodInstant, c.PeriodEnd })
                                .Where(s => s.Length > 0).DefaultIfEmpty("")
                                .OrderByDescending(s => s, StringComparer.Ordinal).FirstOrDefault() ?? "";
        // From contexts that have both a start and an end, this takes the one with the greatest
        // PeriodEnd by ordinal comparison. When several share that end, the first in context order
        // wins and its start is used, whatever the period length.
        var longestPeriod = instance.Contexts.Values
            .Where(c => c.PeriodStart.Length > 0 && c.PeriodEnd.Length > 0)
            .OrderByDescending(c => c.PeriodEnd, StringComparer.Ordinal)
            .FirstOrDefault();

        return new RenderedReport
        {
            Valid = validation.Valid,
            InspectionElapsedMs = (long)validation.Elapsed.TotalMilliseconds,
            FileName = Path.GetFileName(request.InstancePath),
            Metadata = validation.Metadata,
            Stats = validation.Stats,
            EntityIdentifier = anyEntityContext?.EntityIdentifier ?? "",
            EntityScheme = anyEntityContext?.EntityScheme ?? "",
            ReportingDate = reportingDate,
            PeriodStartDate = longestPeriod?.PeriodStart ?? "",
            PeriodEndDate = longestPeriod?.PeriodEnd ?? "",
            SchemaRef = instance.SchemaRef,
            Currencies = instance.Units.Values.Select(u => u.Currency)
                .Where(c => c.Length > 0).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList(),
            Hashcode = instance.Hashcode,
            Language = instance.Language,
            FilingIndicators = filingIndicators,
            NotFiledIndicators = notFiledIndicators,
            EnumerationSets = enumerationSets.Values
                .Where(set => usedEnumerationSetIds.Contains(set.Id))
                .OrderBy(set => set.Id, StringComparer.Ordinal)
                .ToList(),
            Tables = tables
        };
    }

    /// <summary>
    /// The source directory list is copied with ToList, so the options own a separate list from the
    /// request. Inner progress is relabelled as the filing-information phase of rendering, and a
    /// blank message is replaced with the default text.
    /// </summary>
    private static ValidationOptions ValidationOptionsForRender(RenderRequest request) => new()
    {
        RegistryPath = request.ValidationOptions.RegistryPath,
        TaxonomyCacheDirectory = request.ValidationOptions.TaxonomyCacheDirectory,
        TaxonomySourceDirectories = request.ValidationOptions.TaxonomySourceDirectories.ToList(),
        AllowNetworkDownloads = request.ValidationOptions.AllowNetworkDownloads,
        CopyDiscoveredPackagesToCache = request.ValidationOptions.CopyDiscoveredPackagesToCache,
        EvaluateFormulaRules = false,
        ProgressCallback = progress => request.ProgressCallback?.Invoke(new PenguinProgress
        {
            Operation = "rendering",
            Phase = "filing-information",
            Message = string.IsNullOrWhiteSpace(progress.Message) ? "Gathering filing information" : progress.Message,
            CompletedWork = progress.CompletedWork,
            TotalWork = progress.TotalWork,
            Percentage = progress.Percentage,
            CurrentFile = progress.CurrentFile,
            CurrentTable = progress.CurrentTable,
            CurrentRule = progress.CurrentRule
        }),
        CancellationToken = request.CancellationToken
    };

    /// <summary>
    /// The store's progress is relabelled as taxonomy-preparation. Its message passes through
    /// unchanged, and no table or rule fields are forwarded.
    /// </summary>
    private static TaxonomyStoreOptions TaxonomyStoreOptionsForRender(RenderRequest request) => new()
    {
        RegistryPath = request.ValidationOptions.RegistryPath,
        TaxonomyCacheDirectory = request.ValidationOptions.TaxonomyCacheDirectory,
        TaxonomySourceDirectories = request.ValidationOptions.TaxonomySourceDirectories.ToList(),
        AllowNetworkDownloads = request.ValidationOptions.AllowNetworkDownloads,
        CopyDiscoveredPackagesToCache = request.ValidationOptions.CopyDiscoveredPackagesToCache,
        ProgressCallback = progress => request.ProgressCallback?.Invoke(new PenguinProgress
        {
            Operation = "rendering",
            Phase = "taxonomy-preparation",
            Message = progress.Message,
            CompletedWork = progress.CompletedWork,
            TotalWork = progress.TotalWork,
            Percentage = progress.Percentage,
            CurrentFile = progress.CurrentFile
        }),
        CancellationToken = request.CancellationToken
    };

    /// <summary>
    /// The percentage is derived only when total is positive. For example, completed 3 and total 8
    /// give 300 / 8 = 37 by integer division, clamped to the range 0–100. Calls without a total
    /// send null as the percentage.
    /// </summary>
    private static void ReportProgress(
        RenderRequest request,
        string phase,
        string message,
        long completed = 0,
        long? total = null,
        string currentTable = "")
    {
        var callback = request.ProgressCallback;
        if (callback == null)
        {
            return;
        }

        callback(new PenguinProgress
        {
            Operation = "rendering",
            Phase = phase,
            Message = message,
            CompletedWork = completed,
            TotalWork = total,
            Percentage = total.HasValue && total.Value > 0
                ? (int)NetCompat.Clamp((completed * 100L) / total.Value, 0L, 100L)
                : (int?)null,
            CurrentTable = currentTable
        });
    }
}
