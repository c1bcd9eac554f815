/*
 * Validates an XBRL instance file in stages and returns a ValidationResult: parse the instance,
 * prepare taxonomy packages, index each schemaRef entrypoint, check contexts, units, dimensions
 * and facts, gather filing metadata, and optionally evaluate formula rules. Each later stage runs
 * only while result.Diagnostics holds no errors, so a failed parse skips all taxonomy work and a
 * failed package preparation skips indexing and validation. Every stage appends to that one
 * diagnostics list. For formula evaluation, the instance is converted into a FormulaInput whose
 * facts are indexed by concept, dimension and dimension member. Helper methods derive the
 * entrypoint, family and taxonomy display names from package info.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace ObbeRa;

/// <summary>
/// Validation pipeline with virtual hooks: subclasses can supply fallback concept schemas, add
/// provider checks, replace the structural checks or build metadata differently.
/// </summary>
public class CoreValidator
{
    /// <summary>
    /// Units whose measure namespace equals this value count as currencies, both for the
    /// monetary-fact check and for picking ReportingCurrency.
    /// </summary>
    private const string Iso4217Namespace = "http://www.xbrl.org/2003/iso4217";
    /// <summary>
    /// Namespace given to the synthetic filing-indicator facts added to the formula input, so that
    /// rules can find them through QNameKey like any other concept.
    /// </summary>
    private const string FilingIndicatorNamespace = "http://www.eurofiling.info/xbrl/ext/filing-indicators";

    /// <summary>
    /// Cancellation leaves this method as an OperationCanceledException; any other exception
    /// becomes an "internal" error diagnostic and makes the result invalid.
    /// </summary>
    public virtual ValidationResult Validate(string instancePath, ValidationOptions? options = null)
    {
        options ??= new ValidationOptions();
        var result = new ValidationResult();
        // The measurement handle is disposed when the method exits, whether it returns or a
        // cancellation propagates.
        using var __ = Diagnostics.Measure(elapsed => result.Elapsed = elapsed);
        try
        {
            // Timing lines go to standard error only when the variable is exactly "1".
            var profile = Environment.GetEnvironmentVariable("PENGUIN_PROFILE") == "1";
            var stopwatch = Stopwatch.StartNew();
            options.CancellationToken.ThrowIfCancellationRequested();
            ReportProgress(options, "instance-parse", "Parsing XBRL instance");
            var instance = InstanceParser.Parse(instancePath);
            options.CancellationToken.ThrowIfCancellationRequested();
            if (profile) Console.Error.WriteLine($"profile instance-parse-ms={stopwatch.ElapsedMilliseconds}");
            result.Diagnostics = instance.Diagnostics;
            result.Entrypoints = instance.SchemaRefs;
            result.Stats.Contexts = instance.Contexts.Count;
            result.Stats.Units = instance.Units.Count;
            result.Stats.Facts = instance.Facts.Count;
            result.Stats.FilingIndicators = instance.FilingIndicators.Count;
            result.Stats.SchemaRefs = instance.SchemaRefs.Count;

            // Gate: taxonomy work needs a clean parse, because entrypoints come from the parsed
            // schemaRefs.
            if (!Diagnostics.HasErrors(result.Diagnostics))
            {
                stopwatch.Restart();
                ReportProgress(options, "taxonomy-preparation", "Preparing taxonomy packages");
                var store = new TaxonomyStore();
                // Preparation reports problems into the same diagnostics list, which the next gate
                // checks before any indexing.
                store.Prepare(instancePath, options.ToTaxonomyStoreOptions(), result.Entrypoints, result.Diagnostics);
                options.CancellationToken.ThrowIfCancellationRequested();
                if (profile) Console.Error.WriteLine($"profile taxonomy-store-ms={stopwatch.ElapsedMilliseconds}");
                result.Stats.TaxonomyPackages = store.PackageCount;
                result.TaxonomyPackageNames = store.PackageNames();
                if (!Diagnostics.HasErrors(result.Diagnostics))
                {
                    stopwatch.Restart();
                    ReportProgress(options, "taxonomy-index", "Indexing taxonomy");
                    var taxonomy = new TaxonomyIndex(store);
                    // The resolver is set before any entrypoint loads, so the index can ask a
                    // subclass for a schema for an undeclared namespace; the base hook returns
                    // null.
                    taxonomy.MissingConceptSchemaResolver = MissingConceptSchemaUrlForNamespace;
                    // One LoadEntrypoint call per schemaRef, with cancellation checked before
                    // each.
                    foreach (var entrypoint in result.Entrypoints)
                    {
                        options.CancellationToken.ThrowIfCancellationRequested();
                        ReportProgress(options, "taxonomy-index", $"Indexing taxonomy entrypoint {entrypoint}", entrypoint);
                        taxonomy.LoadEntrypoint(entrypoint);
                    }
                    if (profile) Console.Error.WriteLine($"profile taxonomy-index-ms={stopwatch.ElapsedMilliseconds}");

                    stopwatch.Restart();
                    ReportProgress(options, "structural-validation", "Validating instance structure");
                    // Generic instance checks run before provider-specific checks; both add to the
                    // shared list rather than stopping at the first error.
                    ValidateInstanceData(instance, taxonomy, result.Diagnostics, options.CancellationToken);
                    ValidateProviderData(instance, taxonomy, store, result.Diagnostics, options.CancellationToken);
                    if (profile) Console.Error.WriteLine($"profile structural-validation-ms={stopwatch.ElapsedMilliseconds}");
                    // Read after validation, so the count includes concepts loaded during
                    // indexing.
                    result.Stats.TaxonomyConcepts = taxonomy.ConceptCount;
                    stopwatch.Restart();
                    ReportProgress(options, "metadata", "Gathering filing metadata");
                    result.Metadata = BuildMetadata(instancePath, instance, store);
                    if (profile) Console.Error.WriteLine($"profile metadata-ms={stopwatch.ElapsedMilliseconds}");

                    // Formula rules run only when the option is set and the collector finds at
                    // least one validation schema; formula errors land in the same diagnostics
                    // list.
                    if (options.EvaluateFormulaRules)
                    {
                        ReportProgress(options, "validation-schema-collection", "Collecting validation files");
                        var validationSchemas = ValidationSchemaCollector.Collect(store, result.Entrypoints, options);
                        if (validationSchemas.Count > 0)
                        {
                            stopwatch.Restart();
                            ReportProgress(options, "formula-linkbase-parsing", "Loading validation rules");
                            result.Formula = FormulaValidator.ValidateFormulaRules(store, validationSchemas, BuildFormulaInput(instance), result.Diagnostics, options);
                            if (profile) Console.Error.WriteLine($"profile formula-total-ms={stopwatch.ElapsedMilliseconds}");
                        }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the caller sees the cancellation; the file fill-in and Valid computation
            // below are skipped.
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; execution continues below, so Valid ends up
            // false.
            Diagnostics.Add(result.Diagnostics, Severity.Error, "internal", ex.Message);
        }

        // Diagnostics without a file, such as the internal error above, are attributed to the
        // instance path.
        foreach (var diagnostic in result.Diagnostics.Where(d => string.IsNullOrWhiteSpace(d.File)))
        {
            diagnostic.File = instancePath;
        }

        // Unsatisfied formula assertions with Error severity fail the filing even if no error
        // diagnostic was added; lower severities do not affect Valid.
        var formulaFailures = result.Formula.Unsatisfied.Any(f => f.Severity == Severity.Error);
        result.Valid = !Diagnostics.HasErrors(result.Diagnostics) && !formulaFailures;
        return result;
    }

    /// <summary>
    /// Hook for the taxonomy index; null means no fallback schema is known for the namespace.
    /// </summary>
    protected virtual string? MissingConceptSchemaUrlForNamespace(string namespaceUri)
    {
        return null;
    }

    /// <summary>
    /// Provider-specific checks; the base implementation adds nothing.
    /// </summary>
    protected virtual void ValidateProviderData(InstanceData instance, TaxonomyIndex taxonomy, TaxonomyStore store, List<Diagnostic> diagnostics)
    {
    }

    /// <summary>
    /// Checks cancellation once and forwards to the token-less overload, so a subclass that
    /// overrides only that overload is still called.
    /// </summary>
    protected virtual void ValidateProviderData(InstanceData instance, TaxonomyIndex taxonomy, TaxonomyStore store, List<Diagnostic> diagnostics, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ValidateProviderData(instance, taxonomy, store, diagnostics);
    }

    /// <summary>
    /// Token-less entry that forwards with CancellationToken.None, so the checks never cancel on
    /// this path.
    /// </summary>
    protected virtual void ValidateInstanceData(InstanceData instance, TaxonomyIndex taxonomy, List<Diagnostic> diagnostics)
    {
        ValidateInstanceData(instance, taxonomy, diagnostics, CancellationToken.None);
    }

    /// <summary>
    /// Every problem adds an Error and checking continues; a fact with no namespace or an unknown
    /// concept skips its remaining checks, because they need the concept.
    /// </summary>
    protected virtual void ValidateInstanceData(InstanceData instance, TaxonomyIndex taxonomy, List<Diagnostic> diagnostics, CancellationToken cancellationToken)
    {
        if (instance.SchemaRefs.Count == 0)
        {
            Diagnostics.Add(diagnostics, Severity.Error, "xbrl.schemaRef.missing", "XBRL instance does not contain a schemaRef");
        }

        foreach (var context in instance.Contexts.Values)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Identifier and scheme are checked separately, so a context lacking both gets two
            // errors.
            if (string.IsNullOrEmpty(context.Identifier)) Diagnostics.Add(diagnostics, Severity.Error, "xbrl.context.identifier", $"context '{context.Id}' is missing an entity identifier", context.Line);
            if (string.IsNullOrEmpty(context.IdentifierScheme)) Diagnostics.Add(diagnostics, Severity.Error, "xbrl.context.identifier.scheme", $"context '{context.Id}' is missing identifier scheme", context.Line);
            // An instant takes precedence: when it is set, start and end dates are not examined.
            if (!string.IsNullOrEmpty(context.Instant))
            {
                if (!IsDate(context.Instant)) Diagnostics.Add(diagnostics, Severity.Error, "xbrl.context.instant", $"context '{context.Id}' has invalid instant date '{context.Instant}'", context.Line);
            }
            else if (!string.IsNullOrEmpty(context.StartDate) || !string.IsNullOrEmpty(context.EndDate))
            {
                // Both dates must parse as yyyy-MM-dd, so a start date with an empty end date
                // still fails.
                if (!IsDate(context.StartDate) || !IsDate(context.EndDate)) Diagnostics.Add(diagnostics, Severity.Error, "xbrl.context.duration", $"context '{context.Id}' has invalid duration dates", context.Line);
            }
            else
            {
                // No instant and no duration dates at all.
                Diagnostics.Add(diagnostics, Severity.Error, "xbrl.context.period", $"context '{context.Id}' is missing a period", context.Line);
            }
        }

        // A unit is flagged only when its raw measure text is empty.
        foreach (var unit in instance.Units.Values.Where(u => string.IsNullOrEmpty(u.Measure.Raw)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Diagnostics.Add(diagnostics, Severity.Error, "xbrl.unit.measure", $"unit '{unit.Id}' is missing a measure", unit.Line);
        }

        // Explicit and typed dimension concepts must both resolve in the loaded taxonomy.
        foreach (var concept in instance.ExplicitDimensions.Concat(instance.TypedDimensions))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (taxonomy.FindConcept(concept.NamespaceUri, concept.LocalName) is null)
                Diagnostics.Add(diagnostics, Severity.Error, "xbrl.dimension.unknown", $"dimension concept '{concept.Raw}' is not declared by the loaded taxonomy", concept.Line);
        }

        foreach (var concept in instance.ExplicitMembers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (taxonomy.FindConcept(concept.NamespaceUri, concept.LocalName) is null)
                Diagnostics.Add(diagnostics, Severity.Error, "xbrl.member.unknown", $"explicit member '{concept.Raw}' is not declared by the loaded taxonomy", concept.Line);
        }

        foreach (var fact in instance.Facts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrEmpty(fact.NamespaceUri))
            {
                Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.namespace", $"fact '{fact.QName}' has an unresolved namespace", fact.Line);
                continue;
            }

            var concept = taxonomy.FindConcept(fact.NamespaceUri, fact.LocalName);
            if (concept is null)
            {
                Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.concept", $"fact concept '{fact.QName}' is not declared by the loaded taxonomy", fact.Line);
                continue;
            }

            if (concept.Abstract)
                Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.abstract", $"fact concept '{fact.QName}' is abstract and cannot be reported", fact.Line);

            // Checked before the nil test, so nil facts also need a valid context.
            if (string.IsNullOrEmpty(fact.ContextRef) || !instance.Contexts.ContainsKey(fact.ContextRef))
                Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.contextRef", $"fact '{fact.QName}' references unknown context '{fact.ContextRef}'", fact.Line);

            // Nil facts skip the unit, accuracy and value checks.
            if (fact.Nil) continue;

            if (concept.IsNumeric())
            {
                // Unit checks form a chain: missing unitRef, then unknown unit, and only a unit
                // that was found is tested against the ISO 4217 namespace.
                if (string.IsNullOrEmpty(fact.UnitRef))
                {
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.unitRef", $"numeric fact '{fact.QName}' is missing unitRef", fact.Line);
                }
                else if (!instance.Units.TryGetValue(fact.UnitRef, out var unit))
                {
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.unit", $"fact '{fact.QName}' references unknown unit '{fact.UnitRef}'", fact.Line);
                }
                else if (concept.IsMonetary() && unit.Measure.NamespaceUri != Iso4217Namespace)
                {
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.monetaryUnit", $"monetary fact '{fact.QName}' must use an ISO 4217 unit", fact.Line);
                }

                // Either attribute satisfies the requirement; a present one must be "INF" or a
                // signed integer, so decimals "-3" passes and "2.5" fails.
                if (string.IsNullOrEmpty(fact.Decimals) && string.IsNullOrEmpty(fact.Precision))
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.accuracy", $"numeric fact '{fact.QName}' is missing decimals or precision", fact.Line);
                if (!string.IsNullOrEmpty(fact.Decimals) && fact.Decimals != "INF" && !IsInteger(fact.Decimals))
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.decimals", $"fact '{fact.QName}' has invalid decimals value '{fact.Decimals}'", fact.Line);
                if (!string.IsNullOrEmpty(fact.Precision) && fact.Precision != "INF" && !IsInteger(fact.Precision))
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.precision", $"fact '{fact.QName}' has invalid precision value '{fact.Precision}'", fact.Line);
                // Runs even when accuracy errors were reported. A value with thousands separators
                // or an exponent, such as "1,000" or "1E3", fails here.
                if (!IsDecimal(fact.Value))
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.numeric", $"fact '{fact.QName}' has invalid numeric value '{fact.Value}'", fact.Line);
            }
            else if (concept.IsEnumeration())
            {
                // An enumeration value must be a QName that resolves to a concept declared in the
                // loaded taxonomy.
                if (!fact.HasQNameValue)
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.enumeration", $"enumeration fact '{fact.QName}' must contain a QName value", fact.Line);
                else if (taxonomy.FindConcept(fact.QNameValue.NamespaceUri, fact.QNameValue.LocalName) is null)
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.enumeration.member", $"enumeration fact '{fact.QName}' references undeclared member '{fact.QNameValue.Raw}'", fact.Line);
            }
            else if (concept.IsBoolean())
            {
                // Exact lexical forms only: "True" or " true" is reported.
                if (fact.Value is not ("true" or "false" or "1" or "0"))
                    Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.boolean", $"fact '{fact.QName}' has invalid boolean value '{fact.Value}'", fact.Line);
            }
            else if (!string.IsNullOrEmpty(fact.UnitRef))
            {
                // Reached only for concepts that are not numeric, enumeration or boolean.
                Diagnostics.Add(diagnostics, Severity.Error, "xbrl.fact.nonNumericUnit", $"non-numeric fact '{fact.QName}' must not have unitRef", fact.Line);
            }
        }
    }

    /// <summary>
    /// Takes the entrypoint from the first schemaRef, display names from that entrypoint's package,
    /// the first instant date and entity identifier among contexts, and the first ISO 4217 unit as
    /// currency.
    /// </summary>
    protected virtual FilingMetadata BuildMetadata(string instancePath, InstanceData instance, TaxonomyStore store)
    {
        var metadata = new FilingMetadata();
        if (instance.SchemaRefs.Count > 0)
        {
            metadata.EntrypointUrl = instance.SchemaRefs[0];
        }

        var packageInfo = store.PackageInfoForEntrypoint(metadata.EntrypointUrl);
        if (packageInfo is not null)
        {
            // The code is computed once and shared; Family and Version must be set before Taxonomy
            // because TaxonomyDisplayName builds on them.
            var taxonomyCode = TaxonomyCodeFromIdentifier(packageInfo);
            metadata.EntrypointName = EntrypointDisplayName(packageInfo, metadata.EntrypointUrl);
            metadata.Publisher = packageInfo.Publisher;
            metadata.Family = TaxonomyFamilyDisplayName(packageInfo, taxonomyCode);
            metadata.Version = PackageVersion(packageInfo, taxonomyCode);
            metadata.Taxonomy = TaxonomyDisplayName(packageInfo, taxonomyCode, metadata.Family, metadata.Version);
        }

        // Fallback when no package entry matched, for example "a/b/report.xsd" becomes "report".
        if (string.IsNullOrEmpty(metadata.EntrypointName))
        {
            metadata.EntrypointName = Path.GetFileNameWithoutExtension(metadata.EntrypointUrl);
        }

        foreach (var context in instance.Contexts.Values)
        {
            // Dates are reformatted from yyyy-MM-dd to dd/MM/yyyy; a value that does not parse is
            // kept as written.
            if (string.IsNullOrEmpty(metadata.ReferenceDate) && !string.IsNullOrEmpty(context.Instant)) metadata.ReferenceDate = FormatDate(context.Instant);
            if (string.IsNullOrEmpty(metadata.Identifier) && !string.IsNullOrEmpty(context.Identifier))
            {
                metadata.Identifier = context.Identifier;
            }
            // Stops at the first point where both values have been found, in the order the
            // dictionary enumerates contexts.
            if (!string.IsNullOrEmpty(metadata.ReferenceDate) && !string.IsNullOrEmpty(metadata.Identifier))
            {
                break;
            }
        }

        foreach (var unit in instance.Units.Values)
        {
            // The currency is the measure local name of the first matching unit, for example
            // "EUR".
            if (unit.Measure.NamespaceUri == Iso4217Namespace && !string.IsNullOrEmpty(unit.Measure.LocalName))
            {
                metadata.ReportingCurrency = unit.Measure.LocalName;
                break;
            }
        }

        return metadata;
    }

    /// <summary>
    /// Contexts are copied before facts are added, because AddFormulaFact looks up each fact's
    /// context to index it by dimension.
    /// </summary>
    private static FormulaInput BuildFormulaInput(InstanceData instance)
    {
        var input = new FormulaInput();
        foreach (var context in instance.Contexts.Values)
        {
            // Each dimension map is a new dictionary, so the formula side holds its own copy.
            input.Contexts[context.Id] = new FormulaContext { Id = context.Id, Dimensions = new Dictionary<string, string>(context.Dimensions) };
        }

        foreach (var fact in instance.Facts)
        {
            // Facts without a QName value get empty QNameValueKey and QNameValueRaw; nil facts are
            // included with their Nil flag.
            AddFormulaFact(input, new FormulaFact
            {
                NamespaceUri = fact.NamespaceUri,
                LocalName = fact.LocalName,
                ConceptKey = QNameKey(fact.NamespaceUri, fact.LocalName),
                ContextRef = fact.ContextRef,
                Value = fact.Value,
                QNameValueKey = fact.HasQNameValue ? QNameKey(fact.QNameValue.NamespaceUri, fact.QNameValue.LocalName) : "",
                QNameValueRaw = fact.HasQNameValue ? fact.QNameValue.Raw : "",
                Nil = fact.Nil
            });
        }

        // The set holds only indicators marked as filed, each value once.
        foreach (var indicator in instance.FilingIndicators.Where(i => i.Filed && !string.IsNullOrEmpty(i.Value)))
        {
            input.FilingIndicators.Add(indicator.Value);
        }

        // Every indicator with a value, filed or not, also becomes a fact whose
        // FilingIndicatorFiled carries the flag; ordinary facts leave it null.
        foreach (var indicator in instance.FilingIndicators.Where(i => !string.IsNullOrEmpty(i.Value)))
        {
            AddFormulaFact(input, new FormulaFact
            {
                NamespaceUri = FilingIndicatorNamespace,
                LocalName = "filingIndicator",
                ConceptKey = QNameKey(FilingIndicatorNamespace, "filingIndicator"),
                ContextRef = indicator.ContextRef,
                Value = indicator.Value,
                FilingIndicatorFiled = indicator.Filed
            });
        }

        return input;
    }

    /// <summary>
    /// Adds the fact to the flat list and to the concept index; when the context is known, it also
    /// adds the fact under each dimension and under each dimension–member pair.
    /// </summary>
    private static void AddFormulaFact(FormulaInput input, FormulaFact formulaFact)
    {
        input.Facts.Add(formulaFact);
        if (!input.FactsByConcept.TryGetValue(formulaFact.ConceptKey, out var byConcept))
        {
            input.FactsByConcept[formulaFact.ConceptKey] = byConcept = new List<FormulaFact>();
        }
        byConcept.Add(formulaFact);

        // Facts whose context is unknown stay in Facts and FactsByConcept but appear in no
        // dimension index.
        if (!input.Contexts.TryGetValue(formulaFact.ContextRef, out var context))
        {
            return;
        }

        foreach (var dimension in context.Dimensions)
        {
            if (!input.FactsByDimension.TryGetValue(dimension.Key, out var byDimension))
            {
                input.FactsByDimension[dimension.Key] = byDimension = new List<FormulaFact>();
            }
            byDimension.Add(formulaFact);

            // Same newline separator as QNameKey: dimension "d" with member "m" gives "d\nm".
            var memberKey = dimension.Key + "\n" + dimension.Value;
            if (!input.FactsByDimensionMember.TryGetValue(memberKey, out var byMember))
            {
                input.FactsByDimensionMember[memberKey] = byMember = new List<FormulaFact>();
            }
            byMember.Add(formulaFact);
        }
    }

    /// <summary>
    /// Returns the second-to-last colon segment of the identifier in upper case, and only when the
    /// last segment equals the package version: "a:b:abc:1.0" with version "1.0" gives "ABC"; a
    /// mismatch, an empty value or a single segment gives null.
    /// </summary>
    protected static string? TaxonomyCodeFromIdentifier(TaxonomyStore.PackageInfo packageInfo)
    {
        var identifier = packageInfo.Identifier.Trim();
        var version = packageInfo.Version.Trim();
        if (identifier.Length == 0 || version.Length == 0)
            return null;
        var identifierParts = identifier.Split([':'],StringSplitOptions.None);
        if (identifierParts.Length < 2)
            return null;
        var identifierVersion = identifierParts[^1].Trim();
        var code = identifierParts[^2].Trim();
        return identifierVersion == version && code.Length > 0 ? code.ToUpperInvariant() : null;
    }

    /// <summary>
    /// Uses the first entrypoint whose Href equals the URL exactly; with no match it returns "" and
    /// the caller falls back to the file name.
    /// </summary>
    protected static string EntrypointDisplayName(TaxonomyStore.PackageInfo packageInfo, string entrypointUrl)
    {
        foreach (var entrypoint in packageInfo.Entrypoints.Where(e => e.Href == entrypointUrl))
        {
            var code = EntrypointCode(entrypoint.Name);
            var description = EntrypointDescription(entrypoint);
            return DisplayWithDescription(code, description);
        }
        return "";
    }

    /// <summary>
    /// Text before the first colon, so "abc: Some report" gives "abc"; a name without a colon is
    /// returned whole.
    /// </summary>
    private static string EntrypointCode(string name)
    {
        var value = name.Trim();
        var index = value.IndexOf(':');
        return index < 0 ? value : value[..index].Trim();
    }

    /// <summary>
    /// An explicit description wins; otherwise it is the text after the first colon of the name, or
    /// "" if there is none.
    /// </summary>
    private static string EntrypointDescription(TaxonomyStore.EntrypointInfo entrypoint)
    {
        if (!string.IsNullOrWhiteSpace(entrypoint.Description))
            return entrypoint.Description.Trim();
        var value = entrypoint.Name.Trim();
        var index = value.IndexOf(':');
        return index < 0 ? "" : value[(index + 1)..].Trim();
    }

    /// <summary>
    /// Without a taxonomy code a trailing ".0" is dropped, so "3.0" shows as "3"; with a code the
    /// version is kept as written.
    /// </summary>
    protected static string PackageVersion(TaxonomyStore.PackageInfo packageInfo, string? taxonomyCode)
    {
        var version = packageInfo.Version.Trim();
        return taxonomyCode is null && version.EndsWith(".0", StringComparison.Ordinal) ? version[..^2] : version;
    }

    /// <summary>
    /// With code "ABC" and name "Alpha Beta" gives "ABC (Alpha Beta)"; without a code gives
    /// "Alpha".
    /// </summary>
    protected static string TaxonomyFamilyDisplayName(TaxonomyStore.PackageInfo packageInfo, string? taxonomyCode)
    {
        return taxonomyCode is not null
            ? DisplayWithDescription(taxonomyCode, packageInfo.Name)
            : FirstToken(packageInfo.Name);
    }

    /// <summary>
    /// Prefers code plus version with the full package name, then family plus version, then
    /// whichever of the two is non-empty.
    /// </summary>
    protected static string TaxonomyDisplayName(TaxonomyStore.PackageInfo packageInfo, string? taxonomyCode, string family, string version)
    {
        if (taxonomyCode is not null && version.Length > 0)
            return DisplayWithDescription($"{taxonomyCode} {version}", PackageFullName(packageInfo, version));
        if (family.Length > 0 && version.Length > 0)
            return $"{family} {version}";
        return family.Length > 0 ? family : version;
    }

    /// <summary>
    /// The package description wins; otherwise the version is appended to the name unless the name
    /// already contains it.
    /// </summary>
    private static string PackageFullName(TaxonomyStore.PackageInfo packageInfo, string version)
    {
        var description = packageInfo.Description.Trim();
        if (description.Length > 0)
            return description;
        var name = packageInfo.Name.Trim();
        return name.Length > 0 && version.Length > 0 && !name.Contains(version, StringComparison.Ordinal)
            ? $"{name} {version}"
            : name;
    }

    /// <summary>
    /// ("ABC", "ABC") gives "ABC", ("", "x") gives "x", and ("ABC", "y") gives "ABC (y)".
    /// </summary>
    private static string DisplayWithDescription(string code, string description)
    {
        code = code.Trim();
        description = description.Trim();
        if (code.Length == 0)
            return description;
        return description.Length == 0 || description == code ? code : $"{code} ({description})";
    }

    /// <summary>
    /// Upper-cases an ASCII letter after the start, a space, a hyphen or a slash, and lower-cases
    /// the rest: "hello-WORLD/x" gives "Hello-World/X". Any other non-letter, such as a digit or
    /// apostrophe, stops the next letter being capitalized, so "o'neil" gives "O'neil".
    /// </summary>
    protected static string TitleCaseAscii(string value)
    {
        var chars = value.ToCharArray();
        var capitalize = true;
        for (var i = 0; i < chars.Length; i++)
        {
            if (NetCompat.IsAsciiLetter(chars[i]))
            {
                chars[i] = capitalize ? char.ToUpperInvariant(chars[i]) : char.ToLowerInvariant(chars[i]);
                capitalize = false;
            }
            else
            {
                capitalize = chars[i] is ' ' or '-' or '/';
            }
        }

        return new string(chars);
    }

    /// <summary>
    /// Upper-cases the first run of ASCII letters, capped at three: "report" gives "REP", and "
    /// ab-cd" gives "AB" because leading non-letters are skipped and the hyphen ends the run.
    /// </summary>
    protected static string Abbreviation(string label)
    {
        var result = "";
        foreach (var ch in label)
        {
            if (NetCompat.IsAsciiLetter(ch))
            {
                result += char.ToUpperInvariant(ch);
                if (result.Length == 3)
                {
                    break;
                }
            }
            else if (result.Length > 0)
            {
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Text before the first space after trimming, or the whole value.
    /// </summary>
    private static string FirstToken(string value)
    {
        value = value.Trim();
        var index = value.IndexOf(' ');
        return index < 0 ? value : value[..index];
    }

    /// <summary>
    /// Newline separates namespace and local name, so distinct QNames cannot collide as long as
    /// neither part contains a newline.
    /// </summary>
    public static string QNameKey(string ns, string local) => $"{ns}\n{local}";

    /// <summary>
    /// Optional sign and digits only, within the long range; surrounding whitespace fails.
    /// </summary>
    private static bool IsInteger(string value) => long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);
    /// <summary>
    /// The special tokens are accepted after trimming; ordinary numbers are parsed without
    /// whitespace, exponent or group separators.
    /// </summary>
    private static bool IsDecimal(string value) => value.Trim() is "INF" or "-INF" or "NaN" || decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _);
    /// <summary>
    /// Strict yyyy-MM-dd format; an empty string or a value with a time part fails.
    /// </summary>
    private static bool IsDate(string value) => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    private static string FormatDate(string value) => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        ? date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)
        : value;

    /// <summary>
    /// Does nothing when no callback is set; every report is tagged with the operation
    /// "validation".
    /// </summary>
    private static void ReportProgress(ValidationOptions options, string phase, string message, string currentFile = "")
    {
        options.ProgressCallback?.Invoke(new PenguinProgress { Operation = "validation", Phase = phase, Message = message, CurrentFile = currentFile });
    }
}

/// <summary>
/// Lookup structure handed to formula evaluation: concept keys come from QNameKey, and
/// dimension-member keys join dimension and member with a newline.
/// </summary>
internal sealed class FormulaInput
{
    public Dictionary<string, FormulaContext> Contexts { get; } = new();
    public List<FormulaFact> Facts { get; } = new();
    public Dictionary<string, List<FormulaFact>> FactsByConcept { get; } = new();
    public Dictionary<string, List<FormulaFact>> FactsByDimension { get; } = new();
    public Dictionary<string, List<FormulaFact>> FactsByDimensionMember { get; } = new();
    public HashSet<string> FilingIndicators { get; } = new();
}

internal sealed class FormulaContext
{
    public string Id { get; set; } = "";
    public Dictionary<string, string> Dimensions { get; set; } = new();
}

/// <summary>
/// One fact as formula rules see it, either copied from the instance or synthesized from a filing
/// indicator.
/// </summary>
internal sealed class FormulaFact
{
    public string NamespaceUri { get; set; } = "";
    public string LocalName { get; set; } = "";
    public string ConceptKey { get; set; } = "";
    public string ContextRef { get; set; } = "";
    public string Value { get; set; } = "";
    public string QNameValueKey { get; set; } = "";
    public string QNameValueRaw { get; set; } = "";
    /// <summary>
    /// Null for ordinary facts; true or false only on filing-indicator facts.
    /// </summary>
    public bool? FilingIndicatorFiled { get; set; }
    public bool Nil { get; set; }
}
