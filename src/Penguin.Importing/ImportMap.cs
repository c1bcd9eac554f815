/*
 * Turns an XBRL instance document into an XbrlImportMap and stores that map as JSON.
 * XbrlImportMapReader.Read takes namespaces, schema references, contexts, units, filing indicators
 * and facts from the document, fills in the standard prefixes, and records the file name and a
 * SHA-256 hash of the file's bytes. ImportMapSerializer writes the map as compact camelCase JSON
 * and reads it back, rejecting any version other than XbrlImportMap.CurrentVersion. The other
 * classes are plain property bags that the serializer turns into JSON and back. IXbrlImporter
 * pairs an ImportRequest with an ImportResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using ObbeRa;

namespace Penguin.Importing
{
    public static class ImportMapSerializer
    {
        /// <summary>
        /// The same options are used for both directions. Property matching stays case-sensitive by
        /// default, so JSON written with PascalCase keys would not fill the camelCase-mapped
        /// properties on read.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false,
        };

        public static string Serialize(XbrlImportMap map) => JsonSerializer.Serialize(map, Options);

        /// <summary>
        /// A non-empty document that is the JSON literal null throws the "empty" error. If the
        /// "version" key is missing, Version keeps its initializer value of CurrentVersion, so the
        /// check passes.
        /// </summary>
        public static XbrlImportMap Deserialize(string json)
        {
            var map = JsonSerializer.Deserialize<XbrlImportMap>(json, Options) ?? throw new InvalidOperationException("Penguin import metadata is empty.");
            if (map.Version != XbrlImportMap.CurrentVersion)
                throw new InvalidOperationException($"Unsupported Penguin import metadata version {map.Version}.");
            return map;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text, not a file, and upper-cases the hex. This makes it
        /// comparable with the SourceHashSha256 that Read stores.
        /// </summary>
        public static string Sha256Hex(string value)
            => NetCompat.Sha256Hex(Encoding.UTF8.GetBytes(value)).ToUpperInvariant();
    }

    public interface IXbrlImporter
    {
        ImportResult Import(ImportRequest request);
    }

    public sealed class ImportRequest
    {
        public string InputPath { get; set; } = "";
        public string OutputPath { get; set; } = "";
        public Action<PenguinProgress> ProgressCallback { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }

    public sealed class ImportResult
    {
        public bool Success { get; set; }
        public string OutputPath { get; set; } = "";
        public TimeSpan Elapsed { get; set; }
        public int FactsWritten { get; set; }
        public List<Diagnostic> Diagnostics { get; set; } = new();
    }

    /// <summary>
    /// Holds everything Read extracts, plus table and cell layout lists that Read leaves empty. The
    /// lists start out empty rather than null, so a JSON document that omits a key still gives an
    /// empty list.
    /// </summary>
    public sealed class XbrlImportMap
    {
        public const string Magic = "ObbeRaImportMap";
        /// <summary>
        /// Deserialize rejects any stored Version other than this value.
        /// </summary>
        public const int CurrentVersion = 1;

        public int Version { get; set; } = CurrentVersion;
        public bool IsTemplate { get; set; }
        /// <summary>
        /// Defaults to true, so JSON that omits this key reads back as true.
        /// </summary>
        public bool HideUnreportedTables { get; set; } = true;
        public string SourceFileName { get; set; } = "";
        public string SourceHashSha256 { get; set; } = "";
        public string Language { get; set; } = "";
        public TemplateMetadataInfo TemplateMetadata { get; set; } = new();
        public List<NamespaceDeclarationInfo> Namespaces { get; set; } = new();
        public List<string> SchemaRefs { get; set; } = new();
        public List<ContextInfoMap> Contexts { get; set; } = new();
        public List<UnitInfoMap> Units { get; set; } = new();
        public List<FilingIndicatorInfoMap> FilingIndicators { get; set; } = new();
        public List<FactInfoMap> Facts { get; set; } = new();
        public List<EnumSetInfoMap> EnumerationSets { get; set; } = new();
        public List<TableImportMap> Tables { get; set; } = new();
        public List<CellImportMap> Cells { get; set; } = new();
        public List<CellTemplateImportMap> CellTemplates { get; set; } = new();
        public List<DimensionValueInfoMap> DimensionValues { get; set; } = new();

        /// <summary>
        /// Rebuilt on every access and never serialized. ToDictionary throws if two facts share an
        /// Id. Read numbers facts 1, 2, 3 and so on, so that only happens with hand-edited or
        /// merged lists.
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, FactInfoMap> FactsById => Facts.ToDictionary(f => f.Id);
    }

    public sealed class TemplateMetadataInfo
    {
        public string Identifier { get; set; } = "";
        public string IdentifierScheme { get; set; } = "";
        public string ReferenceDate { get; set; } = "";
        public string PeriodStartDate { get; set; } = "";
        public string PeriodEndDate { get; set; } = "";
        public string ReportingCurrency { get; set; } = "";
    }

    public sealed class NamespaceDeclarationInfo
    {
        public string Prefix { get; set; } = "";
        public string NamespaceUri { get; set; } = "";
    }

    public sealed class QNameInfo
    {
        public string Raw { get; set; } = "";
        public string NamespaceUri { get; set; } = "";
        public string LocalName { get; set; } = "";
    }

    public sealed class ContextInfoMap
    {
        public string Id { get; set; } = "";
        public string EntityIdentifier { get; set; } = "";
        public string EntityScheme { get; set; } = "";
        public string Instant { get; set; } = "";
        public string StartDate { get; set; } = "";
        public string EndDate { get; set; } = "";
        public List<DimensionInfoMap> Dimensions { get; set; } = new();
    }

    public sealed class DimensionInfoMap
    {
        public QNameInfo Dimension { get; set; } = new();
        public QNameInfo Member { get; set; } = new();
        public QNameInfo TypedElement { get; set; } = new();
        public string TypedValue { get; set; } = "";
        public bool IsTyped { get; set; }
    }

    public sealed class UnitInfoMap
    {
        public string Id { get; set; } = "";
        public QNameInfo Measure { get; set; } = new();
    }

    public sealed class FilingIndicatorInfoMap
    {
        public string Value { get; set; } = "";
        public string ContextRef { get; set; } = "";
        /// <summary>
        /// Defaults to true, matching Read, which treats an indicator as filed unless its attribute
        /// says otherwise.
        /// </summary>
        public bool Filed { get; set; } = true;
    }

    public sealed class FactInfoMap
    {
        public int Id { get; set; }
        public QNameInfo QName { get; set; } = new();
        public string ContextRef { get; set; } = "";
        public string UnitRef { get; set; } = "";
        public string Decimals { get; set; } = "";
        public string Precision { get; set; } = "";
        public string Scale { get; set; } = "";
        public bool Nil { get; set; }
        public string Value { get; set; } = "";
    }

    public sealed class EnumSetInfoMap
    {
        public string Id { get; set; } = "";
        public List<EnumOptionInfoMap> Options { get; set; } = new();
    }

    public sealed class EnumOptionInfoMap
    {
        public string RawQName { get; set; } = "";
        public string Label { get; set; } = "";
    }

    public sealed class TableImportMap
    {
        public string Code { get; set; } = "";
        public string SheetName { get; set; } = "";
        public string ExcelTableName { get; set; } = "";
        public bool Reported { get; set; }
        public bool IsOpenRowTable { get; set; }
        public bool IsOpenColumnTable { get; set; }
        public bool IsOpenZTable { get; set; }
        public int HeaderRow { get; set; }
        public int LeafHeaderRow { get; set; }
        public int CodeHeaderRow { get; set; }
        public int FirstBodyRow { get; set; }
        public int LastBodyRow { get; set; }
        public int FirstDataColumn { get; set; }
        public int LastDataColumn { get; set; }
        public int RowHeaderColumns { get; set; }
        public bool HasRowCodes { get; set; }
        public int TemplateBodyRows { get; set; }
        public int TemplateDataColumns { get; set; }
    }

    public sealed class CellImportMap
    {
        public string SheetName { get; set; } = "";
        public string Address { get; set; } = "";
        public string TableCode { get; set; } = "";
        public int FactId { get; set; }
        public string EnumSetId { get; set; } = "";
        public string ValueKind { get; set; } = "";
    }

    public sealed class CellTemplateImportMap
    {
        public string SheetName { get; set; } = "";
        public string Address { get; set; } = "";
        public int RowIndex { get; set; }
        public int ColumnIndex { get; set; }
        public string TableCode { get; set; } = "";
        public int FactId { get; set; }
        public QNameInfo Concept { get; set; } = new();
        public string ConceptType { get; set; } = "";
        public string PeriodType { get; set; } = "";
        public string UnitRef { get; set; } = "";
        public string Decimals { get; set; } = "";
        public string Precision { get; set; } = "";
        public string Scale { get; set; } = "";
        public bool IsNumeric { get; set; }
        public bool IsMonetary { get; set; }
        public string EnumSetId { get; set; } = "";
        public string ValueKind { get; set; } = "";
        public List<TemplateDimensionInfoMap> Dimensions { get; set; } = new();
    }

    public sealed class TemplateDimensionInfoMap
    {
        public QNameInfo Dimension { get; set; } = new();
        public QNameInfo Member { get; set; } = new();
        public QNameInfo TypedElement { get; set; } = new();
        public string TypedValue { get; set; } = "";
        public bool IsTyped { get; set; }
        public int SourceIndex { get; set; }
        public int SourceRow { get; set; }
        public int SourceColumn { get; set; }
        public string Source { get; set; } = "";
        public bool OmitWhenDefault { get; set; }
    }

    public sealed class DimensionValueInfoMap
    {
        public QNameInfo Dimension { get; set; } = new();
        public QNameInfo Member { get; set; } = new();
        public string Label { get; set; } = "";
    }

    public sealed class ImportedFactValue
    {
        public CellTemplateImportMap Template { get; set; } = new();
        public string Value { get; set; } = "";
        public List<DimensionInfoMap> Dimensions { get; set; } = new();
    }

    /// <summary>
    /// Stateless. Each call to Read builds a new map from one file and shares nothing between
    /// calls.
    /// </summary>
    public static class XbrlImportMapReader
    {
        private const string XbrliNs = "http://www.xbrl.org/2003/instance";
        private const string LinkNs = "http://www.xbrl.org/2003/linkbase";
        private const string XlinkNs = "http://www.w3.org/1999/xlink";
        private const string XbrldiNs = "http://xbrl.org/2006/xbrldi";
        private const string FindNs = "http://www.eurofiling.info/xbrl/ext/filing-indicators";
        private const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";
        private const string Iso4217Ns = "http://www.xbrl.org/2003/iso4217";

        public static XbrlImportMap Read(string path)
        {
            // Whitespace is preserved, but every value read below is trimmed anyway. The hash
            // comes from a second read of the raw bytes, so it reflects the file exactly as
            // stored, not the parsed XML.
            var doc = XDocument.Load(path, LoadOptions.PreserveWhitespace);
            var root = doc.Root ?? throw new InvalidOperationException("XBRL document is empty.");
            var map = new XbrlImportMap
            {
                SourceFileName = Path.GetFileName(path),
                SourceHashSha256 = NetCompat.Sha256Hex(File.ReadAllBytes(path)).ToUpperInvariant(),
                Language = root.Attribute(XNamespace.Xml + "lang")?.Value ?? "",
            };
            // The document's own prefixes are recorded before the standard ones added at the end,
            // so a document prefix keeps its name and a clashing standard prefix is the one that
            // gets renamed.
            AddNamespaces(map, root);

            // Only direct children of the root are scanned. The xlink-qualified href is preferred,
            // with an unqualified href as a fallback, and references with no href are dropped.
            foreach (var schemaRef in root.Elements().Where(e => e.Name.NamespaceName == LinkNs && e.Name.LocalName == "schemaRef"))
            {
                var href = schemaRef.Attribute(XName.Get("href", XlinkNs))?.Value ?? schemaRef.Attribute("href")?.Value ?? "";
                if (href.Length > 0)
                    map.SchemaRefs.Add(href);
            }

            // Only contexts that are direct children of the root are read. Entity and period
            // values come from the first matching descendant, and a missing one becomes an empty
            // string.
            foreach (var context in root.Elements(XName.Get("context", XbrliNs)))
            {
                var entry = new ContextInfoMap { Id = context.Attribute("id")?.Value ?? "" };
                var identifier = context.Descendants(XName.Get("identifier", XbrliNs)).FirstOrDefault();
                if (identifier is not null)
                {
                    entry.EntityIdentifier = identifier.Value.Trim();
                    entry.EntityScheme = identifier.Attribute("scheme")?.Value ?? "";
                }
                entry.Instant = context.Descendants(XName.Get("instant", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? "";
                entry.StartDate = context.Descendants(XName.Get("startDate", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? "";
                entry.EndDate = context.Descendants(XName.Get("endDate", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? "";
                // All explicit members are added before all typed members. The Dimensions list is
                // therefore grouped by kind, not kept in document order.
                foreach (var member in context.Descendants(XName.Get("explicitMember", XbrldiNs)))
                {
                    entry.Dimensions.Add(new DimensionInfoMap
                    {
                        Dimension = ResolveQName(member, member.Attribute("dimension")?.Value ?? ""),
                        Member = ResolveQName(member, member.Value.Trim()),
                    });
                }
                foreach (var typed in context.Descendants(XName.Get("typedMember", XbrldiNs)))
                {
                    // The typed value normally comes from the member's first child element. If
                    // there is no child element, the typedMember's own trimmed text is used and
                    // TypedElement stays empty.
                    var value = typed.Elements().FirstOrDefault();
                    entry.Dimensions.Add(new DimensionInfoMap
                    {
                        Dimension = ResolveQName(typed, typed.Attribute("dimension")?.Value ?? ""),
                        IsTyped = true,
                        TypedElement = value is null ? new QNameInfo() : ElementQName(value),
                        TypedValue = value?.Value.Trim() ?? typed.Value.Trim(),
                    });
                }
                // A context without an id cannot be referenced by a fact, so it is dropped.
                if (entry.Id.Length > 0)
                    map.Contexts.Add(entry);
            }

            foreach (var unit in root.Elements(XName.Get("unit", XbrliNs)))
            {
                // Only the first measure descendant is kept. A unit with several measures is
                // reduced to the first one in document order.
                var measure = unit.Descendants(XName.Get("measure", XbrliNs)).FirstOrDefault();
                var entry = new UnitInfoMap
                {
                    Id = unit.Attribute("id")?.Value ?? "",
                    Measure = measure is null ? new QNameInfo() : ResolveQName(measure, measure.Value.Trim()),
                };
                if (entry.Id.Length > 0)
                    map.Units.Add(entry);
            }

            // Unlike contexts and units, indicators are found at any depth in the document.
            foreach (var indicator in root.Descendants().Where(e => e.Name.LocalName == "filingIndicator" && e.Name.NamespaceName == FindNs))
            {
                // The namespaced filed attribute wins over an unqualified one, and a missing
                // attribute counts as "true". Only the exact strings "false" and "0" give Filed =
                // false. For example, "False" or "no" still mean filed.
                var filed = indicator.Attribute(XName.Get("filed", FindNs))?.Value ?? indicator.Attribute("filed")?.Value ?? "true";
                map.FilingIndicators.Add(new FilingIndicatorInfoMap
                {
                    ContextRef = indicator.Attribute("contextRef")?.Value ?? "",
                    Value = indicator.Value.Trim(),
                    Filed = !(filed == "false" || filed == "0"),
                });
            }

            // Children in these structural namespaces are never facts. Children with no namespace
            // are excluded by the Length check below.
            var skipNamespaces = new HashSet<string>(StringComparer.Ordinal) { XbrliNs, LinkNs, FindNs, XbrldiNs };
            // Ids start at 1 and are given only to elements that become facts, so they run without
            // gaps in document order.
            int factId = 1;
            foreach (var element in root.Elements().Where(e => e.Name.NamespaceName.Length > 0 && !skipNamespaces.Contains(e.Name.NamespaceName)))
            {
                var contextRef = element.Attribute("contextRef")?.Value ?? "";
                // Elements without a contextRef are skipped and do not use up an id.
                if (contextRef.Length == 0)
                    continue;
                // The fact value is the trimmed concatenated text of the element and all of its
                // descendants.
                map.Facts.Add(new FactInfoMap
                {
                    Id = factId++,
                    QName = ElementQName(element),
                    ContextRef = contextRef,
                    UnitRef = element.Attribute("unitRef")?.Value ?? "",
                    Decimals = element.Attribute("decimals")?.Value ?? "",
                    Precision = element.Attribute("precision")?.Value ?? "",
                    Scale = element.Attribute("scale")?.Value ?? "",
                    Nil = (element.Attribute(XName.Get("nil", XsiNs))?.Value ?? "") is "true" or "1",
                    Value = element.Value.Trim(),
                });
            }

            // These are added after the document's declarations. If a document used "xbrli" for
            // another URI, this call stores the XBRL instance namespace as "xbrli2".
            EnsureNamespace(map, "xbrli", XbrliNs);
            EnsureNamespace(map, "link", LinkNs);
            EnsureNamespace(map, "xlink", XlinkNs);
            EnsureNamespace(map, "xbrldi", XbrldiNs);
            EnsureNamespace(map, "find", FindNs);
            EnsureNamespace(map, "xsi", XsiNs);
            EnsureNamespace(map, "iso4217", Iso4217Ns);
            return map;
        }

        /// <summary>
        /// Declarations are collected from every element, not just the root, in document order. The
        /// first URI seen for a prefix keeps that prefix.
        /// </summary>
        private static void AddNamespaces(XbrlImportMap map, XElement root)
        {
            foreach (var element in root.DescendantsAndSelf())
            {
                foreach (var attr in element.Attributes().Where(a => a.IsNamespaceDeclaration))
                {
                    // A default namespace declaration has the local name "xmlns" and is recorded
                    // with an empty prefix.
                    var prefix = attr.Name.LocalName == "xmlns" ? "" : attr.Name.LocalName;
                    EnsureNamespace(map, prefix, attr.Value);
                }
            }
        }

        /// <summary>
        /// Blank URIs are ignored, and an identical prefix and URI pair is not added twice. The
        /// check does not look for the URI under other prefixes, so one URI can end up stored under
        /// two prefixes.
        /// </summary>
        private static void EnsureNamespace(XbrlImportMap map, string prefix, string ns)
        {
            if (string.IsNullOrWhiteSpace(ns))
                return;
            if (map.Namespaces.Any(n => n.Prefix == prefix && n.NamespaceUri == ns))
                return;
            if (map.Namespaces.Any(n => n.Prefix == prefix && n.NamespaceUri != ns))
                prefix = UniquePrefix(map, prefix.Length == 0 ? "ns" : prefix);
            map.Namespaces.Add(new NamespaceDeclarationInfo { Prefix = prefix, NamespaceUri = ns });
        }

        /// <summary>
        /// Tries the base prefix first, then adds 2, 3 and so on. For example, if "find" and
        /// "find2" are taken, the result is "find3".
        /// </summary>
        private static string UniquePrefix(XbrlImportMap map, string basePrefix)
        {
            int suffix = 2;
            string prefix = basePrefix;
            while (map.Namespaces.Any(n => n.Prefix == prefix))
            {
                prefix = basePrefix + suffix.ToString(System.Globalization.CultureInfo.InvariantCulture);
                suffix++;
            }
            return prefix;
        }

        private static QNameInfo ElementQName(XElement element)
        {
            // Uses whatever prefix is in scope at the element. With no prefix, or only a default
            // namespace, Raw is just the local name, while NamespaceUri still holds the full URI.
            var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);
            return new QNameInfo
            {
                Raw = string.IsNullOrEmpty(prefix) ? element.Name.LocalName : prefix + ":" + element.Name.LocalName,
                NamespaceUri = element.Name.NamespaceName,
                LocalName = element.Name.LocalName,
            };
        }

        /// <summary>
        /// Resolves a QName written as text, such as a dimension attribute or member content,
        /// against the declarations in scope at the given element.
        /// </summary>
        private static QNameInfo ResolveQName(XElement element, string raw)
        {
            raw = raw.Trim();
            if (raw.Length == 0)
                return new QNameInfo();
            // The text is split at the first colon only. For example, "p:a:b" gives prefix "p" and
            // local name "a:b".
            var pieces = raw.Split(new[] { ':' }, 2);
            var prefix = pieces.Length == 2 ? pieces[0] : "";
            var local = pieces.Length == 2 ? pieces[1] : pieces[0];
            // An undeclared prefix gives null and so an empty NamespaceUri. An unprefixed name
            // takes the default namespace in scope, which is empty when none is declared. Raw
            // keeps the trimmed text as written.
            var ns = pieces.Length == 2 ? element.GetNamespaceOfPrefix(prefix) : element.GetDefaultNamespace();
            return new QNameInfo { Raw = raw, NamespaceUri = ns?.NamespaceName ?? "", LocalName = local };
        }
    }
}
