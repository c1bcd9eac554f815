using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using ObbeRa;

namespace Penguin.Rendering;

/// <summary>
/// The facts, contexts, units and filing indicators of an XBRL instance, keyed the way the layout
/// engine matches them: concepts, dimensions and members by Clark name.
/// </summary>
internal sealed class RenderInstance
{
    private const string XbrliNs = "http://www.xbrl.org/2003/instance";
    private const string LinkNs = "http://www.xbrl.org/2003/linkbase";
    private const string XlinkNs = "http://www.w3.org/1999/xlink";
    private const string XbrldiNs = "http://xbrl.org/2006/xbrldi";
    private const string FindNs = "http://www.eurofiling.info/xbrl/ext/filing-indicators";

    public string SchemaRef { get; set; } = "";
    public string Hashcode { get; set; } = "";
    public string Language { get; set; } = "";
    public List<RenderFact> Facts { get; } = new();
    public Dictionary<string, RenderContext> Contexts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, RenderUnit> Units { get; } = new(StringComparer.Ordinal);
    public List<RenderFilingIndicator> FilingIndicators { get; } = new();

    /// <summary>
    /// An unreadable instance gives an empty one and an error diagnostic.
    /// </summary>
    public static RenderInstance Parse(string instancePath, List<Diagnostic> diagnostics)
    {
        var instance = new RenderInstance();
        XElement root;
        try
        {
            var bytes = File.ReadAllBytes(instancePath);
            instance.Hashcode = NetCompat.Sha256Hex(bytes).ToUpperInvariant();
            using var stream = new MemoryStream(bytes);
            root = XDocument.Load(stream).Root!;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            diagnostics.Add(new Diagnostic { Severity = Severity.Error, Code = "render.instance", Message = ex.Message, File = instancePath });
            return instance;
        }

        instance.Language = root.Attribute(XNamespace.Xml + "lang")?.Value ?? "";
        instance.SchemaRef = root.Elements(XName.Get("schemaRef", LinkNs))
            .Select(e => e.Attribute(XName.Get("href", XlinkNs))?.Value.Trim() ?? "")
            .FirstOrDefault(href => href.Length > 0) ?? "";

        foreach (var element in root.Elements(XName.Get("context", XbrliNs)))
        {
            var identifier = element.Descendants(XName.Get("identifier", XbrliNs)).FirstOrDefault();
            var context = new RenderContext
            {
                EntityIdentifier = identifier?.Value.Trim() ?? "",
                EntityScheme = identifier?.Attribute("scheme")?.Value ?? "",
                PeriodInstant = element.Descendants(XName.Get("instant", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? "",
                PeriodStart = element.Descendants(XName.Get("startDate", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? "",
                PeriodEnd = element.Descendants(XName.Get("endDate", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? ""
            };
            foreach (var member in element.Descendants(XName.Get("explicitMember", XbrldiNs)))
            {
                var raw = member.Value.Trim();
                context.Dimensions[ClarkOf(member, member.Attribute("dimension")?.Value ?? "")] = new RenderDimensionValue { Member = raw, MemberClark = ClarkOf(member, raw) };
            }
            foreach (var member in element.Descendants(XName.Get("typedMember", XbrldiNs)))
            {
                context.Dimensions[ClarkOf(member, member.Attribute("dimension")?.Value ?? "")] = new RenderDimensionValue { TypedValue = member.Value.Trim() };
            }
            var id = element.Attribute("id")?.Value ?? "";
            if (id.Length > 0) instance.Contexts[id] = context;
        }

        foreach (var element in root.Elements(XName.Get("unit", XbrliNs)))
        {
            var measure = element.Descendants(XName.Get("measure", XbrliNs)).FirstOrDefault()?.Value.Trim() ?? "";
            var id = element.Attribute("id")?.Value ?? "";
            if (id.Length == 0) continue;
            instance.Units[id] = new RenderUnit
            {
                Id = id,
                Measure = measure,
                Currency = measure.StartsWith("iso4217:", StringComparison.OrdinalIgnoreCase) ? measure.Substring("iso4217:".Length) : ""
            };
        }

        foreach (var element in root.Descendants(XName.Get("filingIndicator", FindNs)))
        {
            var filed = element.Attribute(XName.Get("filed", FindNs))?.Value ?? element.Attribute("filed")?.Value ?? "true";
            instance.FilingIndicators.Add(new RenderFilingIndicator { Code = element.Value.Trim(), Filed = filed.Trim() is not ("false" or "0") });
        }

        var infrastructure = new HashSet<string>(StringComparer.Ordinal) { XbrliNs, LinkNs, XbrldiNs, FindNs };
        foreach (var element in root.Elements().Where(e => !infrastructure.Contains(e.Name.NamespaceName)))
        {
            var contextRef = element.Attribute("contextRef")?.Value ?? "";
            if (contextRef.Length == 0) continue;
            var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);
            instance.Facts.Add(new RenderFact
            {
                QName = string.IsNullOrEmpty(prefix) ? element.Name.LocalName : prefix + ":" + element.Name.LocalName,
                QNameClark = RenderNameUtils.Clark(element.Name.NamespaceName, element.Name.LocalName),
                LocalName = element.Name.LocalName,
                ContextRef = contextRef,
                UnitRef = element.Attribute("unitRef")?.Value ?? "",
                Decimals = element.Attribute("decimals")?.Value,
                Precision = element.Attribute("precision")?.Value,
                Scale = element.Attribute("scale")?.Value,
                Value = element.Value.Trim()
            });
        }

        return instance;
    }

    private static string ClarkOf(XElement scope, string qname)
    {
        qname = qname.Trim();
        var colon = qname.IndexOf(':');
        var ns = colon < 0 ? scope.GetDefaultNamespace() : scope.GetNamespaceOfPrefix(qname.Substring(0, colon));
        return ns is null ? qname : RenderNameUtils.Clark(ns.NamespaceName, qname.Substring(colon + 1));
    }
}

internal sealed class RenderFact
{
    public string QName { get; set; } = "";
    public string QNameClark { get; set; } = "";
    public string LocalName { get; set; } = "";
    public string ContextRef { get; set; } = "";
    public string UnitRef { get; set; } = "";
    public string? Decimals { get; set; }
    public string? Precision { get; set; }
    public string? Scale { get; set; }
    public string Value { get; set; } = "";
}

internal sealed class RenderContext
{
    public string EntityIdentifier { get; set; } = "";
    public string EntityScheme { get; set; } = "";
    public string PeriodInstant { get; set; } = "";
    public string PeriodStart { get; set; } = "";
    public string PeriodEnd { get; set; } = "";
    /// <summary>Keyed by the dimension's Clark name.</summary>
    public Dictionary<string, RenderDimensionValue> Dimensions { get; } = new(StringComparer.Ordinal);
}

/// <summary>An explicit member (prefixed and Clark) or, for a typed dimension, its value.</summary>
internal sealed class RenderDimensionValue
{
    public string Member { get; set; } = "";
    public string MemberClark { get; set; } = "";
    public string TypedValue { get; set; } = "";
}

internal sealed class RenderUnit
{
    public string Id { get; set; } = "";
    /// <summary>The prefixed measure, e.g. iso4217:EUR.</summary>
    public string Measure { get; set; } = "";
    public string Currency { get; set; } = "";
}

internal sealed class RenderFilingIndicator
{
    public string Code { get; set; } = "";
    public bool Filed { get; set; }
}
