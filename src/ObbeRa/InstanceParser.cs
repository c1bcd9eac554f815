/*
 * Loads an XBRL instance once into plain lists and dictionaries that a validator can query without
 * the XML tree. Parse makes fixed passes over the root: schemaRefs, contexts with their dimension
 * members, units, filing indicators at any depth, and finally every child outside the
 * infrastructure namespaces as a fact. Resolve turns prefixed names into namespace and local name
 * pairs using the prefixes in scope at an element, and Key folds those pairs into
 * CoreValidator.QNameKey strings. ValidationSchemaCollector walks a taxonomy store breadth-first
 * from the entrypoints to find the schemas that hold linkbaseRefs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace ObbeRa;

/// <summary>
/// What the validator reads from an XBRL instance. Dimension and member keys use the
/// "namespace\nlocal" form of CoreValidator.QNameKey.
/// </summary>
public sealed class InstanceData
{
    /// <summary>
    /// Parse adds to this list only when the file cannot be read or parsed.
    /// </summary>
    public List<Diagnostic> Diagnostics { get; } = new();
    public List<string> SchemaRefs { get; } = new();
    /// <summary>
    /// Keyed by id with ordinal comparison: a later context with the same id replaces the earlier
    /// one, and contexts without an id are not stored.
    /// </summary>
    public Dictionary<string, InstanceContext> Contexts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, InstanceUnit> Units { get; } = new(StringComparer.Ordinal);
    public List<InstanceFact> Facts { get; } = new();
    public List<InstanceFilingIndicator> FilingIndicators { get; } = new();
    /// <summary>
    /// ExplicitDimensions and ExplicitMembers run in parallel, with entry i of each taken from the
    /// same explicitMember element. They keep every occurrence, duplicates included.
    /// </summary>
    public List<InstanceQName> ExplicitDimensions { get; } = new();
    public List<InstanceQName> TypedDimensions { get; } = new();
    public List<InstanceQName> ExplicitMembers { get; } = new();
}

/// <summary>
/// NamespaceUri is empty when the prefix is not in scope. Line is the line of the element the name
/// was resolved at.
/// </summary>
public sealed class InstanceQName
{
    public string Raw { get; set; } = "";
    public string NamespaceUri { get; set; } = "";
    public string LocalName { get; set; } = "";
    public int Line { get; set; }
}

public sealed class InstanceContext
{
    public string Id { get; set; } = "";
    public string Identifier { get; set; } = "";
    public string IdentifierScheme { get; set; } = "";
    public string Instant { get; set; } = "";
    public string StartDate { get; set; } = "";
    public string EndDate { get; set; } = "";
    public int Line { get; set; }
    /// <summary>
    /// Maps a dimension key to an explicit member key or to a typed member's trimmed text. A
    /// dimension repeated in one context keeps its last value.
    /// </summary>
    public Dictionary<string, string> Dimensions { get; } = new(StringComparer.Ordinal);
}

public sealed class InstanceUnit
{
    public string Id { get; set; } = "";
    public int Line { get; set; }
    /// <summary>
    /// A unit without a measure element gets an empty name carrying the unit's line.
    /// </summary>
    public InstanceQName Measure { get; set; } = new();
}

public sealed class InstanceFact
{
    public string QName { get; set; } = "";
    public string NamespaceUri { get; set; } = "";
    public string LocalName { get; set; } = "";
    public string ContextRef { get; set; } = "";
    public string UnitRef { get; set; } = "";
    public string Decimals { get; set; } = "";
    public string Precision { get; set; } = "";
    public string Value { get; set; } = "";
    public bool Nil { get; set; }
    public int Line { get; set; }
    /// <summary>
    /// True only when the value had a prefix that resolved to a namespace.
    /// </summary>
    public bool HasQNameValue { get; set; }
    public InstanceQName QNameValue { get; set; } = new();
}

public sealed class InstanceFilingIndicator
{
    public string Value { get; set; } = "";
    public string ContextRef { get; set; } = "";
    /// <summary>
    /// Stays true unless the filed attribute is exactly "false" or "0" after trimming.
    /// </summary>
    public bool Filed { get; set; } = true;
}

public static class InstanceParser
{
    private const string XbrliNs = "http://www.xbrl.org/2003/instance";
    private const string LinkNs = "http://www.xbrl.org/2003/linkbase";
    private const string XlinkNs = "http://www.w3.org/1999/xlink";
    private const string XbrldiNs = "http://xbrl.org/2006/xbrldi";
    private const string FindNs = "http://www.eurofiling.info/xbrl/ext/filing-indicators";
    private const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>
    /// A file that is missing or not well-formed XML gives an empty instance with one error
    /// diagnostic, located where the XML parser stopped.
    /// </summary>
    public static InstanceData Parse(string instancePath)
    {
        var data = new InstanceData();
        XDocument document;
        try
        {
            // SetLineInfo is needed for Line() to read positions; without it every line would be
            // 0.
            document = XDocument.Load(instancePath, LoadOptions.SetLineInfo);
        }
        catch (XmlException ex)
        {
            // XmlException carries the line and position where parsing stopped. The read errors
            // below carry no position, so they keep 0 and 0.
            Diagnostics.Add(data.Diagnostics, Severity.Error, "xbrl.parse", ex.Message, ex.LineNumber, ex.LinePosition);
            return data;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Add(data.Diagnostics, Severity.Error, "xbrl.read", ex.Message);
            return data;
        }

        // A document that loads without an exception has a root element.
        var root = document.Root!;

        // Only direct children of the root are read, and empty hrefs are skipped.
        foreach (var schemaRef in root.Elements(XName.Get("schemaRef", LinkNs)))
        {
            var href = schemaRef.Attribute(XName.Get("href", XlinkNs))?.Value.Trim() ?? "";
            if (href.Length > 0) data.SchemaRefs.Add(href);
        }

        foreach (var element in root.Elements(XName.Get("context", XbrliNs)))
        {
            var context = new InstanceContext { Id = element.Attribute("id")?.Value ?? "", Line = Line(element) };
            // The first identifier among the context's descendants is used; a missing one leaves
            // both fields empty.
            var identifier = element.Descendants(XName.Get("identifier", XbrliNs)).FirstOrDefault();
            context.Identifier = identifier?.Value.Trim() ?? "";
            context.IdentifierScheme = identifier?.Attribute("scheme")?.Value ?? "";
            // All three period fields are read, so a duration context leaves Instant empty and an
            // instant context leaves the dates empty.
            context.Instant = element.Descendants(XName.Get("instant", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? "";
            context.StartDate = element.Descendants(XName.Get("startDate", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? "";
            context.EndDate = element.Descendants(XName.Get("endDate", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? "";
            foreach (var member in element.Descendants(XName.Get("explicitMember", XbrldiNs)))
            {
                var dimension = Resolve(member, member.Attribute("dimension")?.Value ?? "");
                // The member's text is a QName resolved against the prefixes in scope at the
                // member element itself.
                var value = Resolve(member, member.Value);
                data.ExplicitDimensions.Add(dimension);
                data.ExplicitMembers.Add(value);
                context.Dimensions[Key(dimension)] = Key(value);
            }
            foreach (var member in element.Descendants(XName.Get("typedMember", XbrldiNs)))
            {
                var dimension = Resolve(member, member.Attribute("dimension")?.Value ?? "");
                data.TypedDimensions.Add(dimension);
                // Typed members store their full text content, trimmed, instead of a resolved
                // name.
                context.Dimensions[Key(dimension)] = member.Value.Trim();
            }
            if (context.Id.Length > 0) data.Contexts[context.Id] = context;
        }

        foreach (var element in root.Elements(XName.Get("unit", XbrliNs)))
        {
            var measure = element.Descendants(XName.Get("measure", XbrliNs)).FirstOrDefault();
            var unit = new InstanceUnit
            {
                Id = element.Attribute("id")?.Value ?? "",
                Line = Line(element),
                Measure = measure is null ? new InstanceQName { Line = Line(element) } : Resolve(measure, measure.Value)
            };
            if (unit.Id.Length > 0) data.Units[unit.Id] = unit;
        }

        // Descendants rather than Elements, so indicators inside a wrapper element are found too.
        foreach (var element in root.Descendants(XName.Get("filingIndicator", FindNs)))
        {
            // The namespaced attribute wins over the unqualified one, and the default is "true".
            // The comparison is case-sensitive: " false " gives false, but "FALSE" stays filed.
            var filed = element.Attribute(XName.Get("filed", FindNs))?.Value ?? element.Attribute("filed")?.Value ?? "true";
            data.FilingIndicators.Add(new InstanceFilingIndicator
            {
                Value = element.Value.Trim(),
                ContextRef = element.Attribute("contextRef")?.Value ?? "",
                Filed = filed.Trim() is not ("false" or "0")
            });
        }

        var infrastructure = new HashSet<string>(StringComparer.Ordinal) { XbrliNs, LinkNs, XbrldiNs, FindNs };
        // Every other direct child of the root becomes a fact, so the wrapper of the filing
        // indicators is not taken as one.
        foreach (var element in root.Elements().Where(e => !infrastructure.Contains(e.Name.NamespaceName)))
        {
            // For a name in the default namespace the prefix is null or empty, and QName is then
            // the local name alone.
            var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);
            var value = element.Value.Trim();
            var fact = new InstanceFact
            {
                QName = string.IsNullOrEmpty(prefix) ? element.Name.LocalName : prefix + ":" + element.Name.LocalName,
                NamespaceUri = element.Name.NamespaceName,
                LocalName = element.Name.LocalName,
                ContextRef = element.Attribute("contextRef")?.Value ?? "",
                UnitRef = element.Attribute("unitRef")?.Value ?? "",
                Decimals = element.Attribute("decimals")?.Value ?? "",
                Precision = element.Attribute("precision")?.Value ?? "",
                Value = value,
                Nil = (element.Attribute(XName.Get("nil", XsiNs))?.Value.Trim() ?? "") is "true" or "1",
                Line = Line(element)
            };
            // A value of the form prefix:local whose prefix is in scope is a QName value, as
            // enumeration facts carry.
            var colon = value.IndexOf(':');
            // Worked cases: "dim:A" passes and is resolved; "2020-01" has no colon; a value
            // containing "/" or a space is skipped; ":x" has its colon at 0 and is skipped.
            if (colon > 0 && value.IndexOfAny([' ', '/']) < 0)
            {
                var qname = Resolve(element, value);
                // An unbound prefix leaves the namespace empty, so text such as "12:30" with no
                // "12" prefix declared stays a plain value.
                if (qname.NamespaceUri.Length > 0)
                {
                    fact.HasQNameValue = true;
                    fact.QNameValue = qname;
                }
            }
            data.Facts.Add(fact);
        }

        return data;
    }

    private static string Key(InstanceQName qname) => CoreValidator.QNameKey(qname.NamespaceUri, qname.LocalName);

    /// <summary>
    /// With no colon the element's default namespace is used, whose name is empty when none is
    /// declared. An undeclared prefix gives null and so an empty NamespaceUri. For example, "dim:A"
    /// with dim bound in scope gives dim's namespace and local name "A".
    /// </summary>
    private static InstanceQName Resolve(XElement scope, string raw)
    {
        raw = raw.Trim();
        var colon = raw.IndexOf(':');
        var prefix = colon < 0 ? "" : raw.Substring(0, colon);
        var ns = colon < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(prefix);
        return new InstanceQName
        {
            Raw = raw,
            NamespaceUri = ns?.NamespaceName ?? "",
            LocalName = colon < 0 ? raw : raw.Substring(colon + 1),
            Line = Line(scope)
        };
    }

    /// <summary>
    /// XElement implements IXmlLineInfo; the number is 0 when the document was loaded without line
    /// info.
    /// </summary>
    private static int Line(XElement element) => ((IXmlLineInfo)element).LineNumber;
}

/// <summary>
/// Finds the schemas whose linkbaseRefs carry the validation rules of the entrypoints: the
/// entrypoint schemas and every schema they import, followed inside the loaded packages.
/// </summary>
internal static class ValidationSchemaCollector
{
    /// <summary>
    /// The result keeps the order in which schemas are first reached. The seen set makes cyclic or
    /// repeated imports finish after one visit each.
    /// </summary>
    public static IReadOnlyList<TaxonomyStore.ResolvedDocument> Collect(TaxonomyStore store, List<string> entrypoints, ValidationOptions options)
    {
        var result = new List<TaxonomyStore.ResolvedDocument>();
        var seen = new HashSet<TaxonomyStore.ResolvedDocument>();
        // Entrypoints the store cannot resolve are dropped.
        var pending = new Queue<TaxonomyStore.ResolvedDocument>(entrypoints.Select(store.ResolveUrl).Where(d => d is not null)!);
        while (pending.Count > 0)
        {
            options.CancellationToken.ThrowIfCancellationRequested();
            var schema = pending.Dequeue();
            if (!seen.Add(schema)) continue;
            var hasLinkbaseRefs = false;
            // Each schema's text is read in full and scanned as a stream, with reader settings
            // from XmlTaxonomyParsers.
            using var reader = XmlReader.Create(new StringReader(store.ReadText(schema)), XmlTaxonomyParsers.ReaderSettings());
            while (reader.Read())
            {
                if (reader.NodeType != XmlNodeType.Element) continue;
                // Matched on local name only, in any namespace.
                if (reader.LocalName == "linkbaseRef")
                {
                    hasLinkbaseRefs = true;
                }
                else if (reader.LocalName == "import" && reader.GetAttribute("schemaLocation") is { Length: > 0 } location)
                {
                    // Locations resolve relative to the importing schema; an import that does not
                    // resolve is skipped.
                    var imported = store.ResolveRelative(schema, location);
                    if (imported is not null) pending.Enqueue(imported);
                }
            }
            // A schema without linkbaseRefs still has its imports followed but is not returned.
            if (hasLinkbaseRefs) result.Add(schema);
        }
        return result;
    }
}
