/*
 * Builds a blank, fact-free template report for one taxonomy entrypoint. It fills defaults into
 * the request, then prepares and indexes the taxonomy for the first schemaRef, picks a DNB, EIOPA
 * or generic table catalog from the render profile, and lays out each selected table against an
 * empty instance. Concept type, unit and decimals are then stamped onto the cells. When the
 * request names included table codes, catalog-only stubs are added first for every candidate and
 * replaced as full renderings arrive. The request's cancellation token is checked between phases
 * and before each table, and progress goes to its callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObbeRa;

namespace Penguin.Rendering;

public static class TemplateRenderedReportBuilder
{
    /// <summary>
    /// The request is mutated: blank dates, currency and identifiers are filled in place, so the
    /// caller sees the defaults afterwards. Diagnostics from every stage are appended to the
    /// caller's list. If the entrypoint has no schemaRef, the only output is an error diagnostic
    /// and a report carrying no tables or metadata.
    /// </summary>
    public static RenderedReport Build(TemplateRenderRequest request, List<Diagnostic> diagnostics)
    {
        request.CancellationToken.ThrowIfCancellationRequested();

        // This must run before BuildMetadata and the final report initializer, since both read the
        // defaulted request fields. BuildMetadata trims the currency with no null check, so it
        // relies on this step having set it.
        ApplyMetadataDefaults(request);
        // Only the first schemaRef is used; an entrypoint with several of them is treated as if it
        // had just this one.
        var entrypointSchemaRef = request.Entrypoint.SchemaRefs.FirstOrDefault() ?? "";
        if (entrypointSchemaRef.Length == 0)
        {
            diagnostics.Add(new Diagnostic
            {
                Severity = Severity.Error,
                Code = "template.entrypoint",
                Message = "Entrypoint does not contain a schemaRef."
            });
            return new RenderedReport
            {
                IsTemplate = true
            };
        }

        ReportProgress(request, "taxonomy-preparation", "Preparing taxonomy packages");
        var store = new TaxonomyStore();
        // The store is prepared for this single entrypoint only. TaxonomyStoreOptionsForTemplate
        // turns network downloads off, so packages must already be available from the registry,
        // cache or source directories.
        store.Prepare(request.SourcePath, TaxonomyStoreOptionsForTemplate(request), new List<string> { entrypointSchemaRef }, diagnostics);

        request.CancellationToken.ThrowIfCancellationRequested();
        ReportProgress(request, "taxonomy-index", "Indexing taxonomy entrypoint " + entrypointSchemaRef);
        var taxonomyIndex = new TaxonomyIndex(store);
        // The index serves the concept lookups in AnnotateTemplateCells and supplies ConceptCount
        // for the report stats.
        taxonomyIndex.LoadEntrypoint(entrypointSchemaRef);

        request.CancellationToken.ThrowIfCancellationRequested();
        ReportProgress(request, "catalog-discovery", "Discovering renderable tables");
        var metadata = BuildMetadata(request, store, entrypointSchemaRef);
        var profile = RenderProfile.For(metadata, entrypointSchemaRef);
        // Both catalogs are loaded if the profile reports both kinds. Every coalescing chain below
        // prefers DNB, then EIOPA, then generic discovery from the entrypoint's table labels.
        DnbTableCatalog dnbCatalog = profile.IsDnb
            ? DnbTableCatalog.Load(store, entrypointSchemaRef, diagnostics)
            : null;
        EiopaTableCatalog eiopaCatalog = profile.IsEiopa
            ? EiopaTableCatalog.Load(store, entrypointSchemaRef, diagnostics)
            : null;
        var tableLabels = dnbCatalog?.TableLabels
                          ?? eiopaCatalog?.TableLabels
                          ?? RenderTableDiscovery.LoadEntrypointTableLabels(store, entrypointSchemaRef, diagnostics);
        var resolver = new LabelResolver(store, profile.PreferDutchLabels, profile.IsEiopa);
        var dimensionDefaults = RenderTableDiscovery.LoadDimensionDefaults(store);
        // Candidate codes come from the same source that supplied the labels, following the same
        // DNB, then EIOPA, then generic preference.
        var candidateCodes = dnbCatalog?.CandidateTableCodes(new List<string>(), true)
                             ?? eiopaCatalog?.CandidateTableCodes(new List<string>(), true, new List<RenderFact>())
                             ?? RenderTableDiscovery.CandidateTableCodes(new List<string>(), tableLabels);
        // An instance with a schemaRef but no facts, so every built table is an empty template.
        var emptyInstance = new RenderInstance { SchemaRef = entrypointSchemaRef };
        var tables = new List<RenderedTable>();
        // Ordinal keys; TryAdd keeps the first set seen for each Id, so a later table's set with
        // the same Id is ignored.
        var allEnumerationSetsById = new Dictionary<string, RenderedEnumerationSet>(StringComparer.Ordinal);
        var availableCandidateCodes = candidateCodes.ToList();
        // A null IncludedTableCodes keeps every candidate. A non-null list narrows which tables
        // get a full layout.
        var candidateCodesToLoad = FilterIncludedCandidateCodes(availableCandidateCodes, request.IncludedTableCodes).ToList();
        // With a filter present, the report still lists every table. Stubs are built for all
        // candidates, and the loop below replaces a stub whenever its table is fully rendered.
        if (request.IncludedTableCodes is not null)
        {
            tables.AddRange(BuildLightweightTableCatalog(
                availableCandidateCodes,
                tableLabels,
                dnbCatalog,
                eiopaCatalog,
                store,
                entrypointSchemaRef,
                resolver,
                diagnostics,
                request.CancellationToken));
        }
        for (var idx = 0; idx < candidateCodesToLoad.Count; idx++)
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            var code = candidateCodesToLoad[idx];
            ReportProgress(request, "render-table", "Rendering template table " + code, idx + 1, candidateCodesToLoad.Count, code);
            // Tables with no rend document or an unparsable layout are skipped. In the filtered
            // case their stub from the lightweight catalog stays in the list.
            var rendDocument = RenderTableDiscovery.FindRendDocument(store, entrypointSchemaRef, code);
            if (rendDocument is null)
                continue;
            var layout = RendParser.Parse(store, rendDocument, diagnostics);
            if (layout is null)
                continue;

            var name = dnbCatalog?.DisplayTitle(code)
                       ?? eiopaCatalog?.DisplayTitle(code)
                       ?? RenderTableDiscovery.BuildDisplayTitle(code, tableLabels);
            var enumerationCatalog = TableEnumerationCatalog.Load(store, rendDocument, code, resolver);
            var availabilityCatalog = TableCellAvailabilityCatalog.Load(store, rendDocument, code);
            // Sets are gathered both before and after LayoutEngine.Build, so a set present in the
            // catalog at either point is collected.
            foreach (var enumerationSet in enumerationCatalog.Sets)
            {
                allEnumerationSetsById.TryAdd(enumerationSet.Id, enumerationSet);
            }
            var builtTables = LayoutEngine.Build(code, name, layout, emptyInstance, resolver, dimensionDefaults, true, reported: false, enumerations: enumerationCatalog, availability: availabilityCatalog);
            foreach (var enumerationSet in enumerationCatalog.Sets)
            {
                allEnumerationSetsById.TryAdd(enumerationSet.Id, enumerationSet);
            }
            foreach (var builtTable in builtTables)
            {
                // Only fully rendered tables are annotated; metadata-only stubs carry no cells.
                AnnotateTemplateCells(builtTable, taxonomyIndex);
            }
            // Stubs must be removed before the built tables are added, or the same table would
            // appear twice.
            RemoveLightweightTablesForRenderedTables(tables, builtTables);
            tables.AddRange(builtTables);
        }

        // With a DNB or EIOPA catalog, tables sort by that catalog's order index. The second key
        // is then a constant empty string, so ties fall through to the original position. In the
        // generic case every order index is 0, so tables sort by code with
        // RenderedTableCodeComparer. The final key on the original index keeps equal codes, such
        // as several Z variants, in insertion order.
        tables = tables
            .Select((table, index) => new
            {
                Table = table,
                Index = index
            })
            .OrderBy(x => dnbCatalog is not null ? dnbCatalog.OrderIndex(x.Table.Code)
                         : eiopaCatalog is not null ? eiopaCatalog.OrderIndex(x.Table.Code) : 0)
            .ThenBy(x => dnbCatalog is not null || eiopaCatalog is not null ? "" : x.Table.Code, RenderedTableCodeComparer.Instance)
            .ThenBy(x => x.Index)
            .Select(x => x.Table)
            .ToList();
        // Only enumeration sets referenced by some cell, header part, column header, row corner
        // part or Z chip are emitted; an empty Id means the element has no set and is skipped.
        var usedEnumerationSetIds = tables
            .SelectMany(t => t.Rows.SelectMany(r => r.Cells.Select(c => c.EnumerationSetId)
                    .Concat(r.HeaderParts.Select(p => p.EnumerationSetId)))
                .Concat(t.Headers.Select(h => h.EnumerationSetId))
                .Concat(t.RowCornerParts.Select(p => p.EnumerationSetId))
                .Concat(t.ZChips.Select(z => z.EnumerationSetId)))
            .Where(id => id.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToHashSet(StringComparer.Ordinal);

        // Valid checks the whole diagnostics list, including any entries the caller added before
        // Build ran. Not-filed indicators list every labelled table except codes starting with
        // "TG-" (case-insensitive). Their order follows the catalog rules used for tables, with
        // EIOPA's tie-breaker added.
        return new RenderedReport
        {
            IsTemplate = true,
            Valid = !Diagnostics.HasErrors(diagnostics),
            FileName = TemplateFileName(request.Taxonomy, request.Entrypoint),
            Metadata = metadata,
            Stats = new ValidationStats
            {
                TaxonomyPackages = store.PackageCount,
                TaxonomyConcepts = taxonomyIndex.ConceptCount,
                SchemaRefs = 1
            },
            EntityIdentifier = request.Identifier,
            EntityScheme = request.IdentifierScheme,
            ReportingDate = request.ReferenceDate,
            PeriodStartDate = request.PeriodStartDate,
            PeriodEndDate = request.PeriodEndDate,
            Currencies = string.IsNullOrWhiteSpace(request.Currency) ? new List<string>() : new List<string> { request.Currency.Trim().ToUpperInvariant() },
            FilingIndicators = new List<RenderedFilingIndicator>(),
            NotFiledIndicators = tableLabels
                .Where(kv => !kv.Key.StartsWith("TG-", StringComparison.OrdinalIgnoreCase))
                .OrderBy(kv => dnbCatalog is not null ? dnbCatalog.OrderIndex(kv.Key) : eiopaCatalog is not null ? eiopaCatalog.OrderIndex(kv.Key) : 0)
                .ThenBy(kv => eiopaCatalog?.OrderTieBreaker(kv.Key) ?? 0)
                .ThenBy(kv => dnbCatalog is not null || eiopaCatalog is not null ? "" : kv.Key, RenderedTableCodeComparer.Instance)
                .Select(kv => new RenderedFilingIndicator
                {
                    Code = kv.Key,
                    Filed = false,
                    Label = RenderTableDiscovery.CleanTableLabel(kv.Value, kv.Key)
                })
                .ToList(),
            EnumerationSets = allEnumerationSetsById.Values
                .Where(set => usedEnumerationSetIds.Contains(set.Id))
                .OrderBy(set => set.Id, StringComparer.Ordinal)
                .ToList(),
            Tables = tables,
            SchemaRef = entrypointSchemaRef
        };
    }

    /// <summary>
    /// Produces catalog-only entries for the candidate codes. Empty codes and codes starting with
    /// "TG-" are dropped, and duplicates are removed case-insensitively. A code whose layout cannot
    /// be found or parsed yields one MetadataOnly stub that uses the code as its filing indicator.
    /// Otherwise BuildCatalogOnly may return several tables for one code.
    /// </summary>
    private static List<RenderedTable> BuildLightweightTableCatalog(
        IEnumerable<string> candidateCodes,
        Dictionary<string, string> tableLabels,
        DnbTableCatalog dnbCatalog,
        EiopaTableCatalog eiopaCatalog,
        TaxonomyStore store,
        string schemaRef,
        LabelResolver labelResolver,
        List<Diagnostic> diagnostics,
        System.Threading.CancellationToken cancellationToken)
    {
        var tables = new List<RenderedTable>();
        var tableCodes = candidateCodes
            .Where(code => code.Length > 0 && !code.StartsWith("TG-", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var addedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in tableCodes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = dnbCatalog?.DisplayTitle(code)
                       ?? eiopaCatalog?.DisplayTitle(code)
                       ?? RenderTableDiscovery.BuildDisplayTitle(code, tableLabels);
            var layoutDocument = RenderTableDiscovery.FindRendDocument(store, schemaRef, code);
            var layout = layoutDocument is null ? null : RendParser.Parse(store, layoutDocument, diagnostics);
            var builtTables = layout is null
                ? new List<RenderedTable>
                {
                    new()
                    {
                        Code = code,
                        Name = name,
                        FilingIndicatorCode = code,
                        MetadataOnly = true
                    }
                }
                : LayoutEngine.BuildCatalogOnly(code, name, layout, labelResolver);
            foreach (var table in builtTables)
            {
                // Deduplication is by index code, not plain code, so distinct Z variants of one
                // table survive while repeats are dropped; the first entry wins.
                if (!addedCodes.Add(TableIndexCode(table)))
                    continue;
                tables.Add(table);
            }
        }

        return tables;
    }

    /// <summary>
    /// A stub is dropped when a rendered table has the same index code. It is also dropped when a
    /// rendered open-Z table shares its plain code, since one open-Z table stands for all Z
    /// variants of that code. Only MetadataOnly entries are ever removed.
    /// </summary>
    private static void RemoveLightweightTablesForRenderedTables(List<RenderedTable> tables, List<RenderedTable> rendered)
    {
        var renderedCodes = rendered
            .Select(TableIndexCode)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var renderedOpenZParentCodes = rendered
            .Where(table => table.IsOpenZTable)
            .Select(table => table.Code)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        tables.RemoveAll(table => table.MetadataOnly && (renderedCodes.Contains(TableIndexCode(table)) || renderedOpenZParentCodes.Contains(table.Code)));
    }

    private static string TableIndexCode(RenderedTable table)
    {
        // Example: a table with Code "A.01" and ZAxisCode "Z1" that is not open-Z gets "A.01.Z1".
        // An open-Z table, or one with no Z code, keeps just "A.01".
        return table.ZAxisCode.Length > 0 && !table.IsOpenZTable ? table.Code + "." + table.ZAxisCode : table.Code;
    }

    /// <summary>
    /// Blank entries are dropped and the rest are trimmed, then matched case-insensitively. If only
    /// blanks were given, nothing is rendered in full, though the stubs still appear.
    /// </summary>
    private static IEnumerable<string> FilterIncludedCandidateCodes(IEnumerable<string> candidateCodes, IReadOnlyCollection<string>includedTableCodes)
    {
        if (includedTableCodes is null)
            return candidateCodes;
        var included = includedTableCodes
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (included.Count == 0)
            return Array.Empty<string>();
        // A candidate matches exactly, or at a dot boundary in either direction. Example:
        // selecting "A.01" matches candidates "A.01", "A" and "A.01.02", but not "A.010".
        return candidateCodes.Where(code => included.Contains(code) || included.Any(selected =>
            selected.StartsWith(code + ".", StringComparison.OrdinalIgnoreCase) ||
            code.StartsWith(selected + ".", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Cells with no concept, or whose concept does not split into a namespace and a local name,
    /// are left untouched. Concepts missing from the index get the name-based fallback. A cell
    /// whose ConceptType the layout already set only has its period type filled if that is empty.
    /// Otherwise type, period type and flags are copied from the index. The monetary check comes
    /// first, so a concept that is both monetary and numeric gets the currency unit; all numeric
    /// kinds use decimals "0".
    /// </summary>
    private static void AnnotateTemplateCells(RenderedTable table, TaxonomyIndex taxonomyIndex)
    {
        foreach (var cell in table.Rows.SelectMany(r => r.Cells))
        {
            if (cell.Concept.Length == 0)
                continue;
            var (namespaceUri, localName) = ClarkParts(cell.Concept);
            if (namespaceUri.Length == 0 || localName.Length == 0)
                continue;
            var concept = taxonomyIndex.FindConcept(namespaceUri, localName);
            if (concept is null)
            {
                ApplyFallbackConceptMetadata(cell, namespaceUri, localName);
                continue;
            }
            if (cell.ConceptType.Length > 0)
            {
                if (cell.ConceptPeriodType.Length == 0)
                    cell.ConceptPeriodType = concept.PeriodType;
                continue;
            }
            cell.ConceptType = concept.Type;
            cell.ConceptPeriodType = concept.PeriodType;
            cell.ConceptIsNumeric = concept.IsNumeric();
            cell.ConceptIsMonetary = concept.IsMonetary();
            if (cell.ConceptIsMonetary)
            {
                cell.UnitRef = "pp_currency";
                cell.Decimals = "0";
            }
            else if (cell.ConceptIsNumeric)
            {
                cell.UnitRef = "pp_pure";
                cell.Decimals = "0";
            }
        }
    }

    /// <summary>
    /// Applies only to namespaces containing "/dict/met" and local names of at least two
    /// characters, and never touches a cell whose ConceptType is set. ConceptType and period type
    /// stay empty here. The order matters: names starting with "qAJW" and the exact name "qJH" are
    /// tested before the general "q" prefix, so they become monetary while every other q-name
    /// becomes pure.
    /// </summary>
    private static void ApplyFallbackConceptMetadata(RenderedCell cell, string namespaceUri, string localName)
    {
        if (cell.ConceptType.Length > 0)
            return;
        if (!namespaceUri.Contains("/dict/met", StringComparison.OrdinalIgnoreCase) || localName.Length < 2)
            return;

        if (localName.StartsWith("mi", StringComparison.OrdinalIgnoreCase) ||
            localName.StartsWith("ii", StringComparison.OrdinalIgnoreCase) ||
            localName.StartsWith("qAJW", StringComparison.OrdinalIgnoreCase) ||
            localName.Equals("qJH", StringComparison.OrdinalIgnoreCase))
        {
            cell.ConceptIsNumeric = true;
            cell.ConceptIsMonetary = true;
            cell.UnitRef = "pp_currency";
            cell.Decimals = "0";
        }
        else if (localName.StartsWith("pi", StringComparison.OrdinalIgnoreCase) ||
                 localName.StartsWith("ri", StringComparison.OrdinalIgnoreCase) ||
                 localName.StartsWith("q", StringComparison.OrdinalIgnoreCase))
        {
            cell.ConceptIsNumeric = true;
            cell.UnitRef = "pp_pure";
            cell.Decimals = "0";
        }
    }

    /// <summary>
    /// Starts from the defaulted request and the taxonomy descriptor; reporting level and country
    /// are fixed literals. If the store has package info for the entrypoint, its non-blank
    /// publisher, name and version override the request values. The entrypoint name is replaced
    /// only when the package lists an entrypoint whose Href equals the schemaRef exactly.
    /// </summary>
    private static FilingMetadata BuildMetadata(TemplateRenderRequest request, TaxonomyStore store, string schemaRef)
    {
        var metadata = new FilingMetadata
        {
            EntrypointUrl = schemaRef,
            Identifier = request.Identifier,
            ReferenceDate = request.ReferenceDate,
            ReportingCurrency = request.Currency.Trim().ToUpperInvariant(),
            ReportingLevel = "IND",
            Country = "Not applicable/All geographical areas",
            Publisher = request.Taxonomy.Publisher,
            Family = request.Taxonomy.Family,
            Version = request.Taxonomy.Version,
            Taxonomy = TaxonomyDisplayName(request.Taxonomy),
            EntrypointName = EntrypointDisplayName(request.Entrypoint)
        };
        var packageInfo = store.PackageInfoForEntrypoint(schemaRef);
        if (packageInfo is not null)
        {
            metadata.Publisher = string.IsNullOrWhiteSpace(packageInfo.Publisher) ? metadata.Publisher : packageInfo.Publisher;
            metadata.EntrypointName = PackageEntrypointDisplayName(packageInfo, schemaRef, metadata.EntrypointName);
            if (!string.IsNullOrWhiteSpace(packageInfo.Name))
                metadata.Taxonomy = packageInfo.Name;
            if (!string.IsNullOrWhiteSpace(packageInfo.Version))
                metadata.Version = packageInfo.Version;
        }
        return metadata;
    }

    /// <summary>
    /// Uses the same formatting as EntrypointDisplayName, applied to the package's matching
    /// entrypoint; the fallback is returned when none matches.
    /// </summary>
    private static string PackageEntrypointDisplayName(TaxonomyStore.PackageInfo packageInfo, string schemaRef, string fallback)
    {
        var entrypoint = packageInfo.Entrypoints.FirstOrDefault(e => e.Href == schemaRef);
        if (entrypoint is null)
            return fallback;
        var displayName = entrypoint.Name.Trim();
        var displayDescription = entrypoint.Description.Trim();
        var colon = displayName.IndexOf(':');
        var displayId = colon < 0 ? displayName : displayName.Substring(0, colon).Trim();
        if (displayDescription.Length == 0 && colon >= 0)
            displayDescription = displayName.Substring(colon + 1).Trim();
        return displayDescription.Length == 0 || displayDescription == displayId
            ? displayId
            : displayId + " (" + displayDescription + ")";
    }

    private static void ApplyMetadataDefaults(TemplateRenderRequest request)
    {
        // Defaults describe the previous calendar year of the local clock: in year Y, the
        // reference and end dates become (Y-1)-12-31 and the start date (Y-1)-01-01.
        var year = DateTime.Today.Year - 1;
        request.ReferenceDate = DefaultIfBlank(request.ReferenceDate, year + "-12-31");
        request.PeriodStartDate = DefaultIfBlank(request.PeriodStartDate, year + "-01-01");
        request.PeriodEndDate = DefaultIfBlank(request.PeriodEndDate, year + "-12-31");
        // Supplied values are trimmed; the currency, supplied or default, is also uppercased.
        request.Currency = DefaultIfBlank(request.Currency, "EUR").Trim().ToUpperInvariant();
        request.Identifier = DefaultIfBlank(request.Identifier, "LEGALIDENTIFIER20POS");
        request.IdentifierScheme = DefaultIfBlank(request.IdentifierScheme, "http://standards.iso.org/iso/17442");
    }

    private static string DefaultIfBlank(string value, string fallback)
    {
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    /// <summary>
    /// Label plus version is preferred, then family plus version. Without a version it falls back
    /// to the label, or to the family when the label is empty.
    /// </summary>
    private static string TaxonomyDisplayName(Taxonomy taxonomy)
    {
        if (!string.IsNullOrWhiteSpace(taxonomy.Label) && !string.IsNullOrWhiteSpace(taxonomy.Version))
            return taxonomy.Label + " " + taxonomy.Version;
        if (!string.IsNullOrWhiteSpace(taxonomy.Family) && !string.IsNullOrWhiteSpace(taxonomy.Version))
            return taxonomy.Family + " " + taxonomy.Version;
        return taxonomy.Label.Length > 0 ? taxonomy.Label : taxonomy.Family;
    }

    /// <summary>
    /// The name is split at its first colon into an id and a description. The description field
    /// wins when non-blank. Example: name "ABC: Annual" with no description gives "ABC (Annual)".
    /// Name "ABC" with description "ABC" gives just "ABC", because a description equal to the id is
    /// dropped.
    /// </summary>
    private static string EntrypointDisplayName(TaxonomyEntrypoint entrypoint)
    {
        var displayName = entrypoint.Name.Trim();
        var displayDescription = entrypoint.Description.Trim();
        var colon = displayName.IndexOf(':');
        var displayId = colon < 0 ? displayName : displayName.Substring(0, colon).Trim();
        if (displayDescription.Length == 0 && colon >= 0)
            displayDescription = displayName.Substring(colon + 1).Trim();
        return displayDescription.Length == 0 || displayDescription == displayId
            ? displayId
            : displayId + " (" + displayDescription + ")";
    }

    /// <summary>
    /// Example: family "F", version "1.0" and entrypoint display "ABC (Annual)" give "F-1.0-ABC
    /// (Annual)-template.xlsx". When the family is blank, the label is used instead and no version
    /// is added.
    /// </summary>
    private static string TemplateFileName(Taxonomy taxonomy, TaxonomyEntrypoint entrypoint)
    {
        var familyVersion = string.IsNullOrWhiteSpace(taxonomy.Family)
            ? taxonomy.Label
            : taxonomy.Family + "-" + taxonomy.Version;
        return familyVersion + "-" + EntrypointDisplayName(entrypoint) + "-template.xlsx";
    }

    /// <summary>
    /// A value of the form "{ns}local" splits into ns and local. A value with no leading brace
    /// yields an empty namespace plus its local part, and an unclosed brace yields an empty
    /// namespace. AnnotateTemplateCells skips both of these cases.
    /// </summary>
    private static (string NamespaceUri, string LocalName) ClarkParts(string value)
    {
        if (!value.StartsWith("{", StringComparison.Ordinal))
            return ("", RenderNameUtils.LocalPart(value));
        var close = value.IndexOf('}');
        return close >= 0 ? (value.Substring(1, close - 1), value.Substring(close + 1)) : ("", value);
    }

    /// <summary>
    /// Store progress is forwarded to the request's callback relabelled under operation "template",
    /// and the store shares the request's cancellation token.
    /// </summary>
    private static TaxonomyStoreOptions TaxonomyStoreOptionsForTemplate(TemplateRenderRequest request)
    {
        return new TaxonomyStoreOptions
        {
            RegistryPath = request.ValidationOptions.RegistryPath,
            TaxonomyCacheDirectory = request.ValidationOptions.TaxonomyCacheDirectory,
            TaxonomySourceDirectories = request.ValidationOptions.TaxonomySourceDirectories.ToList(),
            AllowNetworkDownloads = false,
            CopyDiscoveredPackagesToCache = request.ValidationOptions.CopyDiscoveredPackagesToCache,
            ProgressCallback = p => request.ProgressCallback?.Invoke(new PenguinProgress
            {
                Operation = "template",
                Phase = p.Phase,
                Message = p.Message,
                CompletedWork = p.CompletedWork,
                TotalWork = p.TotalWork,
                Percentage = p.Percentage,
                CurrentFile = p.CurrentFile,
                CurrentTable = p.CurrentTable
            }),
            CancellationToken = request.CancellationToken
        };
    }

    /// <summary>
    /// Does nothing without a callback. Percentage is set only when the total is positive; it uses
    /// integer division and is clamped to 0–100. Example: table 3 of 8 gives 300 / 8 = 37.
    /// </summary>
    private static void ReportProgress(
        TemplateRenderRequest request,
        string phase,
        string message,
        long completed = 0,
        long? total = null,
        string currentTable = "")
    {
        var callback = request.ProgressCallback;
        if (callback is null)
            return;
        var progress = new PenguinProgress
        {
            Operation = "template",
            Phase = phase,
            Message = message,
            CompletedWork = completed,
            TotalWork = total
        };
        if (total is > 0)
            progress.Percentage = (int)NetCompat.Clamp(completed * 100 / total.Value, 0, 100);
        progress.CurrentTable = currentTable;
        callback(progress);
    }
}
