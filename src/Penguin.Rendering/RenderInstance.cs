/*
 * Loads an XBRL instance into the lookup form the layout engine uses. Parse leaves the reading to
 * XbrlImportMapReader and copies the map's contexts, units, filing indicators and facts into the
 * small Render classes. On the way, the private Clark helper turns concept, dimension and member
 * names into Clark names. Contexts and units are stored by id so that a fact's ContextRef and
 * UnitRef can be looked up, while facts and filing indicators keep the map's order. The CSV
 * renderer calls Parse only for the filing indicators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using ObbeRa;
using Penguin.Importing;

namespace Penguin.Rendering;

/// <summary>
/// The facts, contexts, units and filing indicators of an XBRL instance, keyed the way the layout
/// engine matches them: concepts, dimensions and members by Clark name.
/// </summary>
internal sealed class RenderInstance
{
    public string SchemaRef { get; set; } = "";
    public string Hashcode { get; set; } = "";
    public string Language { get; set; } = "";
    public List<RenderFact> Facts { get; } = new();
    /// <summary>
    /// Keyed by context id with ordinal comparison. If the map holds two contexts with the same id,
    /// the later one replaces the earlier.
    /// </summary>
    public Dictionary<string, RenderContext> Contexts { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, RenderUnit> Units { get; } = new(StringComparer.Ordinal);
    public List<RenderFilingIndicator> FilingIndicators { get; } = new();

    /// <summary>
    /// Reads the instance as the importer's map reader does; an unreadable instance gives an
    /// empty one and an error diagnostic.
    /// </summary>
    public static RenderInstance Parse(string instancePath, List<Diagnostic> diagnostics)
    {
        // Created first so the failure path can return it with every collection empty and every
        // string blank.
        var instance = new RenderInstance();
        XbrlImportMap map;
        try
        {
            map = XbrlImportMapReader.Read(instancePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or InvalidOperationException)
        {
            // Only these four exception kinds become a diagnostic. Any other exception from the
            // reader reaches the caller.
            diagnostics.Add(new Diagnostic { Severity = Severity.Error, Code = "render.instance", Message = ex.Message, File = instancePath });
            return instance;
        }

        // An instance without a schemaRef gets an empty SchemaRef, not null.
        instance.SchemaRef = map.SchemaRefs.FirstOrDefault() ?? "";
        instance.Hashcode = map.SourceHashSha256;
        instance.Language = map.Language;
        foreach (var context in map.Contexts)
        {
            var renderContext = new RenderContext
            {
                EntityIdentifier = context.EntityIdentifier,
                EntityScheme = context.EntityScheme,
                PeriodInstant = context.Instant,
                PeriodStart = context.StartDate,
                PeriodEnd = context.EndDate
            };
            foreach (var dimension in context.Dimensions)
            {
                // A typed dimension sets only TypedValue and leaves Member empty. An explicit one
                // keeps both the prefixed member and its Clark form. A dimension repeated in one
                // context keeps its last value.
                renderContext.Dimensions[Clark(dimension.Dimension)] = dimension.IsTyped
                    ? new RenderDimensionValue { TypedValue = dimension.TypedValue }
                    : new RenderDimensionValue { Member = dimension.Member.Raw, MemberClark = Clark(dimension.Member) };
            }
            instance.Contexts[context.Id] = renderContext;
        }

        foreach (var unit in map.Units)
        {
            var measure = unit.Measure.Raw;
            // Currency is the measure without its prefix when that prefix reads iso4217 in any
            // case: "iso4217:EUR" gives "EUR" and "ISO4217:usd" gives "usd". Any other measure,
            // such as "xbrli:pure", gives an empty Currency. The test looks at the written prefix,
            // not its namespace.
            instance.Units[unit.Id] = new RenderUnit
            {
                Id = unit.Id,
                Measure = measure,
                Currency = measure.StartsWith("iso4217:", StringComparison.OrdinalIgnoreCase) ? measure.Substring("iso4217:".Length) : ""
            };
        }

        instance.FilingIndicators.AddRange(map.FilingIndicators.Select(i => new RenderFilingIndicator { Code = i.Value, Filed = i.Filed }));
        // Each fact keeps its prefixed name as written, its Clark name for matching and its local
        // name. ContextRef and UnitRef stay as ids to look up in Contexts and Units.
        instance.Facts.AddRange(map.Facts.Select(fact => new RenderFact
        {
            QName = fact.QName.Raw,
            QNameClark = Clark(fact.QName),
            LocalName = fact.QName.LocalName,
            ContextRef = fact.ContextRef,
            UnitRef = fact.UnitRef,
            Decimals = fact.Decimals,
            Precision = fact.Precision,
            Scale = fact.Scale,
            Value = fact.Value
        }));
        return instance;
    }

    /// <summary>A name whose prefix was not in scope stays as written.</summary>
    private static string Clark(QNameInfo qname) => qname.NamespaceUri.Length == 0 ? qname.Raw : RenderNameUtils.Clark(qname.NamespaceUri, qname.LocalName);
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
    /// <summary>
    /// Empty when the measure is not an iso4217 one.
    /// </summary>
    public string Currency { get; set; } = "";
}

internal sealed class RenderFilingIndicator
{
    public string Code { get; set; } = "";
    public bool Filed { get; set; }
}
