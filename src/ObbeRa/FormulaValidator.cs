/*
 * Loads XBRL formula rules from the linkbases referenced by the given validation schemas, then
 * evaluates each value assertion against the filing's facts and contexts, returning counts and
 * failure records. ValidateFormulaRules gathers linkbase references and parses metadata linkbases
 * (table, severity, ignore and filing-indicator precondition arcs) and rule linkbases into
 * RuleDocument objects. FormulaEvaluator then binds fact variables through their filters, checks
 * preconditions and runs each test through ExpressionParser, which evaluates while it parses. The
 * parsed rules and the final summary are each cached as binary files under local application data,
 * keyed by hashes of their inputs; a failed cache read falls back to recomputing and a failed
 * write is ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace ObbeRa;

/// <summary>
/// Holds no mutable static fields: per-run state lives in locals, in the two disk caches and in the
/// FormulaEvaluator created for each evaluation.
/// </summary>
internal static class FormulaValidator
{
    /// <summary>
    /// Hashed into the parse cache key and written as the first int of each parse cache file; a
    /// file whose first int differs is read as a miss.
    /// </summary>
    private const int FormulaCacheVersion = 15;
    /// <summary>
    /// Plays the same role for the evaluation cache: it is part of that cache's key and the first
    /// int of its files.
    /// </summary>
    private const int FormulaEvaluationCacheVersion = 1;
    /// <summary>
    /// Joins dimension/member entries inside an open-dimension key. It differs from the '\n' that
    /// QKey puts inside each dimension and member key, so splitting a key on it does not cut at
    /// that '\n'.
    /// </summary>
    private const char DimensionEntrySeparator = '\u001F';
    /// <summary>
    /// Separates the dimension key from the member key inside one entry: dimension, separator,
    /// member.
    /// </summary>
    private const char DimensionValueSeparator = '\u001E';

    /// <summary>
    /// Runs the whole pipeline and returns early with the cached evaluation summary when one exists
    /// for the same rules, filing indicators, contexts and facts. Cancellation is checked between
    /// schemas, between documents and before a cached result is returned.
    /// OperationCanceledException propagates, while any other failure while reading or parsing one
    /// linkbase becomes a warning in diagnostics and that document is left out.
    /// </summary>
    public static FormulaValidationSummary ValidateFormulaRules(TaxonomyStore store, IReadOnlyList<TaxonomyStore.ResolvedDocument> validationSchemas, FormulaInput input, List<Diagnostic> diagnostics, ValidationOptions? options = null)
    {
        // Profiling lines go to standard error only when the environment variable equals exactly
        // "1"; the stopwatch first times parsing and is restarted before evaluation.
        var profile = Environment.GetEnvironmentVariable("PENGUIN_PROFILE") == "1"; var watch = Stopwatch.StartNew();
        var refs = new List<TaxonomyStore.ResolvedDocument>();
        foreach (var schema in validationSchemas)
        {
            options?.CancellationToken.ThrowIfCancellationRequested();
            // Appends every resolvable linkbaseRef of the schema; duplicates across schemas are
            // removed on the next line.
            CollectLinkbaseRefs(store, schema, refs);
        }
        // Several schemas can reference one linkbase. Grouping on package index plus path keeps
        // the first occurrence, so each document appears once and the order of first appearance,
        // which feeds the cache key, stays stable.
        var linkbaseList = refs.GroupBy(d => d.PackageIndex + "\n" + d.Path).Select(g => g.First()).ToList();
        // Only metadata and rule linkbases start the parse queue; the other linkbases still take
        // part in the cache key through linkbaseList.
        var ruleDocuments = linkbaseList.Where(d => IsMetadataLinkbaseDocument(d.Path) || IsRuleLinkbaseDocument(d.Path)).ToList();
        var metadata = new LinkbaseMetadata();
        var parsed = new List<RuleDocument>();
        // The key covers the full deduplicated list and the filing indicators, because metadata
        // preconditions evaluated against those indicators decide which extra rule documents get
        // parsed.
        var cacheKey = FormulaCacheKey(store, linkbaseList, input.FilingIndicators);
        // On a hit, metadata and parsed are filled from disk and no XML is read; on a miss both
        // are filled by parsing and then written back.
        if (!TryReadFormulaCache(cacheKey, metadata, parsed))
        {
            var queued = new Queue<TaxonomyStore.ResolvedDocument>(ruleDocuments);
            // seen starts with every initial document so a rule document also reached through a
            // metadata precondition arc is not queued a second time.
            var seen = ruleDocuments.Select(DocumentKey).ToHashSet(StringComparer.Ordinal);
            // An index loop is used because ParseMetadataLinkbase can enqueue while the walk runs;
            // queued.Count is re-read each pass, so appended documents are handled in this same
            // loop. Nothing is ever dequeued: ElementAt walks from the head to the current index.
            for (var queueIndex = 0; queueIndex < queued.Count; queueIndex++)
            {
                options?.CancellationToken.ThrowIfCancellationRequested();
                var document = queued.ElementAt(queueIndex);
                // The total is the queue length at this moment, so it can grow as metadata files
                // add rule documents.
                ReportProgress(options, "formula-linkbase-parsing", $"Parsing validation file {document.Path}", queueIndex + 1, queued.Count, document.Path);
                // A read or parse failure of one document becomes a warning and the loop moves on;
                // what was parsed from the other documents is still cached afterwards.
                try
                {
                    var xml = store.ReadText(document);
                    // The metadata test comes first because a metadata file sitting in a val
                    // folder also passes IsRuleLinkbaseDocument.
                    if (IsMetadataLinkbaseDocument(document.Path))
                        ParseMetadataLinkbase(xml, metadata, store, document, input.FilingIndicators, resolved =>
                        {
                            // Only documents whose metadata precondition passed for the current
                            // filing indicators reach this callback; seen.Add drops duplicates
                            // coming from different metadata files.
                            if (IsRuleLinkbaseDocument(resolved.Path) && seen.Add(DocumentKey(resolved))) queued.Enqueue(resolved);
                        });
                    else if (IsRuleLinkbaseDocument(document.Path))
                    {
                        var rule = ParseRuleLinkbase(xml);
                        // Documents with no valueAssertion element are dropped, so they neither
                        // cost evaluation time nor enter the cache.
                        if (rule.AssertionOrder.Count > 0) parsed.Add(rule);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Diagnostics.Add(diagnostics, Severity.Warning, "formula.linkbase", $"Could not read validation linkbase '{document.Path}': {ex.Message}", 0, 0); }
            }
            // Written once the queue is exhausted, including documents queued by metadata
            // preconditions.
            WriteFormulaCache(cacheKey, metadata, parsed);
        }
        else
        {
            // On a cache hit the parsing phase is reported as complete in one step.
            ReportProgress(options, "formula-linkbase-parsing", "Loaded validation rules from cache", linkbaseList.Count, linkbaseList.Count);
        }
        if (profile) Console.Error.WriteLine($"profile formula-documents={parsed.Count} metadata-preconditions={metadata.PreconditionTestsByAssertion.Count} metadata-ignored={metadata.IgnoredAssertions.Count}");
        if (profile) Console.Error.WriteLine($"profile formula-parse-ms={watch.ElapsedMilliseconds}");
        // The evaluation key embeds the parse key, so any change to the rule set or to the filing
        // indicators also invalidates cached results.
        var evaluationCacheKey = FormulaEvaluationCacheKey(cacheKey, input);
        if (TryReadFormulaEvaluationCache(evaluationCacheKey, out var cachedResults))
        {
            if (profile) Console.Error.WriteLine("profile formula-eval-cache-hit=1");
            // currentRule shows the first rule with a result, else the first failing rule, else an
            // empty string.
            ReportProgress(options, "formula-evaluation", "Loaded validation results from cache", cachedResults.ProcessedRules, cachedResults.ProcessedRules, currentRule: cachedResults.Rules.FirstOrDefault()?.Rule ?? cachedResults.Unsatisfied.FirstOrDefault()?.Rule ?? "");
            options?.CancellationToken.ThrowIfCancellationRequested();
            return cachedResults;
        }
        watch.Restart();
        // A new evaluator per call, so its matcher, precondition and dimension-key caches live
        // only for this run.
        var evaluationResults = new FormulaEvaluator(input, metadata, options).Evaluate(parsed);
        if (profile) Console.Error.WriteLine($"profile formula-eval-ms={watch.ElapsedMilliseconds}");
        WriteFormulaEvaluationCache(evaluationCacheKey, evaluationResults);
        return evaluationResults;
    }

    /// <summary>
    /// Does nothing without options, so callers need not test for them. Percentage is null when
    /// total is null or not positive, otherwise the truncated integer percentage clamped to 0..100.
    /// </summary>
    private static void ReportProgress(ValidationOptions? options, string phase, string message, long completed = 0, long? total = null, string currentFile = "", string currentTable = "", string currentRule = "")
    {
        if (options is null) return;
        var progress = new PenguinProgress { Operation = "validation", Phase = phase, Message = message, CompletedWork = completed, TotalWork = total, Percentage = total is > 0 ? Percent(completed, total.Value) : null, CurrentFile = currentFile, CurrentTable = currentTable, CurrentRule = currentRule };
        options.ProgressCallback?.Invoke(progress);
    }

    /// <summary>
    /// Integer division truncates and the clamp caps overshoot: 3 of 8 gives 300 / 8 = 37, and 12
    /// of 10 gives 100 rather than 120.
    /// </summary>
    private static int Percent(long completed, long total) => total <= 0 ? 0 : (int)NetCompat.Clamp(completed * 100 / total, 0L, 100L);

    /// <summary>
    /// Identity of a resolved document for de-duplication. The '\n' keeps package 1 with path "2/x"
    /// apart from package 12 with path "/x", which would collide if the two parts were simply
    /// concatenated.
    /// </summary>
    private static string DocumentKey(TaxonomyStore.ResolvedDocument document) => document.PackageIndex + "\n" + document.Path;

    /// <summary>
    /// Streams the schema XML and appends each linkbaseRef whose href resolves: absolute URLs
    /// through ResolveUrl, anything else relative to the schema. Unresolved references (null) and
    /// empty hrefs are skipped without a diagnostic; duplicates are kept here and removed by the
    /// caller.
    /// </summary>
    private static void CollectLinkbaseRefs(TaxonomyStore store, TaxonomyStore.ResolvedDocument validationSchema, List<TaxonomyStore.ResolvedDocument> documents)
    {
        using var reader = XmlReader.Create(new StringReader(store.ReadText(validationSchema)), XmlTaxonomyParsers.ReaderSettings());
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "linkbaseRef")
            {
                // Tries the unprefixed attribute name first, then the qualified name "xlink:href".
                var href = reader.GetAttribute("href") ?? reader.GetAttribute("xlink:href");
                if (string.IsNullOrEmpty(href)) continue;
                var document = TaxonomyStore.IsAbsoluteUrl(href) ? store.ResolveUrl(href) : store.ResolveRelative(validationSchema, href);
                if (document is not null) documents.Add(document);
            }
        }
    }

    /// <summary>
    /// The key hashes the format version, every package name, the ordered linkbase list and the
    /// sorted filing indicators. Changing any of these, or bumping FormulaCacheVersion when the
    /// binary layout or the parse changes, forces a fresh parse.
    /// </summary>
    private static string FormulaCacheKey(TaxonomyStore store, List<TaxonomyStore.ResolvedDocument> documents, ISet<string> filingIndicators)
    {
        var builder = new StringBuilder();
        builder.Append(FormulaCacheVersion).Append('\n');
        foreach (var name in store.PackageNames()) builder.Append(name).Append('\n');
        // Order matters: the same documents listed in another order produce a different key and
        // therefore a fresh parse.
        foreach (var document in documents) builder.Append(document.PackageIndex).Append(':').Append(document.Path).Append('\n');
        // Indicators are sorted ordinally so the set's iteration order cannot change the key.
        foreach (var value in filingIndicators.OrderBy(value => value, StringComparer.Ordinal)) builder.Append("find:").Append(value).Append('\n');
        // Upper-casing the hex digest makes the key, which is also the cache file name,
        // independent of the helper's letter case.
        return NetCompat.Sha256Hex(Encoding.UTF8.GetBytes(builder.ToString())).ToUpperInvariant();
    }

    /// <summary>
    /// Creates the folder on every call, so a first run or a deleted cache folder still works; the
    /// file is named after the key with a .bin extension.
    /// </summary>
    private static string FormulaCachePath(string cacheKey)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Penguin", "FormulaCache");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, cacheKey + ".bin");
    }

    /// <summary>
    /// Contexts are sorted by id and their dimensions by key, so dictionary order has no effect,
    /// but facts are appended in input order, so the same facts in another order give another key.
    /// Each fact adds its concept, context, value, QName key and raw text, filed flag and nil flag,
    /// tab-separated.
    /// </summary>
    private static string FormulaEvaluationCacheKey(string formulaCacheKey, FormulaInput input)
    {
        var builder = new StringBuilder();
        builder.Append(FormulaEvaluationCacheVersion).Append('\n');
        builder.Append(formulaCacheKey).Append('\n');
        foreach (var context in input.Contexts.Values.OrderBy(context => context.Id, StringComparer.Ordinal))
        {
            builder.Append("ctx:").Append(context.Id).Append('\n');
            foreach (var dimension in context.Dimensions.OrderBy(item => item.Key, StringComparer.Ordinal)) builder.Append(dimension.Key).Append('\t').Append(dimension.Value).Append('\n');
        }
        foreach (var fact in input.Facts)
        {
            builder
                .Append("fact:")
                .Append(fact.ConceptKey).Append('\t')
                .Append(fact.ContextRef).Append('\t')
                .Append(fact.Value).Append('\t')
                .Append(fact.QNameValueKey).Append('\t')
                .Append(fact.QNameValueRaw).Append('\t')
                .Append(fact.FilingIndicatorFiled?.ToString() ?? "").Append('\t')
                .Append(fact.Nil).Append('\n');
        }
        foreach (var indicator in input.FilingIndicators.OrderBy(value => value, StringComparer.Ordinal)) builder.Append("find:").Append(indicator).Append('\n');
        return NetCompat.Sha256Hex(Encoding.UTF8.GetBytes(builder.ToString())).ToUpperInvariant();
    }

    private static string FormulaEvaluationCachePath(string cacheKey)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Penguin", "FormulaEvaluationCache");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, cacheKey + ".bin");
    }

    /// <summary>
    /// Reads fields in exactly the order WriteFormulaEvaluationCache writes them; a change to
    /// either method must be mirrored in the other. Any exception, such as a truncated file, a bad
    /// string length prefix or an I/O error, resets the summary to empty and reports a miss.
    /// </summary>
    private static bool TryReadFormulaEvaluationCache(string cacheKey, out FormulaValidationSummary summary)
    {
        summary = new FormulaValidationSummary();
        try
        {
            var path = FormulaEvaluationCachePath(cacheKey);
            // A missing file is an ordinary miss, and the out summary stays empty.
            if (!File.Exists(path)) return false;
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            // A version mismatch returns a miss before anything else is read, so the summary is
            // still empty.
            if (reader.ReadInt32() != FormulaEvaluationCacheVersion) return false;
            summary.ProcessedRules = reader.ReadInt32();
            summary.SatisfiedRules = reader.ReadInt32();
            summary.UnsatisfiedRules = reader.ReadInt32();
            // Per-rule records follow the totals: count, then name, severity as int, satisfied and
            // unsatisfied counts for each.
            var rules = reader.ReadInt32();
            for (var index = 0; index < rules; index++)
            {
                summary.Rules.Add(new FormulaRuleEvaluation
                {
                    Rule = reader.ReadString(),
                    Severity = (Severity)reader.ReadInt32(),
                    Satisfied = reader.ReadInt32(),
                    Unsatisfied = reader.ReadInt32()
                });
            }
            // Failure records: rule, severity, table, message, then a count-prefixed list of cell
            // strings.
            var unsatisfied = reader.ReadInt32();
            for (var index = 0; index < unsatisfied; index++)
            {
                var failure = new ValidationFailure
                {
                    Rule = reader.ReadString(),
                    Severity = (Severity)reader.ReadInt32(),
                    Table = reader.ReadString(),
                    Message = reader.ReadString()
                };
                var cells = reader.ReadInt32();
                for (var cell = 0; cell < cells; cell++) failure.Cells.Add(reader.ReadString());
                summary.Unsatisfied.Add(failure);
            }
            return true;
        }
        catch
        {
            // Replaces the partly filled summary, so a caller never receives half-read records
            // alongside a false return.
            summary = new FormulaValidationSummary();
            return false;
        }
    }

    /// <summary>
    /// Mirrors TryReadFormulaEvaluationCache field for field. The data is written to a .tmp sibling
    /// and only then moved to the final path, so a half-written file exists only under the .tmp
    /// name; between Delete and Move the target is briefly absent, which a reader treats as a miss.
    /// </summary>
    private static void WriteFormulaEvaluationCache(string cacheKey, FormulaValidationSummary summary)
    {
        try
        {
            var path = FormulaEvaluationCachePath(cacheKey);
            var tempPath = path + ".tmp";
            // BinaryWriter writes each string with a length prefix in the chosen UTF-8 encoding,
            // which is what ReadString on the reading side expects.
            using (var stream = File.Create(tempPath))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(FormulaEvaluationCacheVersion);
                writer.Write(summary.ProcessedRules);
                writer.Write(summary.SatisfiedRules);
                writer.Write(summary.UnsatisfiedRules);
                writer.Write(summary.Rules.Count);
                foreach (var rule in summary.Rules)
                {
                    writer.Write(rule.Rule);
                    writer.Write((int)rule.Severity);
                    writer.Write(rule.Satisfied);
                    writer.Write(rule.Unsatisfied);
                }
                writer.Write(summary.Unsatisfied.Count);
                foreach (var failure in summary.Unsatisfied)
                {
                    writer.Write(failure.Rule);
                    writer.Write((int)failure.Severity);
                    writer.Write(failure.Table);
                    writer.Write(failure.Message);
                    writer.Write(failure.Cells.Count);
                    foreach (var cell in failure.Cells) writer.Write(cell);
                }
            }
            // File.Move without an overwrite flag throws when the target exists, so an older file
            // is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tempPath, path);
        }
        catch
        {
            // Evaluation cache failures must never affect validation results.
        }
    }

    /// <summary>
    /// Fills the caller-owned metadata and documents in place. Field order must match
    /// WriteFormulaCache: version, ignored set, table map, precondition test lists, severity map,
    /// then rule documents. On any exception every collection is cleared so the caller's fresh
    /// parse starts from empty collections rather than half-loaded ones.
    /// </summary>
    private static bool TryReadFormulaCache(string cacheKey, LinkbaseMetadata metadata, List<RuleDocument> documents)
    {
        try
        {
            var path = FormulaCachePath(cacheKey);
            if (!File.Exists(path)) return false;
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            // A version mismatch returns before anything has been added, so the collections are
            // still empty.
            if (reader.ReadInt32() != FormulaCacheVersion) return false;
            ReadStringSet(reader, metadata.IgnoredAssertions);
            ReadStringDictionary(reader, metadata.TableByAssertion);
            ReadStringListDictionary(reader, metadata.PreconditionTestsByAssertion);
            var severityCount = reader.ReadInt32();
            // Severity is stored as its int value; a repeated key keeps the last value read.
            for (var i = 0; i < severityCount; i++) metadata.SeverityByAssertion[reader.ReadString()] = (Severity)reader.ReadInt32();
            var documentCount = reader.ReadInt32();
            for (var i = 0; i < documentCount; i++) documents.Add(ReadRuleDocument(reader));
            return true;
        }
        catch
        {
            metadata.IgnoredAssertions.Clear();
            metadata.TableByAssertion.Clear();
            metadata.PreconditionTestsByAssertion.Clear();
            metadata.SeverityByAssertion.Clear();
            documents.Clear();
            return false;
        }
    }

    /// <summary>
    /// The writing counterpart of TryReadFormulaCache, using the same .tmp then move sequence as
    /// the evaluation cache writer.
    /// </summary>
    private static void WriteFormulaCache(string cacheKey, LinkbaseMetadata metadata, List<RuleDocument> documents)
    {
        try
        {
            var path = FormulaCachePath(cacheKey);
            using (var stream = File.Create(path + ".tmp"))
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(FormulaCacheVersion);
                WriteStringSet(writer, metadata.IgnoredAssertions);
                WriteStringDictionary(writer, metadata.TableByAssertion);
                WriteStringListDictionary(writer, metadata.PreconditionTestsByAssertion);
                writer.Write(metadata.SeverityByAssertion.Count);
                foreach (var entry in metadata.SeverityByAssertion)
                {
                    writer.Write(entry.Key);
                    writer.Write((int)entry.Value);
                }
                writer.Write(documents.Count);
                foreach (var document in documents) WriteRuleDocument(writer, document);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }
        catch
        {
            // A cache failure must never affect validation results.
        }
    }

    /// <summary>
    /// Count first, then each value in the set's enumeration order; the reader does not depend on
    /// that order.
    /// </summary>
    private static void WriteStringSet(BinaryWriter writer, HashSet<string> values)
    {
        writer.Write(values.Count);
        foreach (var value in values) writer.Write(value);
    }

    private static void ReadStringSet(BinaryReader reader, HashSet<string> values)
    {
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++) values.Add(reader.ReadString());
    }

    /// <summary>
    /// Count, then key/value pairs; ReadStringDictionary assigns through the indexer, so a repeated
    /// key keeps the last value.
    /// </summary>
    private static void WriteStringDictionary(BinaryWriter writer, Dictionary<string, string> values)
    {
        writer.Write(values.Count);
        foreach (var entry in values) { writer.Write(entry.Key); writer.Write(entry.Value); }
    }

    private static void ReadStringDictionary(BinaryReader reader, Dictionary<string, string> values)
    {
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++) values[reader.ReadString()] = reader.ReadString();
    }

    /// <summary>
    /// For each key, its list length and then its items, so list order survives the round trip.
    /// </summary>
    private static void WriteStringListDictionary(BinaryWriter writer, Dictionary<string, List<string>> values)
    {
        writer.Write(values.Count);
        foreach (var entry in values)
        {
            writer.Write(entry.Key);
            writer.Write(entry.Value.Count);
            foreach (var value in entry.Value) writer.Write(value);
        }
    }

    /// <summary>
    /// Rebuilds each list in written order and stores it through the indexer, replacing any list
    /// already held for that key.
    /// </summary>
    private static void ReadStringListDictionary(BinaryReader reader, Dictionary<string, List<string>> values)
    {
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var key = reader.ReadString();
            var itemCount = reader.ReadInt32();
            var list = new List<string>();
            for (var j = 0; j < itemCount; j++) list.Add(reader.ReadString());
            values[key] = list;
        }
    }

    /// <summary>
    /// Sections in order: fact variables, parameters, preconditions, filters, filter groups,
    /// assertions, assertion order. Each record carries its own label, which ReadRuleDocument uses
    /// as the dictionary key, so both methods must agree on section order and on every field's
    /// type.
    /// </summary>
    private static void WriteRuleDocument(BinaryWriter writer, RuleDocument document)
    {
        writer.Write(document.FactVariables.Count);
        foreach (var variable in document.FactVariables.Values)
        {
            writer.Write(variable.Label);
            // The fallback is kept as raw text and is turned into a value by FallbackValue at
            // evaluation time.
            writer.Write(variable.FallbackValue);
            writer.Write(variable.BindAsSequence);
            WriteFilterRefs(writer, variable.Filters);
        }
        writer.Write(document.Parameters.Count);
        foreach (var parameter in document.Parameters.Values)
        {
            writer.Write(parameter.Label);
            writer.Write(parameter.Name);
            writer.Write(parameter.Select);
        }
        writer.Write(document.Preconditions.Count);
        foreach (var precondition in document.Preconditions.Values)
        {
            writer.Write(precondition.Label);
            writer.Write(precondition.Test);
        }
        writer.Write(document.Filters.Count);
        foreach (var filter in document.Filters.Values)
        {
            writer.Write(filter.Label);
            writer.Write(filter.ConceptKey);
            writer.Write(filter.DimensionKey);
            writer.Write(filter.GeneralTest);
            writer.Write(filter.MemberKeys.Count);
            foreach (var member in filter.MemberKeys) writer.Write(member);
        }
        writer.Write(document.FilterGroups.Count);
        foreach (var group in document.FilterGroups.Values)
        {
            writer.Write(group.Label);
            writer.Write(group.IsOr);
            WriteFilterRefs(writer, group.Children);
        }
        writer.Write(document.Assertions.Count);
        foreach (var assertion in document.Assertions.Values)
        {
            writer.Write(assertion.Label);
            writer.Write(assertion.Id);
            writer.Write(assertion.Test);
            writer.Write(assertion.VerboseLabel);
            writer.Write(assertion.Message);
            // A presence flag precedes the optional severity so the reader knows whether an int
            // follows.
            writer.Write(assertion.Severity.HasValue);
            if (assertion.Severity.HasValue) writer.Write((int)assertion.Severity.Value);
            writer.Write(assertion.Variables.Count);
            // Each assertion variable is written as its $-name followed by the label of the fact
            // variable or parameter it points to.
            foreach (var variable in assertion.Variables) { writer.Write(variable.Name); writer.Write(variable.VariableLabel); }
            WriteFilterRefs(writer, assertion.Filters);
            writer.Write(assertion.Preconditions.Count);
            foreach (var precondition in assertion.Preconditions) writer.Write(precondition);
        }
        // The assertion order is written last; Evaluate walks it, so an assertion missing from
        // this list is never evaluated.
        writer.Write(document.AssertionOrder.Count);
        foreach (var label in document.AssertionOrder) writer.Write(label);
    }

    /// <summary>
    /// Reads exactly what WriteRuleDocument writes, in the same order and with the same types;
    /// dictionaries are keyed by the label read for each record.
    /// </summary>
    private static RuleDocument ReadRuleDocument(BinaryReader reader)
    {
        var document = new RuleDocument();
        var variableCount = reader.ReadInt32();
        for (var i = 0; i < variableCount; i++)
        {
            var variable = new FactVariable { Label = reader.ReadString(), FallbackValue = reader.ReadString(), BindAsSequence = reader.ReadBoolean() };
            ReadFilterRefs(reader, variable.Filters);
            document.FactVariables[variable.Label] = variable;
        }
        var parameterCount = reader.ReadInt32();
        for (var i = 0; i < parameterCount; i++)
        {
            var parameter = new Parameter { Label = reader.ReadString(), Name = reader.ReadString(), Select = reader.ReadString() };
            document.Parameters[parameter.Label] = parameter;
        }
        var preconditionCount = reader.ReadInt32();
        for (var i = 0; i < preconditionCount; i++)
        {
            var precondition = new Precondition { Label = reader.ReadString(), Test = reader.ReadString() };
            document.Preconditions[precondition.Label] = precondition;
        }
        var filterCount = reader.ReadInt32();
        for (var i = 0; i < filterCount; i++)
        {
            var filter = new QNameFilter { Label = reader.ReadString(), ConceptKey = reader.ReadString(), DimensionKey = reader.ReadString(), GeneralTest = reader.ReadString() };
            var memberCount = reader.ReadInt32();
            for (var j = 0; j < memberCount; j++) filter.MemberKeys.Add(reader.ReadString());
            document.Filters[filter.Label] = filter;
        }
        var groupCount = reader.ReadInt32();
        for (var i = 0; i < groupCount; i++)
        {
            var group = new FilterGroup { Label = reader.ReadString(), IsOr = reader.ReadBoolean() };
            ReadFilterRefs(reader, group.Children);
            document.FilterGroups[group.Label] = group;
        }
        var assertionCount = reader.ReadInt32();
        for (var i = 0; i < assertionCount; i++)
        {
            var assertion = new AssertionRule { Label = reader.ReadString(), Id = reader.ReadString(), Test = reader.ReadString(), VerboseLabel = reader.ReadString(), Message = reader.ReadString() };
            // A true flag means a severity int follows; otherwise Severity stays null and the
            // metadata severity or the default applies later.
            if (reader.ReadBoolean()) assertion.Severity = (Severity)reader.ReadInt32();
            var assertionVariableCount = reader.ReadInt32();
            for (var j = 0; j < assertionVariableCount; j++) assertion.Variables.Add(new RuleVariable { Name = reader.ReadString(), VariableLabel = reader.ReadString() });
            ReadFilterRefs(reader, assertion.Filters);
            var assertionPreconditionCount = reader.ReadInt32();
            for (var j = 0; j < assertionPreconditionCount; j++) assertion.Preconditions.Add(reader.ReadString());
            document.Assertions[assertion.Label] = assertion;
        }
        var orderCount = reader.ReadInt32();
        for (var i = 0; i < orderCount; i++) document.AssertionOrder.Add(reader.ReadString());
        return document;
    }

    /// <summary>
    /// Per reference: label, complement flag, cover flag; ReadFilterRefs reads the same three
    /// fields back.
    /// </summary>
    private static void WriteFilterRefs(BinaryWriter writer, List<FilterRef> refs)
    {
        writer.Write(refs.Count);
        foreach (var filterRef in refs)
        {
            writer.Write(filterRef.Label);
            writer.Write(filterRef.Complement);
            writer.Write(filterRef.Cover);
        }
    }

    private static void ReadFilterRefs(BinaryReader reader, List<FilterRef> refs)
    {
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            refs.Add(new FilterRef { Label = reader.ReadString(), Complement = reader.ReadBoolean(), Cover = reader.ReadBoolean() });
        }
    }

    /// <summary>
    /// A case-insensitive path test: an .xml file inside a val folder (either slash style) or with
    /// "assertions_" in its path, excluding files ending in -err-en.xml and -lab-en.xml. For
    /// example "mod/val/vr-a.xml" qualifies and "mod/val/vr-a-lab-en.xml" does not.
    /// </summary>
    private static bool IsRuleLinkbaseDocument(string path)
    {
        var lower = path.ToLowerInvariant();
        if (!lower.EndsWith(".xml")) return false;
        if (lower.EndsWith("-err-en.xml") || lower.EndsWith("-lab-en.xml")) return false;
        return lower.Contains("/val/") || lower.Contains("\\val\\") || lower.Contains("assertions_");
    }

    /// <summary>
    /// Metadata linkbases are recognised only by these four case-insensitive file name endings.
    /// </summary>
    private static bool IsMetadataLinkbaseDocument(string path)
    {
        var lower = path.ToLowerInvariant();
        return lower.EndsWith("-val-tabs.xml") || lower.EndsWith("-val-severity.xml") || lower.EndsWith("-ignore-val.xml") || lower.EndsWith("-find-prec.xml");
    }

    /// <summary>
    /// One pass collects locators, precondition resources and arcs. Table and severity arcs are
    /// applied at once, which needs both locators to have been read already; precondition arcs are
    /// held back until the end because the precondition resource they point to can appear after the
    /// arc. The assertion id is the fragment after '#' in the from-locator's href.
    /// </summary>
    private static void ParseMetadataLinkbase(string xml, LinkbaseMetadata metadata, TaxonomyStore store, TaxonomyStore.ResolvedDocument baseDocument, ISet<string> filingIndicators, Action<TaxonomyStore.ResolvedDocument> enqueueRuleDocument)
    {
        var locators = new Dictionary<string, string>();
        var preconditionTests = new Dictionary<string, string>();
        var preconditionArcs = new List<(string AssertionId, string Href, string To)>();
        using var reader = XmlReader.Create(new StringReader(xml), XmlTaxonomyParsers.ReaderSettings());
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element) continue;
            if (reader.LocalName == "loc")
            {
                var label = Xlink(reader, "label");
                var href = Xlink(reader, "href");
                if (label.Length > 0 && href.Length > 0) locators[label] = href;
            }
            else if (reader.LocalName == "precondition")
            {
                var label = Xlink(reader, "label");
                var test = reader.GetAttribute("test") ?? "";
                if (label.Length > 0 && test.Length > 0) preconditionTests[label] = test;
            }
            else if (reader.LocalName == "arc")
            {
                var arcrole = Xlink(reader, "arcrole");
                var from = Xlink(reader, "from");
                var to = Xlink(reader, "to");
                // An arc whose from label has no locator yet is dropped, as is one whose locator
                // href carries no fragment.
                if (!locators.TryGetValue(from, out var fromHref)) continue;
                var assertionId = AssertionIdFromHref(fromHref);
                if (assertionId.Length == 0) continue;
                // For precondition arcs the to label names a precondition resource in this file
                // rather than a locator, so it is resolved only after the whole file is read.
                if (arcrole == "http://xbrl.org/arcrole/2008/variable-set-precondition")
                {
                    preconditionArcs.Add((assertionId, fromHref, to));
                }
                else
                {
                    if (!locators.TryGetValue(to, out var toHref)) continue;
                    // The target locator's href gives the table name (TableNameFromHref) or the
                    // severity (SeverityFromHref); a later arc for the same assertion overwrites
                    // the value.
                    if (arcrole == "http://www.eurofiling.info/xbrl/arcrole/applies-to-table") metadata.TableByAssertion[assertionId] = TableNameFromHref(toHref);
                    else if (arcrole == "http://xbrl.org/arcrole/2016/assertion-unsatisfied-severity") metadata.SeverityByAssertion[assertionId] = SeverityFromHref(toHref);
                }
            }
        }
        foreach (var (assertionId, href, to) in preconditionArcs)
        {
            if (!preconditionTests.TryGetValue(to, out var test)) continue;
            // A literal false test marks the assertion ignored outright: it is not kept as a test
            // and its document is not queued.
            if (test.Trim() is "false()" or "false")
            {
                metadata.IgnoredAssertions.Add(assertionId);
                continue;
            }
            // Every other test is stored for MetadataPreconditionsSatisfied, which checks it again
            // at evaluation time.
            if (!metadata.PreconditionTestsByAssertion.TryGetValue(assertionId, out var tests)) metadata.PreconditionTestsByAssertion[assertionId] = tests = new List<string>();
            tests.Add(test);
            // Only documents whose precondition passes for the current filing indicators are
            // queued from here, so rule files for templates that were not filed are not parsed
            // through this route.
            if (!MetadataPreconditionTestSatisfied(test, filingIndicators)) continue;
            // The rule document path is the part of the locator href before '#': "vr-a.xml#a1"
            // yields "vr-a.xml", resolved against the metadata file unless it is an absolute URL.
            var path = href.Split(new[] { '#' }, 2)[0];
            if (path.Length == 0) continue;
            var document = TaxonomyStore.IsAbsoluteUrl(path) ? store.ResolveUrl(path) : store.ResolveRelative(baseDocument, path);
            if (document is not null) enqueueRuleDocument(document);
        }
    }

    /// <summary>
    /// Each filed indicator X is bound to true under both "v_X" and "find:tX"; an indicator that
    /// was not filed has no variable, so "$v_X" evaluates to an invalid value. Only an Ok boolean
    /// true counts. With only A filed, "$v_A" passes, "$v_B" fails, and "$v_A or $v_B" passes
    /// because an invalid operand of "or" counts as false.
    /// </summary>
    private static bool MetadataPreconditionTestSatisfied(string test, ISet<string> filingIndicators)
    {
        var variables = new Dictionary<string, EvalValue>(StringComparer.Ordinal);
        foreach (var indicator in filingIndicators)
        {
            variables["v_" + indicator] = EvalValue.Bool(true);
            variables["find:t" + indicator] = EvalValue.Bool(true);
        }
        var value = new ExpressionParser(test, variables).Parse();
        return value.Ok && value.Boolean && value.BoolValue;
    }

    /// <summary>
    /// Streams one rule linkbase into a RuleDocument. Elements and arcs can refer to each other in
    /// any order, so assertions, groups and fact variables are created on first mention and filled
    /// in by later elements. elementStack lets a qname know its parent, currentFilter names the
    /// filter whose qnames are being read, and namespaces accumulates every xmlns declaration seen
    /// so far with no scoping, so a later redeclaration of a prefix wins for the rest of the file.
    /// </summary>
    private static RuleDocument ParseRuleLinkbase(string xml)
    {
        var doc = new RuleDocument();
        var resourceTexts = new Dictionary<string, (string Role, string Text)>();
        var resourceArcs = new Dictionary<string, List<(string AssertionLabel, bool IsMessage)>>();
        var elementStack = new List<string>();
        string? currentFilter = null;
        string? currentResource = null;
        var currentResourceRole = "";
        string? textTarget = null;
        var qnameParent = "";
        var text = "";
        var namespaces = new Dictionary<string, string>();

        // Acts only once both the resource text and at least one arc to it are known, whichever
        // arrives second. A message arc sets Message; a label arc sets VerboseLabel only when the
        // label's role contains "verboseLabel". The text is removed afterwards, so an arc that
        // arrives later finds no text and changes nothing.
        void ApplyResourceText(string resourceLabel)
        {
            if (!resourceTexts.TryGetValue(resourceLabel, out var resource) || !resourceArcs.TryGetValue(resourceLabel, out var arcs)) return;
            foreach (var (assertionLabel, isMessage) in arcs)
            {
                var assertion = EnsureAssertion(doc, assertionLabel);
                if (isMessage) assertion.Message = resource.Text;
                else if (resource.Role.Contains("verboseLabel", StringComparison.Ordinal)) assertion.VerboseLabel = resource.Text;
            }
            resourceTexts.Remove(resourceLabel);
        }

        using var reader = XmlReader.Create(new StringReader(xml), XmlTaxonomyParsers.ReaderSettings());
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element)
            {
                // Namespaces are captured before any child qname is read, so a declaration on the
                // filter element itself is already in effect for its qnames.
                CaptureNamespaces(reader, namespaces);
                elementStack.Add(reader.LocalName);
                var label = Xlink(reader, "label");
                if (reader.LocalName == "factVariable" && label.Length > 0)
                {
                    if (!doc.FactVariables.TryGetValue(label, out var variable)) doc.FactVariables[label] = variable = new FactVariable { Label = label };
                    // A missing fallbackValue becomes "0", so a variable that matches no fact
                    // evaluates as zero; only an explicit "()" gives an empty sequence.
                    variable.FallbackValue = reader.GetAttribute("fallbackValue") ?? "0";
                    // Only "true" or "1" switch on sequence binding; any other value or no
                    // attribute binds one fact at a time.
                    variable.BindAsSequence = (reader.GetAttribute("bindAsSequence") ?? "") is "true" or "1";
                }
                else if (reader.LocalName == "parameter" && label.Length > 0)
                {
                    doc.Parameters[label] = new Parameter { Label = label, Name = reader.GetAttribute("name") ?? "", Select = reader.GetAttribute("select") ?? "" };
                }
                else if (reader.LocalName == "precondition" && label.Length > 0)
                {
                    doc.Preconditions[label] = new Precondition { Label = label, Test = reader.GetAttribute("test") ?? "" };
                }
                else if (reader.LocalName == "valueAssertion" && label.Length > 0)
                {
                    var assertion = EnsureAssertion(doc, label);
                    // Document order of valueAssertion elements decides evaluation order;
                    // assertions created only by arcs are not in this list and are therefore never
                    // evaluated.
                    if (!doc.AssertionOrder.Contains(label)) doc.AssertionOrder.Add(label);
                    assertion.Id = reader.GetAttribute("id") ?? "";
                    assertion.Test = reader.GetAttribute("test") ?? "";
                    // Snapshot of the namespace map at this point in the file; declarations read
                    // later do not reach this assertion.
                    assertion.Namespaces = new Dictionary<string, string>(namespaces);
                }
                else if (reader.LocalName == "variableArc" && Xlink(reader, "arcrole") == "http://xbrl.org/arcrole/2008/variable-set")
                {
                    var from = Xlink(reader, "from");
                    var to = Xlink(reader, "to");
                    var name = reader.GetAttribute("name") ?? "";
                    // The arc's name attribute becomes the $name used in the assertion test;
                    // VariableLabel points at a fact variable or parameter.
                    if (from.Length > 0 && to.Length > 0 && name.Length > 0) EnsureAssertion(doc, from).Variables.Add(new RuleVariable { Name = name, VariableLabel = to });
                }
                else if (reader.LocalName == "variableFilterArc")
                {
                    var from = Xlink(reader, "from");
                    var to = Xlink(reader, "to");
                    var arcrole = Xlink(reader, "arcrole");
                    // A boolean-filter arc adds a child to an and/or group; the group is created
                    // here if its element has not been read yet.
                    if (arcrole == "http://xbrl.org/arcrole/2008/boolean-filter")
                    {
                        // cover defaults to true for filter arcs from a group or a variable.
                        EnsureGroup(doc, from).Children.Add(new FilterRef { Label = to, Complement = IsComplement(reader), Cover = IsCover(reader, true) });
                    }
                    else if (from.Length > 0 && to.Length > 0)
                    {
                        // A filter arc may point from a variable that has not appeared yet, so a
                        // placeholder with default fallback "0" is created. The element fills in
                        // its attributes when it shows up later.
                        if (!doc.FactVariables.TryGetValue(from, out var variable)) doc.FactVariables[from] = variable = new FactVariable { Label = from };
                        // The filter may itself be defined later in the file; filters are looked
                        // up by label only when predicates are built.
                        variable.Filters.Add(new FilterRef { Label = to, Complement = IsComplement(reader), Cover = IsCover(reader, true) });
                    }
                }
                else if (reader.LocalName == "variableSetFilterArc")
                {
                    var from = Xlink(reader, "from");
                    var to = Xlink(reader, "to");
                    // Filters attached to the assertion as a whole default to cover false when the
                    // attribute is missing, so by default they do not fix a dimension in
                    // AddFixedDimensions.
                    if (from.Length > 0 && to.Length > 0) EnsureAssertion(doc, from).Filters.Add(new FilterRef { Label = to, Complement = IsComplement(reader), Cover = IsCover(reader, false) });
                }
                else if (reader.LocalName == "preconditionArc")
                {
                    var from = Xlink(reader, "from");
                    var to = Xlink(reader, "to");
                    // The precondition label is looked up in doc.Preconditions during evaluation;
                    // a label with no matching precondition fails every variable set.
                    if (from.Length > 0 && to.Length > 0) EnsureAssertion(doc, from).Preconditions.Add(to);
                }
                else if (reader.LocalName is "andFilter" or "orFilter" && label.Length > 0)
                {
                    // The group may already exist from earlier arcs, so only its kind is set and
                    // its children are kept.
                    EnsureGroup(doc, label).IsOr = reader.LocalName == "orFilter";
                }
                else if (reader.LocalName == "conceptName" && label.Length > 0)
                {
                    // The following qname children belong to this filter until its end element
                    // clears currentFilter.
                    doc.Filters[label] = new QNameFilter { Label = label };
                    currentFilter = label;
                }
                else if (reader.LocalName == "general" && label.Length > 0)
                {
                    // A general filter keeps its raw test; GeneralTestMatcher later picks a few
                    // recognised shapes out of it.
                    doc.Filters[label] = new QNameFilter { Label = label, GeneralTest = reader.GetAttribute("test") ?? "" };
                }
                else if (reader.LocalName is "explicitDimension" or "typedDimension" && label.Length > 0)
                {
                    doc.Filters[label] = new QNameFilter { Label = label };
                    currentFilter = label;
                }
                else if (reader.LocalName == "qname" && currentFilter is not null)
                {
                    // The parent element decides what the qname sets: concept gives the concept
                    // key, dimension the dimension key and member one member key.
                    textTarget = "qname";
                    qnameParent = elementStack.Count > 1 ? elementStack[elementStack.Count - 2] : "";
                    text = "";
                }
                else if (reader.LocalName is "label" or "message")
                {
                    // Label and message resources without a label attribute are not collected,
                    // since no arc could point at them.
                    if (label.Length > 0)
                    {
                        currentResource = label;
                        currentResourceRole = Xlink(reader, "role");
                        textTarget = reader.LocalName;
                        text = "";
                    }
                }
                else if (reader.LocalName == "arc")
                {
                    var arcrole = Xlink(reader, "arcrole");
                    var from = Xlink(reader, "from");
                    var to = Xlink(reader, "to");
                    // Arcs missing either end are skipped, and continue moves straight to the next
                    // XML node.
                    if (from.Length == 0 || to.Length == 0) continue;
                    if (arcrole == "http://xbrl.org/arcrole/2008/element-label")
                    {
                        if (!resourceArcs.TryGetValue(to, out var arcs)) resourceArcs[to] = arcs = new List<(string AssertionLabel, bool IsMessage)>();
                        arcs.Add((from, false));
                        // If the resource text was read earlier it is applied now; otherwise the
                        // end of the resource element applies it.
                        ApplyResourceText(to);
                    }
                    else if (arcrole == "http://xbrl.org/arcrole/2010/assertion-unsatisfied-message")
                    {
                        if (!resourceArcs.TryGetValue(to, out var arcs)) resourceArcs[to] = arcs = new List<(string AssertionLabel, bool IsMessage)>();
                        arcs.Add((from, true));
                        ApplyResourceText(to);
                    }
                    else if (arcrole == "http://xbrl.org/arcrole/2016/assertion-unsatisfied-severity")
                    {
                        // The severity is read from the to label itself: any label containing
                        // "warning" or "info" in any case maps to that level, anything else to
                        // Inconsistency.
                        EnsureAssertion(doc, from).Severity = SeverityFromHref(to);
                    }
                    else if (arcrole == "http://xbrl.org/arcrole/2008/variable-set-precondition")
                    {
                        EnsureAssertion(doc, from).Preconditions.Add(to);
                    }
                }
            }
            else if (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA && textTarget is not null)
            {
                // Text and CDATA pieces are concatenated because a resource or qname can arrive
                // split over several nodes.
                text += reader.Value;
            }
            else if (reader.NodeType == XmlNodeType.EndElement)
            {
                if (textTarget == "qname" && reader.LocalName == "qname" && currentFilter is not null)
                {
                    // The qname text is trimmed and resolved through the namespaces gathered so
                    // far.
                    var key = ResolveQNameKey(text.Trim(), namespaces);
                    var filter = doc.Filters[currentFilter];
                    // Member keys are de-duplicated and empty keys ignored; a qname under any
                    // other parent leaves the filter unchanged.
                    if (qnameParent == "concept") filter.ConceptKey = key;
                    else if (qnameParent == "dimension") filter.DimensionKey = key;
                    else if (qnameParent == "member" && key.Length > 0 && !filter.MemberKeys.Contains(key, StringComparer.Ordinal)) filter.MemberKeys.Add(key);
                    textTarget = null;
                    text = "";
                }
                else if ((textTarget == "label" && reader.LocalName == "label") || (textTarget == "message" && reader.LocalName == "message"))
                {
                    if (currentResource is not null)
                    {
                        // The trimmed text is stored, then applied at once if an arc to this
                        // resource was already read.
                        resourceTexts[currentResource] = (currentResourceRole, text.Trim());
                        ApplyResourceText(currentResource);
                    }
                    currentResource = null;
                    currentResourceRole = "";
                    textTarget = null;
                    text = "";
                }
                // Closing a filter element ends its qname scope, so a qname that follows elsewhere
                // is not assigned to it.
                if (reader.LocalName is "conceptName" or "explicitDimension" or "typedDimension") currentFilter = null;
                if (elementStack.Count > 0) elementStack.RemoveAt(elementStack.Count - 1);
            }
        }
        return doc;
    }

    /// <summary>
    /// Get-or-create by label, used because an assertion can be named by an arc before its own
    /// element is read.
    /// </summary>
    private static AssertionRule EnsureAssertion(RuleDocument doc, string label)
    {
        if (!doc.Assertions.TryGetValue(label, out var assertion)) doc.Assertions[label] = assertion = new AssertionRule { Label = label };
        return assertion;
    }

    /// <summary>
    /// Get-or-create by label, since arcs into a group can come before the andFilter or orFilter
    /// element.
    /// </summary>
    private static FilterGroup EnsureGroup(RuleDocument doc, string label)
    {
        if (!doc.FilterGroups.TryGetValue(label, out var group)) doc.FilterGroups[label] = group = new FilterGroup { Label = label };
        return group;
    }

    /// <summary>
    /// "xmlns" sets the default namespace under the empty key and "xmlns:p" sets prefix p.
    /// MoveToElement returns the reader to the element so the caller's LocalName and GetAttribute
    /// calls refer to it again.
    /// </summary>
    private static void CaptureNamespaces(XmlReader reader, Dictionary<string, string> namespaces)
    {
        if (!reader.HasAttributes) return;
        for (var i = 0; i < reader.AttributeCount; i++)
        {
            reader.MoveToAttribute(i);
            if (reader.Name == "xmlns") namespaces[""] = reader.Value;
            else if (reader.Prefix == "xmlns") namespaces[reader.LocalName] = reader.Value;
        }
        reader.MoveToElement();
    }

    /// <summary>
    /// Splits at the first colon; no colon means the default namespace, and an unknown prefix
    /// resolves to an empty namespace. With p bound to U, "p:Item" gives U + "\n" + "Item".
    /// </summary>
    private static string ResolveQNameKey(string value, Dictionary<string, string> namespaces)
    {
        if (value.Length == 0) return "";
        var parts = value.Split(new[] { ':' }, 2);
        var prefix = parts.Length == 2 ? parts[0] : "";
        var local = parts.Length == 2 ? parts[1] : parts[0];
        namespaces.TryGetValue(prefix, out var ns);
        return QKey(ns ?? "", local);
    }

    /// <summary>
    /// Looks for the unprefixed attribute, then the qualified "xlink:" name, and returns an empty
    /// string when both are missing.
    /// </summary>
    private static string Xlink(XmlReader reader, string local) => reader.GetAttribute(local) ?? reader.GetAttribute("xlink:" + local) ?? "";

    /// <summary>
    /// Only the exact values "true" and "1" make a reference complemented.
    /// </summary>
    private static bool IsComplement(XmlReader reader) => (reader.GetAttribute("complement") ?? "") is "true" or "1";

    /// <summary>
    /// Any value other than "false" or "0" means cover; a missing attribute takes the caller's
    /// default.
    /// </summary>
    private static bool IsCover(XmlReader reader, bool defaultValue = true) => (reader.GetAttribute("cover") ?? (defaultValue ? "true" : "false")) is not ("false" or "0");

    /// <summary>
    /// Namespace and local name joined by '\n'; concept, dimension and member keys all use this
    /// form.
    /// </summary>
    private static string QKey(string ns, string local) => ns + "\n" + local;

    /// <summary>
    /// First number if there is one, else the first text parsed as an invariant float, else 0. An
    /// empty sequence or unparsable text therefore reads as 0 in arithmetic: ('abc') + 1 gives 1.
    /// </summary>
    private static double FirstNumber(EvalValue value)
    {
        if (value.Numbers.Count > 0) return value.Numbers[0];
        return value.Texts.Count > 0 && double.TryParse(value.Texts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0d;
    }

    /// <summary>
    /// First text if there is one, else the first number formatted by FormatDouble, else an empty
    /// string.
    /// </summary>
    private static string FirstText(EvalValue value) => value.Texts.Count > 0 ? value.Texts[0] : value.Numbers.Count > 0 ? FormatDouble(value.Numbers[0]) : "";

    /// <summary>
    /// Handles both the key form and the prefixed form: "ns\nItem" and "p:Item" both give "Item",
    /// and "Item" is returned unchanged.
    /// </summary>
    private static string LocalNameFromQName(string value)
    {
        var newline = value.LastIndexOf('\n');
        if (newline >= 0) return value[(newline + 1)..];
        var colon = value.LastIndexOf(':');
        return colon < 0 ? value : value[(colon + 1)..];
    }

    /// <summary>
    /// Rule patterns are XML Schema patterns. Their escapes for a name's first character (\i) and
    /// any name character (\c), which .NET lacks, become the characters they stand for, as a class
    /// of their own or inside brackets; their complements \I and \C only outside brackets.
    /// </summary>
    private static string XsdPattern(string pattern)
    {
        // depth counts open brackets so an escape inside a character class expands to bare
        // characters rather than a nested class. The regex matches escape pairs first, so an
        // escaped bracket is never counted.
        var depth = 0;
        return Regex.Replace(pattern, @"\\.|\[|\]", match =>
        {
            if (match.Value == "[") depth++;
            else if (match.Value == "]" && depth > 0) depth--;
            var chars = match.Value is @"\i" or @"\I" ? @"\p{L}_:" : match.Value is @"\c" or @"\C" ? @"\p{L}\p{Nd}\p{Mn}\p{Mc}._:\u00B7\-" : null;
            if (chars is null) return match.Value;
            // Outside brackets "\i\c*" becomes "[\p{L}_:][...]*" and "\I" becomes "[^\p{L}_:]";
            // inside brackets "[\i-]" becomes "[\p{L}_:-]", while "\I" and "\C" are left as
            // written.
            if (char.IsUpper(match.Value[1])) return depth > 0 ? match.Value : "[^" + chars + "]";
            return depth > 0 ? chars : "[" + chars + "]";
        });
    }

    /// <summary>
    /// Trims, upper-cases and strips an optional "LEI/" prefix, then requires exactly 20 letters or
    /// digits and an ISO 7064 MOD 97-10 remainder of 1.
    /// </summary>
    private static bool ValidateLei(string value)
    {
        value = value.Trim().ToUpperInvariant();
        if (value.StartsWith("LEI/", StringComparison.Ordinal)) value = value[4..];
        if (value.Length != 20 || value.Any(c => !char.IsLetterOrDigit(c))) return false;
        return Iso7064Mod97(value) == 1;
    }

    /// <summary>
    /// Trims, upper-cases and strips an optional "ISIN/" prefix, then requires 12 letters or digits
    /// starting with two letters, and a passing Luhn check over the letter-expanded digits.
    /// </summary>
    private static bool ValidateIsin(string value)
    {
        value = value.Trim().ToUpperInvariant();
        if (value.StartsWith("ISIN/", StringComparison.Ordinal)) value = value[5..];
        if (!(value.Length == 12 && char.IsLetter(value[0]) && char.IsLetter(value[1])) || value.Any(c => !char.IsLetterOrDigit(c))) return false;
        return LuhnCheck(value);
    }

    /// <summary>
    /// Letters become two-digit numbers (A = 10, B = 11, ...), and digits are folded in one at a
    /// time so the remainder stays below 97 and never needs a big integer. For "12": (0 * 10 + 1) %
    /// 97 = 1, then (1 * 10 + 2) % 97 = 12.
    /// </summary>
    private static int Iso7064Mod97(string value)
    {
        var remainder = 0;
        foreach (var character in value)
        {
            var digits = char.IsDigit(character) ? character.ToString() : (character - 'A' + 10).ToString(CultureInfo.InvariantCulture);
            foreach (var digit in digits) remainder = (remainder * 10 + digit - '0') % 97;
        }
        return remainder;
    }

    /// <summary>
    /// Letters are expanded as in Iso7064Mod97, then from the rightmost digit every second digit is
    /// doubled and the digits of the product summed (7 gives 14, which adds 1 + 4 = 5). The string
    /// is valid when the total is a multiple of 10; "79927398713" sums to 70 and passes.
    /// </summary>
    private static bool LuhnCheck(string value)
    {
        var digits = new StringBuilder();
        foreach (var character in value) digits.Append(char.IsDigit(character) ? character.ToString() : (character - 'A' + 10).ToString(CultureInfo.InvariantCulture));
        var sum = 0;
        var doubleDigit = false;
        for (var i = digits.Length - 1; i >= 0; i--)
        {
            var digit = digits[i] - '0';
            if (doubleDigit)
            {
                digit *= 2;
                digit = digit / 10 + digit % 10;
            }
            sum += digit;
            doubleDigit = !doubleDigit;
        }
        return sum % 10 == 0;
    }

    /// <summary>
    /// "()" gives an empty, non-existing sequence; a number keeps its trimmed original text;
    /// anything else also gives an empty sequence. "0" yields Number 0 with text "0".
    /// </summary>
    private static EvalValue FallbackValue(string fallback)
    {
        if (fallback.Trim() == "()") return EvalValue.Sequence(new List<double>(), new List<string>(), false);
        return double.TryParse(fallback, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? EvalValue.Number(n, fallback.Trim()) : EvalValue.Sequence(new List<double>(), new List<string>(), false);
    }

    /// <summary>
    /// Values within 1e-7 of an integer print as that integer, so 2.00000001 gives "2"; others use
    /// 12 significant digits, so 0.1 + 0.2 gives "0.3".
    /// </summary>
    private static string FormatDouble(double value) => Math.Abs(value - Math.Round(value)) < 1e-7 ? ((long)Math.Round(value)).ToString(CultureInfo.InvariantCulture) : value.ToString("G12", CultureInfo.InvariantCulture);

    /// <summary>
    /// Integers get thousands separators and no decimals, so 1234567 gives "1,234,567"; other
    /// values get two decimals, so 1234.5 gives "1,234.50".
    /// </summary>
    private static string FormatThousands(double value) => Math.Abs(value - Math.Round(value)) < 1e-7 ? ((long)Math.Round(value)).ToString("N0", CultureInfo.InvariantCulture) : value.ToString("N2", CultureInfo.InvariantCulture);

    private static string DimensionKeyEntry(string dimension, string member) => dimension + DimensionValueSeparator + member;

    private static string DimensionKey(IEnumerable<string> entries) => string.Join(DimensionEntrySeparator.ToString(), entries);

    /// <summary>
    /// Yields the dimension part of each entry; entries without a value separator, or with an empty
    /// dimension, are skipped.
    /// </summary>
    private static IEnumerable<string> DimensionsInKey(string key)
    {
        if (key.Length == 0) yield break;
        foreach (var entry in key.Split(DimensionEntrySeparator))
        {
            var separator = entry.IndexOf(DimensionValueSeparator);
            if (separator > 0) yield return entry.Substring(0, separator);
        }
    }

    /// <summary>
    /// Keeps only the entries whose dimension is in the set, in their existing order. A key holding
    /// A and B entries restricted to {B} keeps only the B entry; an empty key or an empty set gives
    /// an empty key.
    /// </summary>
    private static string RestrictDimensionKey(string key, HashSet<string> dimensions)
    {
        if (key.Length == 0 || dimensions.Count == 0) return "";
        return DimensionKey(key.Split(DimensionEntrySeparator).Where(entry =>
        {
            var separator = entry.IndexOf(DimensionValueSeparator);
            return separator > 0 && dimensions.Contains(entry.Substring(0, separator));
        }));
    }

    /// <summary>
    /// Everything after the first '#', or an empty string when there is no fragment: "x.xml#a1"
    /// gives "a1".
    /// </summary>
    private static string AssertionIdFromHref(string href) => href.Contains('#') ? href[(href.IndexOf('#') + 1)..] : "";

    /// <summary>
    /// Prefers the fragment text after its first "_t": "x.xml#tab_tF01" gives "F01". Otherwise the
    /// file name before "-rend.xml", upper-cased: ".../f01-rend.xml" gives "F01". Returns an empty
    /// string when neither form applies.
    /// </summary>
    private static string TableNameFromHref(string href)
    {
        var hash = href.IndexOf('#');
        if (hash >= 0)
        {
            var fragment = href[(hash + 1)..];
            var marker = fragment.IndexOf("_t", StringComparison.Ordinal);
            if (marker >= 0 && marker + 2 < fragment.Length) return fragment[(marker + 2)..];
        }
        var slash = href.LastIndexOf('/');
        var end = href.IndexOf("-rend.xml", StringComparison.Ordinal);
        return slash < 0 || end <= slash + 1 ? "" : href[(slash + 1)..end].ToUpperInvariant();
    }

    /// <summary>
    /// Case-insensitive substring tests in which WARNING is checked before INFO; anything else, an
    /// empty string included, maps to Inconsistency.
    /// </summary>
    private static Severity SeverityFromHref(string href) => href.Contains("WARNING", StringComparison.OrdinalIgnoreCase) ? Severity.Warning : href.Contains("INFO", StringComparison.OrdinalIgnoreCase) ? Severity.Info : Severity.Inconsistency;

    /// <summary>
    /// Compares only the local part after the first '\n' with a fixed list of names; a filter
    /// listing one of these members also accepts facts whose context lacks the dimension (see
    /// MatchesQNameFilter).
    /// </summary>
    private static bool IsDefaultMemberKey(string key)
    {
        var local = key.Contains('\n') ? key[(key.IndexOf('\n') + 1)..] : key;
        return local is "x0" or "qx0" or "mem000";
    }

    /// <summary>
    /// Finds brace groups (single or doubled braces) whose content has a comma and no '$', keeping
    /// everything after the first comma as one cell reference, de-duplicated in order of first
    /// appearance. "{F 01, r010, c020}" gives "r010,c020"; "{$a}" and "{F 01}" are skipped.
    /// </summary>
    private static List<string> SplitCells(string text)
    {
        var cells = new List<string>();
        var seen = new HashSet<string>();
        foreach (Match match in Regex.Matches(text, @"\{+\s*([^{}]+?)\s*\}+"))
        {
            var content = match.Groups[1].Value.Trim();
            if (content.Contains('$') || !content.Contains(',')) continue;
            var parts = content.Split(',').Select(p => p.Trim()).ToArray();
            if (parts.Length <= 1) continue;
            var cell = string.Join(",", parts.Skip(1));
            if (cell.Length > 0 && seen.Add(cell)) cells.Add(cell);
        }
        return cells;
    }

    /// <summary>
    /// Each run between matching quotes, single or double; the text ('A', "B") gives A and B.
    /// </summary>
    private static List<string> StringLiterals(string text)
    {
        return Regex.Matches(text, "(['\"])(.*?)\\1").Cast<Match>().Select(m => m.Groups[2].Value).ToList();
    }

    /// <summary>
    /// Facts collected from metadata linkbases, keyed ordinally by assertion id (the href
    /// fragment); filled by ParseMetadataLinkbase or the parse cache and read by the evaluator.
    /// </summary>
    private sealed class LinkbaseMetadata
    {
        public HashSet<string> IgnoredAssertions { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> TableByAssertion { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<string>> PreconditionTestsByAssertion { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Severity> SeverityByAssertion { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// One filter resource: conceptName sets ConceptKey, explicitDimension or typedDimension sets
    /// DimensionKey and optional MemberKeys, and general sets GeneralTest. An empty value means no
    /// constraint of that kind.
    /// </summary>
    private sealed class QNameFilter
    {
        public string Label { get; set; } = "";
        public string ConceptKey { get; set; } = "";
        public string DimensionKey { get; set; } = "";
        public string GeneralTest { get; set; } = "";
        public List<string> MemberKeys { get; } = new();
    }

    /// <summary>
    /// A reference to a filter or group. Complement inverts the match; Cover decides whether a
    /// dimension filter fixes that dimension when open-dimension keys are built.
    /// </summary>
    private sealed class FilterRef
    {
        public string Label { get; set; } = "";
        public bool Complement { get; set; }
        public bool Cover { get; set; } = true;
    }

    /// <summary>
    /// An AND or OR group of filter references; children may be filters or further groups.
    /// </summary>
    private sealed class FilterGroup
    {
        public string Label { get; set; } = "";
        public bool IsOr { get; set; }
        public List<FilterRef> Children { get; } = new();
    }

    /// <summary>
    /// The default "0" fallback also applies to placeholders created by filter arcs before the
    /// variable's own element is read.
    /// </summary>
    private sealed class FactVariable
    {
        public string Label { get; set; } = "";
        public string FallbackValue { get; set; } = "0";
        public bool BindAsSequence { get; set; }
        public List<FilterRef> Filters { get; } = new();
    }

    /// <summary>
    /// Only the quoted literals inside Select are used, by BindParameter.
    /// </summary>
    private sealed class Parameter
    {
        public string Label { get; set; } = "";
        public string Name { get; set; } = "";
        public string Select { get; set; } = "";
    }

    private sealed class Precondition
    {
        public string Label { get; set; } = "";
        public string Test { get; set; } = "";
    }

    /// <summary>
    /// Name is the $name used in the test; VariableLabel points to a FactVariable or a Parameter in
    /// the same document.
    /// </summary>
    private sealed class RuleVariable
    {
        public string Name { get; set; } = "";
        public string VariableLabel { get; set; } = "";
    }

    /// <summary>
    /// Id, when not empty, is the rule's reported name, otherwise Label. A null Severity defers to
    /// the metadata severity, then to Inconsistency.
    /// </summary>
    private sealed class AssertionRule
    {
        public string Label { get; set; } = "";
        public string Id { get; set; } = "";
        public string Test { get; set; } = "";
        public string VerboseLabel { get; set; } = "";
        public string Message { get; set; } = "";
        public Severity? Severity { get; set; }
        public Dictionary<string, string> Namespaces { get; set; } = new(StringComparer.Ordinal);
        public List<RuleVariable> Variables { get; } = new();
        public List<FilterRef> Filters { get; } = new();
        public List<string> Preconditions { get; } = new();
    }

    /// <summary>
    /// Every dictionary is keyed by xlink label, which only needs to be unique within one linkbase,
    /// so each parsed file gets its own RuleDocument.
    /// </summary>
    private sealed class RuleDocument
    {
        public Dictionary<string, FactVariable> FactVariables { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Parameter> Parameters { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Precondition> Preconditions { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, QNameFilter> Filters { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, FilterGroup> FilterGroups { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, AssertionRule> Assertions { get; } = new(StringComparer.Ordinal);
        public List<string> AssertionOrder { get; } = new();
    }

    /// <summary>
    /// Evaluates parsed rule documents against one filing. Per-run caches hold general-test
    /// matchers by test text, metadata precondition outcomes by rule id and open-dimension keys by
    /// context and fixed-dimension signature. The long counters only feed profiling output.
    /// </summary>
    private sealed class FormulaEvaluator
    {
        private readonly bool profile = Environment.GetEnvironmentVariable("PENGUIN_PROFILE") == "1";
        private readonly FormulaInput input;
        private readonly LinkbaseMetadata metadata;
        private readonly ValidationOptions? options;
        /// <summary>
        /// Built once with the same variable names MetadataPreconditionTestSatisfied uses, so a
        /// metadata test gives the same answer during parsing and during evaluation.
        /// </summary>
        private readonly Dictionary<string, EvalValue> filingIndicatorVariables;
        private readonly Dictionary<string, GeneralTestMatcher> generalTestMatchers = new(StringComparer.Ordinal);
        private readonly Dictionary<string, bool> metadataPreconditionCache = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> openDimensionKeyCache = new(StringComparer.Ordinal);
        private long bindingCalls;
        private long factTests;
        private long indexedBindings;
        private long bindingMilliseconds;
        private long preconditionMilliseconds;
        private long expressionMilliseconds;

        public FormulaEvaluator(FormulaInput input, LinkbaseMetadata metadata, ValidationOptions? options)
        {
            this.input = input;
            this.metadata = metadata;
            this.options = options;
            filingIndicatorVariables = BuildFilingIndicatorVariables();
        }

        /// <summary>
        /// For each document and each assertion in its AssertionOrder: skip assertions with no
        /// test, ignored ones and those failing metadata preconditions; bind variable sets;
        /// evaluate the test once per set whose preconditions hold. Every boolean outcome counts as
        /// one satisfied or unsatisfied evaluation, so one rule can add many; ProcessedRules counts
        /// rules with at least one boolean outcome.
        /// </summary>
        public FormulaValidationSummary Evaluate(List<RuleDocument> documents)
        {
            var results = new FormulaValidationSummary();
            var rules = new Dictionary<string, FormulaRuleEvaluation>(StringComparer.Ordinal);
            var totalRules = CountEvaluableRules(documents);
            var completedRules = 0;
            FormulaValidator.ReportProgress(options, "formula-evaluation", "Evaluating validation rules", 0, totalRules);
            for (var documentIndex = 0; documentIndex < documents.Count; documentIndex++)
            {
                options?.CancellationToken.ThrowIfCancellationRequested();
                var document = documents[documentIndex];
                // A new binding cache per document, because variable labels are only meaningful
                // within one document.
                var variableBindingCache = new Dictionary<string, FactVariableBinding>(StringComparer.Ordinal);
                foreach (var label in document.AssertionOrder)
                {
                    options?.CancellationToken.ThrowIfCancellationRequested();
                    if (!document.Assertions.TryGetValue(label, out var assertion)) continue;
                    var ruleId = assertion.Id.Length == 0 ? assertion.Label : assertion.Id;
                    if (assertion.Test.Length == 0 || metadata.IgnoredAssertions.Contains(ruleId)) continue;
                    if (!MetadataPreconditionsSatisfied(ruleId)) continue;
                    // Incremented for every rule passing the same filters as CountEvaluableRules,
                    // so completed work reaches the reported total.
                    completedRules++;
                    ReportRuleProgress(ruleId, completedRules, totalRules);
                    var ruleResult = RuleEvaluation(rules, assertion);
                    var ruleCounted = false;
                    var bindingWatch = profile ? Stopwatch.StartNew() : null;
                    // Each returned dictionary is one set of variable values; the test runs once
                    // for each.
                    var variableSets = BindVariableSets(document, assertion, variableBindingCache);
                    if (bindingWatch is not null) bindingMilliseconds += bindingWatch.ElapsedMilliseconds;
                    foreach (var variables in variableSets)
                    {
                        options?.CancellationToken.ThrowIfCancellationRequested();
                        var preconditionWatch = profile ? Stopwatch.StartNew() : null;
                        var preconditionsSatisfied = PreconditionsSatisfied(document, assertion, variables);
                        if (preconditionWatch is not null) preconditionMilliseconds += preconditionWatch.ElapsedMilliseconds;
                        if (!preconditionsSatisfied) continue;
                        var expressionWatch = profile ? Stopwatch.StartNew() : null;
                        var value = new ExpressionParser(assertion.Test, variables).Parse();
                        if (expressionWatch is not null) expressionMilliseconds += expressionWatch.ElapsedMilliseconds;
                        // A failed or non-boolean result is skipped entirely: it counts as neither
                        // satisfied nor unsatisfied and does not mark the rule as processed.
                        if (!value.Ok || !value.Boolean) continue;
                        if (!ruleCounted)
                        {
                            results.ProcessedRules++;
                            ruleCounted = true;
                        }
                        if (value.BoolValue)
                        {
                            results.SatisfiedRules++;
                            ruleResult.Satisfied++;
                        }
                        else
                        {
                            results.UnsatisfiedRules++;
                            ruleResult.Unsatisfied++;
                            // One failure record per failing variable set, with the message filled
                            // from that set's values.
                            results.Unsatisfied.Add(MakeFailure(assertion, variables));
                        }
                    }
                }
            }
            // Rules that produced no boolean outcome are dropped here even though RuleEvaluation
            // created entries for them.
            results.Rules = rules.Values.Where(rule => rule.Satisfied > 0 || rule.Unsatisfied > 0).ToList();
            if (profile) Console.Error.WriteLine($"profile formula-binding-calls={bindingCalls} indexed-bindings={indexedBindings} fact-tests={factTests}");
            if (profile) Console.Error.WriteLine($"profile formula-binding-ms={bindingMilliseconds} formula-precondition-ms={preconditionMilliseconds} formula-expression-ms={expressionMilliseconds}");
            return results;
        }

        /// <summary>
        /// Applies the same skip rules as Evaluate so the progress total matches the number of
        /// rules reported; it also fills metadataPreconditionCache ahead of the evaluation pass.
        /// </summary>
        private int CountEvaluableRules(List<RuleDocument> documents)
        {
            var count = 0;
            foreach (var document in documents)
            {
                options?.CancellationToken.ThrowIfCancellationRequested();
                foreach (var label in document.AssertionOrder)
                {
                    if (!document.Assertions.TryGetValue(label, out var assertion)) continue;
                    var ruleId = assertion.Id.Length == 0 ? assertion.Label : assertion.Id;
                    if (assertion.Test.Length == 0 || metadata.IgnoredAssertions.Contains(ruleId)) continue;
                    if (!MetadataPreconditionsSatisfied(ruleId)) continue;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The message names the table when metadata maps the rule to a non-blank one.
        /// </summary>
        private void ReportRuleProgress(string ruleId, long completed, long total)
        {
            metadata.TableByAssertion.TryGetValue(ruleId, out var table);
            var message = string.IsNullOrWhiteSpace(table) ? "Currently validating rule " + ruleId : "Currently validating table " + table + " against rule " + ruleId;
            FormulaValidator.ReportProgress(options, "formula-evaluation", message, completed, total, currentTable: table ?? "", currentRule: ruleId);
        }

        /// <summary>
        /// One entry per rule id across all documents; an id seen again in another document adds to
        /// the same counters and keeps the severity from its first sighting.
        /// </summary>
        private FormulaRuleEvaluation RuleEvaluation(Dictionary<string, FormulaRuleEvaluation> rules, AssertionRule assertion)
        {
            var rule = assertion.Id.Length == 0 ? assertion.Label : assertion.Id;
            if (!rules.TryGetValue(rule, out var result)) rules[rule] = result = new FormulaRuleEvaluation { Rule = rule, Severity = RuleSeverity(assertion, rule) };
            return result;
        }

        /// <summary>
        /// Parameters become fixed values shared by every set. Fact variables are grouped by
        /// open-dimension key, the keys are cut down to dimensions shared by more than one
        /// variable, and for each key every combination of the variables' values becomes one set.
        /// With no fact variables a single set holding just the parameters is returned; a variable
        /// label matching neither kind stays unbound, so its $name evaluates as invalid.
        /// </summary>
        private List<Dictionary<string, EvalValue>> BindVariableSets(RuleDocument document, AssertionRule assertion, Dictionary<string, FactVariableBinding> bindingCache)
        {
            options?.CancellationToken.ThrowIfCancellationRequested();
            var fixedVariables = new Dictionary<string, EvalValue>();
            var factBindings = new List<FactVariableBinding>();
            foreach (var variable in assertion.Variables)
            {
                options?.CancellationToken.ThrowIfCancellationRequested();
                if (document.FactVariables.TryGetValue(variable.VariableLabel, out var factVariable)) factBindings.Add(BindFactVariable(document, assertion, variable.Name, factVariable, bindingCache));
                else if (document.Parameters.TryGetValue(variable.VariableLabel, out var parameter)) fixedVariables[variable.Name] = BindParameter(parameter);
            }
            if (factBindings.Count == 0) return new List<Dictionary<string, EvalValue>> { new Dictionary<string, EvalValue>(fixedVariables, StringComparer.Ordinal) };

            // If $a has keys over dimensions X and Y and $b only over X, only X is shared, so $a's
            // facts are regrouped by X and line up with $b's.
            RestrictBindingsToSharedDimensions(factBindings);
            // Keys are sorted, so variable sets, and with them failure records, come out in a
            // stable order.
            var keys = EvaluationKeys(factBindings);
            var results = new List<Dictionary<string, EvalValue>>();
            foreach (var key in keys)
            {
                options?.CancellationToken.ThrowIfCancellationRequested();
                var candidates = new List<(string Name, List<EvalValue> Values)>();
                // ValuesForKey gives the fallback when a variable has nothing for the key, one
                // value in sequence mode, otherwise one value per fact.
                foreach (var binding in factBindings)
                    candidates.Add((binding.Name, binding.ValuesForKey(key)));
                // Cartesian product per key: with two values for $a and three for $b, six variable
                // sets result.
                AddBindingCombinations(results, fixedVariables, candidates, 0, new Dictionary<string, EvalValue>(StringComparer.Ordinal));
            }
            return results;
        }

        /// <summary>
        /// Recursive product over candidates. current is shared and updated in place; each complete
        /// set copies the parameters first and current on top, so a fact variable wins over a
        /// parameter with the same name. The Remove after the loop restores current for the
        /// caller's next value.
        /// </summary>
        private static void AddBindingCombinations(List<Dictionary<string, EvalValue>> results, Dictionary<string, EvalValue> parameters, List<(string Name, List<EvalValue> Values)> candidates, int index, Dictionary<string, EvalValue> current)
        {
            if (index == candidates.Count)
            {
                var variables = new Dictionary<string, EvalValue>(parameters, StringComparer.Ordinal);
                foreach (var item in current) variables[item.Key] = item.Value;
                results.Add(variables);
                return;
            }

            var candidate = candidates[index];
            foreach (var value in candidate.Values)
            {
                current[candidate.Name] = value;
                AddBindingCombinations(results, parameters, candidates, index + 1, current);
            }
            current.Remove(candidate.Name);
        }

        /// <summary>
        /// Every attached precondition must give an Ok boolean true for this set; an unknown label
        /// or an empty test rejects the set. An assertion with no preconditions always passes.
        /// </summary>
        private bool PreconditionsSatisfied(RuleDocument document, AssertionRule assertion, Dictionary<string, EvalValue> variables)
        {
            foreach (var label in assertion.Preconditions)
            {
                options?.CancellationToken.ThrowIfCancellationRequested();
                if (!document.Preconditions.TryGetValue(label, out var precondition) || precondition.Test.Length == 0) return false;
                var value = new ExpressionParser(precondition.Test, variables).Parse();
                if (!value.Ok || !value.Boolean || !value.BoolValue) return false;
            }
            return true;
        }

        /// <summary>
        /// Cached per rule id. A rule with no recorded tests passes; otherwise every test,
        /// evaluated against the filing-indicator variables, must be an Ok boolean true.
        /// </summary>
        private bool MetadataPreconditionsSatisfied(string assertionId)
        {
            if (metadataPreconditionCache.TryGetValue(assertionId, out var cached)) return cached;
            if (!metadata.PreconditionTestsByAssertion.TryGetValue(assertionId, out var tests))
            {
                metadataPreconditionCache[assertionId] = true;
                return true;
            }

            foreach (var test in tests)
            {
                options?.CancellationToken.ThrowIfCancellationRequested();
                var value = new ExpressionParser(test, filingIndicatorVariables).Parse();
                if (!value.Ok || !value.Boolean || !value.BoolValue)
                {
                    metadataPreconditionCache[assertionId] = false;
                    return false;
                }
            }
            metadataPreconditionCache[assertionId] = true;
            return true;
        }

        private Dictionary<string, EvalValue> BuildFilingIndicatorVariables()
        {
            var variables = new Dictionary<string, EvalValue>(StringComparer.Ordinal);
            foreach (var indicator in input.FilingIndicators)
            {
                variables["v_" + indicator] = EvalValue.Bool(true);
                variables["find:t" + indicator] = EvalValue.Bool(true);
            }
            return variables;
        }

        /// <summary>
        /// The select expression is not evaluated: the parameter is true when any quoted literal in
        /// it is a filed indicator, so "('A','B')" with A filed gives true.
        /// </summary>
        private EvalValue BindParameter(Parameter parameter)
        {
            var literals = StringLiterals(parameter.Select);
            return EvalValue.Bool(literals.Any(input.FilingIndicators.Contains));
        }

        /// <summary>
        /// The cache key is the variable label plus the assertion's own filters, since one variable
        /// can be bound under different assertion filters. Cached bindings have no name;
        /// CopyForName gives each use its name and its own dictionary, because RestrictKeys later
        /// rewrites that dictionary.
        /// </summary>
        private FactVariableBinding BindFactVariable(RuleDocument document, AssertionRule assertion, string variableName, FactVariable variable, Dictionary<string, FactVariableBinding> bindingCache)
        {
            var key = BindingCacheKey(variable, assertion);
            if (bindingCache.TryGetValue(key, out var cached)) return cached.CopyForName(variableName);

            // With no constraining filter anywhere, the variable binds only its fallback, which
            // avoids scanning every fact.
            if (!HasConstrainedFilter(document, variable.Filters) && !HasConstrainedFilter(document, assertion.Filters))
            {
                // A fallback binding has no facts, so HasFacts is false, it takes no part in
                // shared-dimension counting, and ValuesForKey always returns the fallback.
                var fallbackBinding = FactVariableBinding.Fallback("", FallbackValue(variable.FallbackValue));
                bindingCache[key] = fallbackBinding;
                return fallbackBinding.CopyForName(variableName);
            }

            var combinedFilters = variable.Filters.Concat(assertion.Filters).ToList();
            // Dimensions fixed by covering, non-complemented filters are left out of the grouping
            // key, so facts that differ only in those dimensions share a group.
            var fixedDimensions = FixedDimensions(document, combinedFilters);
            var fixedDimensionSignature = FixedDimensionSignature(fixedDimensions);
            var predicate = BuildFilterPredicate(document, combinedFilters);
            var boundFacts = new Dictionary<string, List<FormulaFact>>(StringComparer.Ordinal);
            // CandidateFacts only narrows the list to scan; every candidate is still tested by the
            // full predicate below.
            var candidates = CandidateFacts(document, variable, assertion);
            if (profile)
            {
                bindingCalls++;
                factTests += candidates.Count;
                if (!ReferenceEquals(candidates, input.Facts)) indexedBindings++;
            }
            foreach (var fact in candidates)
            {
                options?.CancellationToken.ThrowIfCancellationRequested();
                // Nil facts never bind, even when they pass the filters.
                if (fact.Nil || !predicate(fact)) continue;
                var factKey = OpenDimensionKey(fact, fixedDimensions, fixedDimensionSignature);
                if (!boundFacts.TryGetValue(factKey, out var facts)) boundFacts[factKey] = facts = new List<FormulaFact>();
                facts.Add(fact);
            }
            var binding = new FactVariableBinding("", boundFacts, FallbackValue(variable.FallbackValue), variable.BindAsSequence);
            bindingCache[key] = binding;
            return binding.CopyForName(variableName);
        }

        /// <summary>
        /// Example: variable "v1" with assertion filters f1 (complemented) and f2 (cover false)
        /// gives "v1|!f1;~f2"; with no assertion filters the label alone is the key.
        /// </summary>
        private static string BindingCacheKey(FactVariable variable, AssertionRule assertion)
        {
            if (assertion.Filters.Count == 0) return variable.Label;
            return variable.Label + "|" + string.Join(";", assertion.Filters.Select(f => (f.Complement ? "!" : "") + (f.Cover ? "" : "~") + f.Label));
        }

        /// <summary>
        /// Each non-complemented filter can offer an index slice and the smallest one wins. If a
        /// filter names a concept, dimension or member set that no fact has, the result is empty
        /// because nothing could pass. With no usable filter every fact is a candidate.
        /// </summary>
        private IReadOnlyList<FormulaFact> CandidateFacts(RuleDocument document, FactVariable variable, AssertionRule assertion)
        {
            IReadOnlyList<FormulaFact>? best = null;

            if (!ConsiderCandidateRefs(document, variable.Filters, ref best)) return Array.Empty<FormulaFact>();
            if (!ConsiderCandidateRefs(document, assertion.Filters, ref best)) return Array.Empty<FormulaFact>();
            return best ?? input.Facts;
        }

        /// <summary>
        /// All references must pass; an empty list accepts every fact.
        /// </summary>
        private Func<FormulaFact, bool> BuildFilterPredicate(RuleDocument document, List<FilterRef> refs)
        {
            if (refs.Count == 0) return _ => true;
            var predicates = refs.Select(r => BuildFilterPredicate(document, r, new HashSet<string>(StringComparer.Ordinal))).ToList();
            return fact => predicates.All(predicate => predicate(fact));
        }

        /// <summary>
        /// Unknown labels accept everything. Groups recurse with a visiting set, so a group reached
        /// again inside itself is treated like an unknown label and accepts everything. Empty OR
        /// and empty AND groups both accept every fact. Complement inverts the finished predicate.
        /// </summary>
        private Func<FormulaFact, bool> BuildFilterPredicate(RuleDocument document, FilterRef filterRef, HashSet<string> visiting)
        {
            Func<FormulaFact, bool> predicate = _ => true;
            if (document.Filters.TryGetValue(filterRef.Label, out var filter))
            {
                predicate = fact => MatchesQNameFilter(filter, fact);
            }
            else if (document.FilterGroups.TryGetValue(filterRef.Label, out var group) && visiting.Add(filterRef.Label))
            {
                var children = group.Children.Select(child => BuildFilterPredicate(document, child, visiting)).ToList();
                visiting.Remove(filterRef.Label);
                predicate = group.IsOr
                    ? fact => children.Count == 0 || children.Any(child => child(fact))
                    : fact => children.All(child => child(fact));
            }
            return filterRef.Complement ? fact => !predicate(fact) : predicate;
        }

        /// <summary>
        /// Concept must equal the fact's namespace and local name key; a general test must match.
        /// For a dimension filter the fact's context must exist; with no members the dimension only
        /// needs to be present. With members, an absent dimension matches only when a default
        /// member is listed; otherwise the context's member must be in the list.
        /// </summary>
        private bool MatchesQNameFilter(QNameFilter filter, FormulaFact fact)
        {
            if (filter.ConceptKey.Length > 0 && filter.ConceptKey != FormulaValidator.QKey(fact.NamespaceUri, fact.LocalName)) return false;
            if (filter.GeneralTest.Length > 0 && !GeneralTestMatcherFor(filter.GeneralTest).Matches(fact)) return false;

            if (filter.DimensionKey.Length == 0) return true;
            if (!input.Contexts.TryGetValue(fact.ContextRef, out var context)) return false;
            var present = context.Dimensions.TryGetValue(filter.DimensionKey, out var member);
            if (filter.MemberKeys.Count == 0) return present;
            if (!present) return filter.MemberKeys.Any(FormulaValidator.IsDefaultMemberKey);
            return filter.MemberKeys.Contains(member, StringComparer.Ordinal);
        }

        private GeneralTestMatcher GeneralTestMatcherFor(string test)
        {
            // Matchers are built once per distinct test text because building one runs several
            // regexes.
            if (!generalTestMatchers.TryGetValue(test, out var matcher))
                generalTestMatchers[test] = matcher = GeneralTestMatcher.Create(test);
            return matcher;
        }

        private sealed class GeneralTestMatcher
        {
            private readonly bool requiresFiledFalse;
            private readonly bool requiresFiledTrue;
            private readonly List<TextComparison> textComparisons;
            private readonly List<QNameComparison> qnameComparisons;
            private readonly List<Regex> matchPatterns;

            private GeneralTestMatcher(bool requiresFiledFalse, bool requiresFiledTrue, List<TextComparison> textComparisons, List<QNameComparison> qnameComparisons, List<Regex> matchPatterns)
            {
                this.requiresFiledFalse = requiresFiledFalse;
                this.requiresFiledTrue = requiresFiledTrue;
                this.textComparisons = textComparisons;
                this.qnameComparisons = qnameComparisons;
                this.matchPatterns = matchPatterns;
            }

            public static GeneralTestMatcher Create(string test)
            {
                var literals = new List<TextComparison>();
                // ". = 'abc'" adds a plain comparison with "abc"; ". ne 'x'" adds a negated one.
                foreach (Match match in Regex.Matches(test, @"\.\s*(=|eq|!=|ne)\s*'([^']*)'"))
                    literals.Add(new TextComparison(match.Groups[2].Value, IsNegated(match.Groups[1].Value)));

                var qnames = new List<QNameComparison>();
                // QName('U','Item') gives key "U\nItem" and local name "Item"; a prefixed second
                // argument keeps its prefix in both parts.
                foreach (Match match in Regex.Matches(test, @"\.\s*(=|eq|!=|ne)\s*QName\('([^']*)'\s*,\s*'([^']*)'\)"))
                    qnames.Add(new QNameComparison(FormulaValidator.QKey(match.Groups[2].Value, match.Groups[3].Value), match.Groups[3].Value, IsNegated(match.Groups[1].Value)));

                var patterns = new List<Regex>();
                // The pattern may use either quote kind but cannot contain a quote; it is turned
                // into a .NET regex by XsdPattern.
                foreach (Match match in Regex.Matches(test, @"matches\(\.\s*,\s*[""']([^""']*)[""']\)"))
                    patterns.Add(new Regex(FormulaValidator.XsdPattern(match.Groups[1].Value), RegexOptions.CultureInvariant));

                // The filed flags are detected only in the exact forms with "false()" or "true()".
                return new GeneralTestMatcher(
                    Regex.IsMatch(test, @"@find:filed\s*=\s*false\(\)"),
                    Regex.IsMatch(test, @"@find:filed\s*=\s*true\(\)"),
                    literals,
                    qnames,
                    patterns);
            }

            /// <summary>
            /// "filed = false()" needs the fact's flag to be exactly false, so null fails; "filed =
            /// true()" rejects only an explicit false, so null passes. A plain comparison needs
            /// some text equal (negated: none equal); QName comparisons also accept a text ending
            /// in ':' plus the local name. Every pattern needs some text it matches anywhere, since
            /// Regex.IsMatch is unanchored.
            /// </summary>
            public bool Matches(FormulaFact fact)
            {
                if (requiresFiledFalse && fact.FilingIndicatorFiled != false) return false;
                if (requiresFiledTrue && fact.FilingIndicatorFiled == false) return false;

                var texts = FactTexts(fact).ToList();
                foreach (var comparison in textComparisons)
                {
                    var matched = texts.Any(text => text == comparison.Value);
                    if (comparison.Negated) matched = !matched;
                    if (!matched) return false;
                }
                foreach (var comparison in qnameComparisons)
                {
                    var matched = texts.Any(text => text == comparison.Key || text.EndsWith(":" + comparison.LocalName, StringComparison.Ordinal));
                    if (comparison.Negated) matched = !matched;
                    if (!matched) return false;
                }
                foreach (var pattern in matchPatterns)
                {
                    if (!texts.Any(text => pattern.IsMatch(text))) return false;
                }
                return true;
            }

            private static bool IsNegated(string op) => op is "!=" or "ne";

            private sealed record TextComparison(string Value, bool Negated);

            private sealed record QNameComparison(string Key, string LocalName, bool Negated);
        }

        /// <summary>
        /// Yields the trimmed value, the raw QName text and the QName key, each only when not
        /// empty; a fact with none yields nothing, so positive comparisons fail and negated ones
        /// pass.
        /// </summary>
        private static IEnumerable<string> FactTexts(FormulaFact fact)
        {
            if (fact.Value.Length > 0) yield return fact.Value.Trim();
            if (fact.QNameValueRaw.Length > 0) yield return fact.QNameValueRaw;
            if (fact.QNameValueKey.Length > 0) yield return fact.QNameValueKey;
        }

        /// <summary>
        /// A filter counts as constraining when it has a concept, a general test, or a dimension
        /// with members; groups count when any child does. Complement is not considered, and a
        /// cycle through a group counts as unconstrained.
        /// </summary>
        private bool HasConstrainedFilter(RuleDocument document, IEnumerable<FilterRef> refs)
        {
            return refs.Any(r => HasConstrainedFilterRef(document, r, new HashSet<string>(StringComparer.Ordinal)));
        }

        private bool HasConstrainedFilterRef(RuleDocument document, FilterRef filterRef, HashSet<string> visiting)
        {
            if (document.Filters.TryGetValue(filterRef.Label, out var filter))
                return filter.ConceptKey.Length > 0 || filter.GeneralTest.Length > 0 || (filter.DimensionKey.Length > 0 && filter.MemberKeys.Count > 0);
            if (!document.FilterGroups.TryGetValue(filterRef.Label, out var group) || !visiting.Add(filterRef.Label)) return false;
            var result = group.Children.Any(child => HasConstrainedFilterRef(document, child, visiting));
            visiting.Remove(filterRef.Label);
            return result;
        }

        /// <summary>
        /// Stops as soon as one reference shows that no fact can match.
        /// </summary>
        private bool ConsiderCandidateRefs(RuleDocument document, List<FilterRef> refs, ref IReadOnlyList<FormulaFact>? best)
        {
            foreach (var filterRef in refs)
            {
                options?.CancellationToken.ThrowIfCancellationRequested();
                if (!ConsiderCandidateRef(document, filterRef, new HashSet<string>(StringComparer.Ordinal), ref best))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Complemented references say nothing about which facts can match, so they neither narrow
        /// nor exclude. A concept filter uses the concept index; a dimension filter without members
        /// uses the dimension index. Only AND groups are descended; OR children are alternatives
        /// and are left to the predicate.
        /// </summary>
        private bool ConsiderCandidateRef(RuleDocument document, FilterRef filterRef, HashSet<string> visiting, ref IReadOnlyList<FormulaFact>? best)
        {
            if (filterRef.Complement) return true;
            if (document.Filters.TryGetValue(filterRef.Label, out var filter))
            {
                if (filter.ConceptKey.Length > 0 && !ConsiderCandidate(input.FactsByConcept, filter.ConceptKey, ref best))
                    return false;
                if (filter.DimensionKey.Length > 0)
                {
                    if (filter.MemberKeys.Count == 0)
                    {
                        if (!ConsiderCandidate(input.FactsByDimension, filter.DimensionKey, ref best))
                            return false;
                    }
                    else
                    {
                        // A listed default member lets facts lacking the dimension match, so no
                        // member index can cover them; any narrower list found earlier, such as
                        // from the concept, is kept.
                        if (filter.MemberKeys.Any(FormulaValidator.IsDefaultMemberKey))
                            return true;

                        // Union of the listed members' facts, de-duplicated with FormulaFact's
                        // default equality.
                        var dimensionCandidates = new List<FormulaFact>();
                        var seen = new HashSet<FormulaFact>();
                        foreach (var member in filter.MemberKeys)
                        {
                            if (!input.FactsByDimensionMember.TryGetValue(filter.DimensionKey + "\n" + member, out var facts))
                                continue;
                            foreach (var fact in facts)
                            {
                                if (seen.Add(fact)) dimensionCandidates.Add(fact);
                            }
                        }
                        // No fact carries any listed member, so nothing can match.
                        if (dimensionCandidates.Count == 0)
                            return false;
                        // The union replaces the current list only when it is strictly smaller.
                        if (best is null || dimensionCandidates.Count < best.Count) best = dimensionCandidates;
                    }
                }
                return true;
            }
            if (document.FilterGroups.TryGetValue(filterRef.Label, out var group) && !group.IsOr && visiting.Add(filterRef.Label))
            {
                foreach (var child in group.Children)
                {
                    if (!ConsiderCandidateRef(document, child, visiting, ref best))
                    {
                        visiting.Remove(filterRef.Label);
                        return false;
                    }
                }
                visiting.Remove(filterRef.Label);
            }
            return true;
        }

        /// <summary>
        /// A missing index entry means no fact can match; otherwise the strictly smaller list wins
        /// and ties keep the earlier one.
        /// </summary>
        private static bool ConsiderCandidate(Dictionary<string, List<FormulaFact>> index, string key, ref IReadOnlyList<FormulaFact>? best)
        {
            if (!index.TryGetValue(key, out var facts)) return false;
            if (best is null || facts.Count < best.Count) best = facts;
            return true;
        }

        /// <summary>
        /// The message is the unsatisfied message, else the verbose label, else a generated text.
        /// Doubled braces are collapsed first, then each {$name} is replaced with its value, then
        /// any remaining brace group containing '$' is evaluated as an expression. Cells come from
        /// the verbose label when there is one, else from the finished message.
        /// </summary>
        private ValidationFailure MakeFailure(AssertionRule assertion, Dictionary<string, EvalValue> variables)
        {
            var rule = assertion.Id.Length == 0 ? assertion.Label : assertion.Id;
            var failure = new ValidationFailure { Rule = rule, Severity = RuleSeverity(assertion, rule) };
            if (metadata.TableByAssertion.TryGetValue(rule, out var table)) failure.Table = table;
            failure.Message = assertion.Message.Length == 0 ? assertion.VerboseLabel : assertion.Message;
            if (failure.Message.Length == 0) failure.Message = rule + ": " + assertion.Test + " is not satisfied";
            // Collapsing comes before substitution, so "{{$a}}" becomes "{$a}" and is then
            // replaced like a single-brace reference.
            failure.Message = failure.Message.Replace("{{", "{").Replace("}}", "}");
            foreach (var variable in variables)
            {
                var value = variable.Value.Texts.Count > 0 ? variable.Value.Texts[0] : variable.Value.Numbers.Count > 0 ? FormulaValidator.FormatDouble(variable.Value.Numbers[0]) : "()";
                // With $a bound to text "5" and $b to the number 7, "Value {$a} must equal {$b}"
                // becomes "Value 5 must equal 7"; a variable with no value shows as "()".
                failure.Message = failure.Message.Replace("{$" + variable.Key + "}", value);
            }
            failure.Message = FormatMessageExpressions(failure.Message, variables);
            failure.Cells = FormulaValidator.SplitCells(assertion.VerboseLabel.Length == 0 ? failure.Message : assertion.VerboseLabel);
            if (failure.Table.Length == 0 && assertion.VerboseLabel.Length > 0)
            {
                var open = assertion.VerboseLabel.IndexOf('{');
                var comma = assertion.VerboseLabel.IndexOf(',', open < 0 ? 0 : open);
                // Without a metadata table, a verbose label "{F 01, r010, c020} ..." gives table
                // "F 01"; at least one character must sit between the brace and the comma.
                if (open >= 0 && comma > open + 1) failure.Table = assertion.VerboseLabel[(open + 1)..comma];
            }
            return failure;
        }

        /// <summary>
        /// The assertion's own severity arc comes first, then the metadata severity for the rule
        /// id, then Inconsistency.
        /// </summary>
        private Severity RuleSeverity(AssertionRule assertion, string rule)
        {
            return assertion.Severity ?? (metadata.SeverityByAssertion.TryGetValue(rule, out var severity) ? severity : Severity.Inconsistency);
        }

        /// <summary>
        /// Builds the key from the context's dimensions that filters do not fix, sorted ordinally
        /// so equal dimension sets give equal keys. A context with B=b1 and A=a1 and fixed set {A}
        /// gives the single entry for B. Results are cached per context id and fixed signature; an
        /// unknown context gives "", grouping its facts with dimensionless ones.
        /// </summary>
        private string OpenDimensionKey(FormulaFact fact, HashSet<string> fixedDimensions, string fixedDimensionSignature)
        {
            var cacheKey = fact.ContextRef + "\0" + fixedDimensionSignature;
            if (openDimensionKeyCache.TryGetValue(cacheKey, out var cached)) return cached;
            if (!input.Contexts.TryGetValue(fact.ContextRef, out var context))
            {
                openDimensionKeyCache[cacheKey] = "";
                return "";
            }
            var key = FormulaValidator.DimensionKey(context.Dimensions
                .Where(item => !fixedDimensions.Contains(item.Key))
                .OrderBy(item => item.Key, StringComparer.Ordinal)
                .Select(item => FormulaValidator.DimensionKeyEntry(item.Key, item.Value)));
            openDimensionKeyCache[cacheKey] = key;
            return key;
        }

        /// <summary>
        /// A stable text for the fixed set, so it can be part of the open-key cache key.
        /// </summary>
        private static string FixedDimensionSignature(HashSet<string> fixedDimensions)
        {
            return fixedDimensions.Count == 0 ? "" : string.Join("\n", fixedDimensions.OrderBy(d => d, StringComparer.Ordinal));
        }

        /// <summary>
        /// Each top-level reference starts with a fresh visiting set, so a group reached twice from
        /// different references is walked both times.
        /// </summary>
        private static HashSet<string> FixedDimensions(RuleDocument document, IEnumerable<FilterRef> refs)
        {
            var dimensions = new HashSet<string>(StringComparer.Ordinal);
            foreach (var filterRef in refs)
                AddFixedDimensions(document, filterRef, dimensions, new HashSet<string>(StringComparer.Ordinal));
            return dimensions;
        }

        /// <summary>
        /// Complemented references fix nothing. A covering dimension filter adds its dimension;
        /// groups of either kind are descended, with a visiting set so a cycle stops.
        /// </summary>
        private static void AddFixedDimensions(RuleDocument document, FilterRef filterRef, HashSet<string> dimensions, HashSet<string> visiting)
        {
            if (filterRef.Complement) return;
            if (document.Filters.TryGetValue(filterRef.Label, out var filter))
            {
                if (filter.DimensionKey.Length > 0 && filterRef.Cover) dimensions.Add(filter.DimensionKey);
                return;
            }
            if (!document.FilterGroups.TryGetValue(filterRef.Label, out var group) || !visiting.Add(filterRef.Label)) return;
            foreach (var child in group.Children) AddFixedDimensions(document, child, dimensions, visiting);
            visiting.Remove(filterRef.Label);
        }

        /// <summary>
        /// Union of every binding's non-empty keys, sorted ordinally. "" is used only when no
        /// binding has a non-empty key; facts stored under "" are added to every key by
        /// ValuesForKey.
        /// </summary>
        private static List<string> EvaluationKeys(List<FactVariableBinding> bindings)
        {
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var binding in bindings)
            {
                foreach (var key in binding.Keys)
                {
                    if (key.Length > 0) keys.Add(key);
                }
            }
            if (keys.Count == 0) keys.Add("");
            return keys.OrderBy(k => k, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Only bindings that have facts take part; with one or none nothing changes. A dimension
        /// in only one variable's keys is dropped: if $a has keys X=x1 and X=x2 and $b only Y=y1,
        /// nothing is shared, every key becomes "", and each variable's facts are evaluated
        /// together.
        /// </summary>
        private static void RestrictBindingsToSharedDimensions(List<FactVariableBinding> bindings)
        {
            var factBindings = bindings.Where(binding => binding.HasFacts).ToList();
            if (factBindings.Count <= 1) return;

            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var binding in factBindings)
            {
                foreach (var dimension in binding.DimensionKeys())
                    counts[dimension] = counts.TryGetValue(dimension, out var count) ? count + 1 : 1;
            }
            var sharedDimensions = counts.Where(item => item.Value > 1).Select(item => item.Key).ToHashSet(StringComparer.Ordinal);
            foreach (var binding in factBindings)
                binding.RestrictKeys(sharedDimensions);
        }

        /// <summary>
        /// Each brace group without nested braces that contains '$' is evaluated over the bound
        /// variables and replaced with its first text or number; a failure, or a result with
        /// neither, leaves the group as written. "{$a + $b}" with 2 and 3 gives "5".
        /// </summary>
        private static string FormatMessageExpressions(string message, Dictionary<string, EvalValue> variables)
        {
            return Regex.Replace(message, @"\{([^{}]*\$[^{}]*)\}", match =>
            {
                var expression = match.Groups[1].Value.Trim();
                var value = new ExpressionParser(expression, variables).Parse();
                if (!value.Ok) return match.Value;
                if (value.Texts.Count > 0) return value.Texts[0];
                if (value.Numbers.Count > 0) return FormulaValidator.FormatDouble(value.Numbers[0]);
                return match.Value;
            });
        }
    }

    /// <summary>
    /// Facts of one variable grouped by open-dimension key, with the fallback and sequence mode.
    /// syntheticKeys are extra keys reported by Keys and HasFacts without facts of their own;
    /// CopyForName carries them over.
    /// </summary>
    private sealed class FactVariableBinding
    {
        private readonly Dictionary<string, List<FormulaFact>> factsByKey;
        private readonly EvalValue fallback;
        private readonly bool bindAsSequence;
        private readonly HashSet<string> syntheticKeys;

        public FactVariableBinding(string name, Dictionary<string, List<FormulaFact>> factsByKey, EvalValue fallback, bool bindAsSequence, IEnumerable<string>? syntheticKeys = null)
        {
            Name = name;
            this.factsByKey = factsByKey;
            this.fallback = fallback;
            this.bindAsSequence = bindAsSequence;
            this.syntheticKeys = (syntheticKeys ?? Array.Empty<string>()).ToHashSet(StringComparer.Ordinal);
        }

        public string Name { get; }
        /// <summary>
        /// Fact keys and synthetic keys together, each once.
        /// </summary>
        public IEnumerable<string> Keys => factsByKey.Keys.Concat(syntheticKeys).Distinct(StringComparer.Ordinal);
        public bool HasFacts => factsByKey.Count > 0 || syntheticKeys.Count > 0;
        /// <summary>
        /// Built with no facts and sequence mode on; ValuesForKey then always returns the fallback.
        /// </summary>
        public static FactVariableBinding Fallback(string name, EvalValue fallback) => new(name, new Dictionary<string, List<FormulaFact>>(), fallback, true);
        /// <summary>
        /// Copies the dictionary so RestrictKeys on a copy leaves the cached original untouched;
        /// the fact lists are shared, but RestrictKeys builds new ones rather than changing them.
        /// </summary>
        public FactVariableBinding CopyForName(string name) => new(name, new Dictionary<string, List<FormulaFact>>(factsByKey, StringComparer.Ordinal), fallback, bindAsSequence, syntheticKeys);
        public IEnumerable<string> DimensionKeys()
        {
            return factsByKey.Keys.SelectMany(FormulaValidator.DimensionsInKey).Distinct(StringComparer.Ordinal);
        }

        /// <summary>
        /// Rebuilds the map with every key cut down to the given dimensions; groups whose keys
        /// collapse to one key are merged. Keys X=1,Y=1 and X=1,Y=2 restricted to {X} become one
        /// key X=1 holding both groups' facts. An empty set turns every key into "".
        /// </summary>
        public void RestrictKeys(HashSet<string> dimensions)
        {
            if (factsByKey.Count == 0) return;
            var restricted = new Dictionary<string, List<FormulaFact>>(StringComparer.Ordinal);
            foreach (var entry in factsByKey)
            {
                var key = FormulaValidator.RestrictDimensionKey(entry.Key, dimensions);
                if (!restricted.TryGetValue(key, out var facts)) restricted[key] = facts = new List<FormulaFact>();
                facts.AddRange(entry.Value);
            }
            factsByKey.Clear();
            foreach (var entry in restricted) factsByKey[entry.Key] = entry.Value;
            var restrictedSynthetic = syntheticKeys.Select(k => FormulaValidator.RestrictDimensionKey(k, dimensions)).ToHashSet(StringComparer.Ordinal);
            syntheticKeys.Clear();
            foreach (var key in restrictedSynthetic) syntheticKeys.Add(key);
        }

        /// <summary>
        /// Combines the facts under the exact key with those under "", which apply to every key.
        /// Nothing found gives the fallback alone. Sequence mode gives one value holding all the
        /// facts; otherwise one value per fact, keyed facts first. Two keyed facts plus one "" fact
        /// yield three values in non-sequence mode.
        /// </summary>
        public List<EvalValue> ValuesForKey(string key)
        {
            factsByKey.TryGetValue(key, out var contextFacts);
            factsByKey.TryGetValue("", out var noOpenDimensionFacts);
            if (key.Length == 0)
            {
                // For key "" only the "" group is used, so those facts are not counted twice.
                noOpenDimensionFacts = contextFacts;
                contextFacts = null;
            }
            if (contextFacts is null && noOpenDimensionFacts is null) return new List<EvalValue> { fallback };
            if (bindAsSequence)
            {
                if (contextFacts is null) return new List<EvalValue> { EvalValue.FromFacts(noOpenDimensionFacts!) };
                if (noOpenDimensionFacts is null) return new List<EvalValue> { EvalValue.FromFacts(contextFacts) };
                return new List<EvalValue> { EvalValue.FromFacts(contextFacts.Concat(noOpenDimensionFacts)) };
            }
            var values = new List<EvalValue>((contextFacts?.Count ?? 0) + (noOpenDimensionFacts?.Count ?? 0));
            if (contextFacts is not null)
            {
                foreach (var fact in contextFacts) values.Add(EvalValue.FromFacts(new[] { fact }));
            }
            if (noOpenDimensionFacts is not null)
            {
                foreach (var fact in noOpenDimensionFacts) values.Add(EvalValue.FromFacts(new[] { fact }));
            }
            return values;
        }
    }

    /// <summary>
    /// Ok false marks a failed parse. Boolean says whether BoolValue is meaningful. Exists
    /// separates an empty sequence from a present value. FactCount is set on values read from
    /// facts.
    /// </summary>
    private sealed class EvalValue
    {
        public bool Ok { get; set; } = true;
        public bool Boolean { get; set; }
        public bool BoolValue { get; set; }
        public List<double> Numbers { get; set; } = new();
        public List<string> Texts { get; set; } = new();
        public bool Exists { get; set; }
        public int? FactCount { get; set; }

        public static EvalValue Invalid() => new () { Ok = false };
        public static EvalValue Bool(bool value) => new() { Boolean = true, BoolValue = value, Exists = true };
        /// <summary>
        /// Without explicit text the formatted number becomes the text, so Number(2.0) also carries
        /// text "2"; text comparisons and message formatting rely on that.
        /// </summary>
        public static EvalValue Number(double value, string text = "") => new() { Numbers = { value }, Texts = { text.Length == 0 ? FormulaValidator.FormatDouble(value) : text }, Exists = true };
        public static EvalValue Sequence(List<double> numbers, List<string> texts, bool exists) => new() { Numbers = numbers, Texts = texts, Exists = exists };
        /// <summary>
        /// Each fact can add one number (its value, when it parses as a finite float) and up to
        /// three texts; FactCount counts facts that gave at least one text. A numeric value
        /// therefore sits in both Numbers and Texts. With nothing at all the result is an empty,
        /// non-existing sequence.
        /// </summary>
        public static EvalValue FromFacts(IEnumerable<FormulaFact> facts)
        {
            var numbers = new List<double>();
            var texts = new List<string>();
            var count = 0;
            foreach (var fact in facts)
            {
                if (double.TryParse(fact.Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && NetCompat.IsFinite(n)) numbers.Add(n);
                var text = fact.Value.Trim(); if (text.Length > 0) texts.Add(text);
                if (fact.QNameValueRaw.Length > 0) texts.Add(fact.QNameValueRaw);
                if (fact.QNameValueKey.Length > 0) texts.Add(fact.QNameValueKey);
                if (text.Length > 0 || fact.QNameValueRaw.Length > 0 || fact.QNameValueKey.Length > 0) count++;
            }
            return numbers.Count == 0 && texts.Count == 0 ? Sequence(new List<double>(), new List<string>(), false) : new EvalValue { Numbers = numbers, Texts = texts, Exists = true, FactCount = count };
        }
    }

    /// <summary>
    /// Recursive-descent evaluator for a small XPath-like subset that computes while it parses, so
    /// there is no syntax tree and each method consumes text from pos. Precedence from low to high:
    /// if/then/else, or, and, one comparison, + and -, * and div, unary minus, primary. Errors come
    /// back as invalid values rather than exceptions, and text left after a complete expression is
    /// ignored.
    /// </summary>
    private sealed class ExpressionParser
    {
        private readonly string expression;
        private readonly Dictionary<string, EvalValue> variables;
        private int pos;

        public ExpressionParser(string expression, Dictionary<string, EvalValue> variables)
        {
            this.expression = expression;
            this.variables = variables;
        }

        public EvalValue Parse() => ParseIf();

        /// <summary>
        /// Both branches are parsed and evaluated before the condition picks one; an invalid
        /// condition counts as false and selects the else branch.
        /// </summary>
        private EvalValue ParseIf()
        {
            Skip();
            if (!MatchKeyword("if")) return ParseOr();
            if (!Match("(")) return EvalValue.Invalid();
            var condition = ParseIf();
            if (!Match(")") || !MatchKeyword("then")) return EvalValue.Invalid();
            var whenTrue = ParseIf();
            if (!MatchKeyword("else")) return EvalValue.Invalid();
            var whenFalse = ParseIf();
            return Truthy(condition) ? whenTrue : whenFalse;
        }

        /// <summary>
        /// The result is always a boolean once "or" appears; invalid operands count as false, so
        /// "$missing or true()" is true.
        /// </summary>
        private EvalValue ParseOr()
        {
            var left = ParseAnd();
            while (MatchKeyword("or"))
            {
                var right = ParseAnd();
                left = EvalValue.Bool(Truthy(left) || Truthy(right));
            }
            return left;
        }

        /// <summary>
        /// Same rules as ParseOr: invalid operands count as false and the result is always boolean.
        /// </summary>
        private EvalValue ParseAnd()
        {
            var left = ParseComparison();
            while (MatchKeyword("and"))
            {
                var right = ParseComparison();
                left = EvalValue.Bool(Truthy(left) && Truthy(right));
            }
            return left;
        }

        /// <summary>
        /// Symbols are tried with the longer ones first, so "!=" is not read as "!" and "&gt;=" not
        /// as "&gt;"; word operators must end at a name boundary. Only one comparison is read, so
        /// in "1 &lt; 2 &lt; 3" the trailing "&lt; 3" is left unparsed.
        /// </summary>
        private EvalValue ParseComparison()
        {
            var left = ParseAdd();
            foreach (var op in new[] { "!=", ">=", "<=", "=", ">", "<" })
            {
                if (Match(op))
                {
                    var right = ParseAdd();
                    return Compare(left, right, op);
                }
            }
            foreach (var op in new[] { "ne", "ge", "le", "eq", "gt", "lt" })
            {
                if (MatchKeyword(op))
                {
                    var right = ParseAdd();
                    return Compare(left, right, op);
                }
            }
            return left;
        }

        private EvalValue ParseAdd()
        {
            var value = ParseMul();
            while (true)
            {
                // Left-associative: "5 - 2 - 1" gives 2. A minus right after a name is read as
                // part of that name, so "$a-$b" looks up a variable "a-" while "$a - $b"
                // subtracts.
                if (Match("+")) value = Numeric(value, ParseMul(), (a, b) => a + b);
                else if (Match("-")) value = Numeric(value, ParseMul(), (a, b) => a - b);
                else return value;
            }
        }

        private EvalValue ParseMul()
        {
            var value = ParseUnary();
            while (true)
            {
                // div by zero yields NaN, which Numeric turns into an invalid value.
                if (Match("*")) value = Numeric(value, ParseUnary(), (a, b) => a * b);
                else if (MatchKeyword("div")) value = Numeric(value, ParseUnary(), (a, b) => b == 0 ? double.NaN : a / b);
                else return value;
            }
        }

        /// <summary>
        /// Negates only the first number, so a sequence loses its other members; an invalid operand
        /// stays invalid.
        /// </summary>
        private EvalValue ParseUnary()
        {
            Skip();
            if (Match("-"))
            {
                var value = ParseUnary();
                return value.Ok ? EvalValue.Number(-FirstNumber(value)) : EvalValue.Invalid();
            }
            return ParsePrimary();
        }

        /// <summary>
        /// "()" is the empty sequence, a parenthesised comma list is flattened into one sequence,
        /// "$name" is the bound value or invalid, then a number, a function call, true or false, or
        /// a quoted literal; anything else is invalid.
        /// </summary>
        private EvalValue ParsePrimary()
        {
            Skip();
            if (Match("("))
            {
                if (Match(")")) return EvalValue.Sequence(new List<double>(), new List<string>(), false);
                var value = ParseIf();
                // "(1, 2, 'a')" gives Numbers [1, 2] and Texts ["1", "2", "a"], and exists when
                // any member exists.
                if (Match(","))
                {
                    var numbers = new List<double>();
                    var texts = new List<string>();
                    var exists = value.Exists;
                    numbers.AddRange(value.Numbers);
                    texts.AddRange(value.Texts);
                    do
                    {
                        var next = ParseIf();
                        if (!next.Ok) return EvalValue.Invalid();
                        exists |= next.Exists;
                        numbers.AddRange(next.Numbers);
                        texts.AddRange(next.Texts);
                    }
                    while (Match(","));
                    value = EvalValue.Sequence(numbers, texts, exists);
                }
                Match(")");
                return value;
            }
            if (Match("$"))
            {
                var variableName = ReadName();
                return variables.TryGetValue(variableName, out var value) ? value : EvalValue.Invalid();
            }
            // Numbers are read before names, so "2x" reads 2 and leaves "x" for the caller.
            var number = ReadNumber();
            if (number.HasValue) return EvalValue.Number(number.Value);
            var name = ReadName();
            // A name directly followed by "(" is a function call; arguments are full expressions
            // separated by commas.
            if (name.Length > 0 && Match("("))
            {
                var args = new List<EvalValue>();
                if (!Match(")"))
                {
                    do { args.Add(ParseIf()); } while (Match(","));
                    Match(")");
                }
                return EvalFunction(name, args);
            }
            if (name.Length > 0)
            {
                if (name == "true") return EvalValue.Bool(true);
                if (name == "false") return EvalValue.Bool(false);
            }
            // An unterminated literal runs to the end of the expression.
            var literal = ReadLiteral();
            return literal is null ? EvalValue.Invalid() : EvalValue.Sequence(new List<double>(), new List<string> { literal }, true);
        }

        /// <summary>
        /// Any invalid argument makes the call invalid. Full names are matched first for the
        /// numeric comparison family, then the part after the first colon, so "fn:sum" and "sum"
        /// behave alike; an unknown name is invalid.
        /// </summary>
        private EvalValue EvalFunction(string name, List<EvalValue> args)
        {
            if (args.Any(a => !a.Ok)) return EvalValue.Invalid();
            var local = name.Contains(':') ? name[(name.IndexOf(':') + 1)..] : name;
            switch (name)
            {
                case "iaf:numeric-equal":
                case "cmf:numeric-equal":
                    if (args.Count is not (2 or 3)) return EvalValue.Invalid();
                    // The default tolerance is 1e-6; a third argument gives the tolerance, with
                    // its sign dropped.
                    var tolerance = args.Count == 3 ? Math.Abs(FirstNumber(args[2])) : 1e-6;
                    return EvalValue.Bool(Math.Abs(FirstNumber(args[0]) - FirstNumber(args[1])) <= tolerance);
                case "iaf:numeric-greater-equal-than":
                    return args.Count == 2 ? EvalValue.Bool(FirstNumber(args[0]) >= FirstNumber(args[1])) : EvalValue.Invalid();
                case "iaf:numeric-less-equal-than":
                    return args.Count == 2 ? EvalValue.Bool(FirstNumber(args[0]) <= FirstNumber(args[1])) : EvalValue.Invalid();
                case "iaf:numeric-greater-than":
                    return args.Count == 2 ? EvalValue.Bool(FirstNumber(args[0]) > FirstNumber(args[1])) : EvalValue.Invalid();
                case "iaf:numeric-less-than":
                    return args.Count == 2 ? EvalValue.Bool(FirstNumber(args[0]) < FirstNumber(args[1])) : EvalValue.Invalid();
                case "iaf:numeric-add":
                    return args.Count == 2 ? EvalValue.Number(FirstNumber(args[0]) + FirstNumber(args[1])) : EvalValue.Invalid();
                case "iaf:numeric-subtract":
                    return args.Count == 2 ? EvalValue.Number(FirstNumber(args[0]) - FirstNumber(args[1])) : EvalValue.Invalid();
                case "iaf:numeric-multiply":
                    return args.Count == 2 ? EvalValue.Number(FirstNumber(args[0]) * FirstNumber(args[1])) : EvalValue.Invalid();
                case "iaf:numeric-divide":
                    // A divisor smaller than 1e-10 in magnitude gives an invalid value rather than
                    // a huge or infinite result.
                    return args.Count == 2 && Math.Abs(FirstNumber(args[1])) >= 1e-10 ? EvalValue.Number(FirstNumber(args[0]) / FirstNumber(args[1])) : EvalValue.Invalid();
            }
            switch (local)
            {
                case "sum":
                    // Adds every number of every argument; with none the sum is 0 through
                    // DefaultIfEmpty, and max and min below also give 0.
                    return EvalValue.Number(args.SelectMany(a => a.Numbers).DefaultIfEmpty().Sum());
                case "max":
                    return EvalValue.Number(args.SelectMany(a => a.Numbers).DefaultIfEmpty().Max());
                case "min":
                    return EvalValue.Number(args.SelectMany(a => a.Numbers).DefaultIfEmpty().Min());
                case "abs":
                    return args.Count == 1 ? EvalValue.Number(Math.Abs(FirstNumber(args[0]))) : EvalValue.Invalid();
                case "empty":
                    // True when the argument does not exist, such as a variable bound to the "()"
                    // fallback.
                    return args.Count == 1 ? EvalValue.Bool(!args[0].Exists) : EvalValue.Invalid();
                case "exists":
                    // Only the first argument is looked at; with no arguments the result is false.
                    return EvalValue.Bool(args.Count > 0 && args[0].Exists);
                case "not":
                    return args.Count == 1 ? EvalValue.Bool(!Truthy(args[0])) : EvalValue.Invalid();
                case "true":
                    return args.Count == 0 ? EvalValue.Bool(true) : EvalValue.Invalid();
                case "false":
                    return args.Count == 0 ? EvalValue.Bool(false) : EvalValue.Invalid();
                case "number":
                    return args.Count > 0 ? EvalValue.Number(FirstNumber(args[0])) : EvalValue.Invalid();
                case "string":
                    return args.Count == 1 ? EvalValue.Sequence(new List<double>(), new List<string> { FirstText(args[0]) }, args[0].Exists) : EvalValue.Invalid();
                case "count":
                    // Counts the facts a value was read from, where a QName fact gives up to three
                    // texts. Other values count the longer of the number and text lists.
                    return args.Count == 1 ? EvalValue.Number(args[0].Exists ? args[0].FactCount ?? Math.Max(args[0].Numbers.Count, args[0].Texts.Count) : 0) : EvalValue.Invalid();
                case "concat":
                    // Joins the first text of each argument, numbers formatted by FormatDouble; an
                    // argument with neither adds nothing.
                    return EvalValue.Sequence(new List<double>(), new List<string> { string.Concat(args.Select(FirstText)) }, true);
                case "substring":
                    return Substring(args);
                case "matches":
                    // The pattern is converted by XsdPattern and matched anywhere in the text.
                    return args.Count >= 2 ? EvalValue.Bool(Regex.IsMatch(FirstText(args[0]), FormulaValidator.XsdPattern(FirstText(args[1])))) : EvalValue.Invalid();
                case "validate-checksum":
                    // Applies the LEI check to the first text of the argument.
                    return args.Count == 1 ? EvalValue.Bool(FormulaValidator.ValidateLei(FirstText(args[0]))) : EvalValue.Invalid();
                case "validate-isin":
                    return args.Count == 1 ? EvalValue.Bool(FormulaValidator.ValidateIsin(FirstText(args[0]))) : EvalValue.Invalid();
                case "local-name-from-QName":
                    return args.Count == 1 ? EvalValue.Sequence(new List<double>(), new List<string> { FormulaValidator.LocalNameFromQName(FirstText(args[0])) }, args[0].Exists) : EvalValue.Invalid();
                case "format-number":
                    return args.Count >= 1 ? EvalValue.Sequence(new List<double>(), new List<string> { FormulaValidator.FormatThousands(FirstNumber(args[0])) }, true) : EvalValue.Invalid();
                case "round-half-to-even":
                    if (args.Count < 1) return EvalValue.Invalid();
                    // A negative precision rounds to a power of ten: -2 rounds to hundreds.
                    var digits = args.Count > 1 ? (int)FirstNumber(args[1]) : 0;
                    // round-half-to-even(2.5) gives 2 and (1250, -2) gives 12.5 rounded to 12,
                    // times 100, so 1200. Positive precision is capped at 15 because Math.Round
                    // accepts no more digits than that.
                    return EvalValue.Number(digits < 0 ? Math.Round(FirstNumber(args[0]) / Math.Pow(10, -digits), MidpointRounding.ToEven) * Math.Pow(10, -digits) : Math.Round(FirstNumber(args[0]), Math.Min(digits, 15), MidpointRounding.ToEven));
                case "QName":
                    // One argument passes its first text through; two arguments build a key from
                    // the namespace and the part after the first colon of the second, so
                    // QName('U', 'p:Item') gives "U\nItem".
                    if (args.Count == 1 && args[0].Texts.Count > 0) return EvalValue.Sequence(new List<double>(), new List<string> { args[0].Texts[0] }, true);
                    if (args.Count == 2 && args[0].Texts.Count > 0 && args[1].Texts.Count > 0)
                    {
                        var localName = args[1].Texts[0].Contains(':') ? args[1].Texts[0].Split(':')[1] : args[1].Texts[0];
                        return EvalValue.Sequence(new List<double>(), new List<string> { FormulaValidator.QKey(args[0].Texts[0], localName) }, true);
                    }
                    return EvalValue.Invalid();
                default:
                    return EvalValue.Invalid();
            }
        }

        /// <summary>
        /// Start is 1-based and rounded, and values below 1 count as 1; the length is clamped to
        /// what remains. substring('abcdef', 2, 3) gives "bcd", and a start past the end gives "".
        /// </summary>
        private static EvalValue Substring(List<EvalValue> args)
        {
            if (args.Count is not (2 or 3)) return EvalValue.Invalid();
            var text = FirstText(args[0]);
            var start = Math.Max(1, (int)Math.Round(FirstNumber(args[1]))) - 1;
            if (start >= text.Length) return EvalValue.Sequence(new List<double>(), new List<string> { "" }, true);
            if (args.Count == 2) return EvalValue.Sequence(new List<double>(), new List<string> { text[start..] }, true);
            var count = Math.Max(0, (int)Math.Round(FirstNumber(args[2])));
            return EvalValue.Sequence(new List<double>(), new List<string> { text.Substring(start, Math.Min(count, text.Length - start)) }, true);
        }

        /// <summary>
        /// Uses the first number of each side, with empty meaning 0; a non-finite result, such as
        /// NaN from div by zero, becomes invalid.
        /// </summary>
        private static EvalValue Numeric(EvalValue left, EvalValue right, Func<double, double, double> op)
        {
            if (!left.Ok || !right.Ok) return EvalValue.Invalid();
            var value = op(FirstNumber(left), FirstNumber(right));
            return NetCompat.IsFinite(value) ? EvalValue.Number(value) : EvalValue.Invalid();
        }

        /// <summary>
        /// Text comparison is used only when neither side has numbers and at least one has texts:
        /// "=" holds if any pair of texts is equal, "!=" if none is, and ordering operators give
        /// false. Otherwise first numbers are compared, with "=" and "!=" using a 1e-6 tolerance,
        /// so 0.1 + 0.2 = 0.3 holds. A fact value "5" against '5' takes the numeric path, since the
        /// fact carries a number.
        /// </summary>
        private static EvalValue Compare(EvalValue left, EvalValue right, string op)
        {
            if (!left.Ok || !right.Ok) return EvalValue.Invalid();
            if (left.Numbers.Count == 0 && right.Numbers.Count == 0 && (left.Texts.Count > 0 || right.Texts.Count > 0))
            {
                var matches = left.Texts.Any(a => right.Texts.Any(b => a == b));
                return EvalValue.Bool(op is "=" or "eq" ? matches : op is "!=" or "ne" && !matches);
            }
            var a = FirstNumber(left);
            var b = FirstNumber(right);
            var result = op switch
            {
                "=" => Math.Abs(a - b) <= 1e-6,
                "eq" => Math.Abs(a - b) <= 1e-6,
                "!=" => Math.Abs(a - b) > 1e-6,
                "ne" => Math.Abs(a - b) > 1e-6,
                ">" => a > b,
                "gt" => a > b,
                ">=" => a >= b,
                "ge" => a >= b,
                "<" => a < b,
                "lt" => a < b,
                "<=" => a <= b,
                "le" => a <= b,
                _ => false,
            };
            return EvalValue.Bool(result);
        }

        /// <summary>
        /// Booleans give their value; numbers are true when any is further than 1e-6 from zero;
        /// otherwise an existing value with texts is true. Empty and invalid values are false.
        /// </summary>
        private bool Truthy(EvalValue value)
        {
            if (!value.Ok) return false;
            if (value.Boolean) return value.BoolValue;
            if (value.Numbers.Count > 0) return value.Numbers.Any(n => Math.Abs(n) > 1e-6);
            return value.Exists && value.Texts.Count > 0;
        }

        /// <summary>
        /// Matches the token literally at pos after whitespace, with no boundary check, so it suits
        /// symbols; words go through MatchKeyword.
        /// </summary>
        private bool Match(string token)
        {
            Skip();
            if (!expression.IndexOf(token, pos, StringComparison.Ordinal).Equals(pos)) return false;
            pos += token.Length;
            return true;
        }

        /// <summary>
        /// Checks the boundary only after the word: "or" does not match the start of "order", and
        /// "and-x" is rejected because '-' is a name character.
        /// </summary>
        private bool MatchKeyword(string token)
        {
            Skip();
            if (!expression.IndexOf(token, pos, StringComparison.Ordinal).Equals(pos)) return false;
            var end = pos + token.Length;
            if (end < expression.Length && (char.IsLetterOrDigit(expression[end]) || expression[end] is '-' or '.' or ':' or '_')) return false;
            pos = end;
            return true;
        }

        private void Skip()
        {
            while (pos < expression.Length && char.IsWhiteSpace(expression[pos])) pos++;
        }

        /// <summary>
        /// A name starts with a letter or '_' and may contain letters, digits, '-', '.', ':' and
        /// '_', so "iaf:numeric-equal" reads as one name.
        /// </summary>
        private string ReadName()
        {
            Skip();
            if (pos >= expression.Length || (!char.IsLetter(expression[pos]) && expression[pos] != '_')) return "";
            var start = pos;
            while (pos < expression.Length && (char.IsLetterOrDigit(expression[pos]) || expression[pos] is '-' or '.' or ':' or '_')) pos++;
            return expression[start..pos];
        }

        /// <summary>
        /// No escape handling: the first matching quote ends the literal.
        /// </summary>
        private string? ReadLiteral()
        {
            Skip();
            if (pos >= expression.Length || expression[pos] is not ('"' or '\'')) return null;
            var quote = expression[pos++];
            var start = pos;
            while (pos < expression.Length && expression[pos] != quote) pos++;
            var value = expression[start..Math.Min(pos, expression.Length)];
            if (pos < expression.Length) pos++;
            return value;
        }

        /// <summary>
        /// Reads digits and dots only; a leading minus is handled by ParseUnary, and there is no
        /// exponent form.
        /// </summary>
        private double? ReadNumber()
        {
            Skip();
            var start = pos;
            while (pos < expression.Length && (char.IsDigit(expression[pos]) || expression[pos] == '.')) pos++;
            return pos > start && double.TryParse(expression[start..pos], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;
        }
    }
}
