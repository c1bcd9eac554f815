/*
 * Builds an XBRL instance document from an import map, per-fact value overrides, filing-indicator
 * overrides and imported template cell facts, then optionally writes it to a file. Build emits, in
 * order, namespaces, schema references, units, contexts, filing indicators, map facts and imported
 * facts. The root element's namespace declarations serve as the shared prefix registry: every
 * helper that needs a prefix reads or extends them. The contexts list is a working copy that gains
 * derived contexts as imported facts are resolved. Imported templates are normalized before
 * validation and unit building, because both depend on the unit references that normalization
 * assigns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Penguin.Importing;

public static class XbrlInstanceBuilder {
	/// <summary>
	/// These namespaces are declared on the root after the map's own declarations, so the output
	/// binds these prefixes even when the source map does not.
	/// </summary>
	private const string XbrliNs = "http://www.xbrl.org/2003/instance";
	private const string LinkNs = "http://www.xbrl.org/2003/linkbase";
	private const string XlinkNs = "http://www.w3.org/1999/xlink";
	private const string XbrldiNs = "http://xbrl.org/2006/xbrldi";
	private const string FindNs = "http://www.eurofiling.info/xbrl/ext/filing-indicators";
	private const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";

	/// <summary>
	/// Overload with no imported facts; returns the same fact count as the full overload.
	/// </summary>
	public static int Write(XbrlImportMap map, string outputPath, IReadOnlyDictionary<int, string> valueOverrides, IReadOnlyDictionary<string, bool> filingIndicatorOverrides) => Write(map, outputPath, valueOverrides, filingIndicatorOverrides, Array.Empty<ImportedFactValue>());

	/// <summary>
	/// The document is built in memory before the file system is touched, so a metadata validation
	/// exception from Build creates no directory and no file. Returns the number of fact elements
	/// written: map facts that were not suppressed plus every imported fact.
	/// </summary>
	public static int Write(XbrlImportMap map, string outputPath, IReadOnlyDictionary<int, string> valueOverrides, IReadOnlyDictionary<string, bool> filingIndicatorOverrides, IReadOnlyList<ImportedFactValue> importedFacts) {
		XDocument document = Build(map, valueOverrides, filingIndicatorOverrides, importedFacts, out int factCount);
		string? directory = Path.GetDirectoryName(outputPath);
		// A bare file name has no directory part, so nothing is created and the file lands in the
		// current directory.
		if (!string.IsNullOrWhiteSpace(directory)) {
			Directory.CreateDirectory(directory);
		}

		// UTF8Encoding(false) writes no byte order mark, while the XML declaration is still
		// emitted.
		XmlWriterSettings settings = new() {
			Encoding = new UTF8Encoding(false),
			Indent = true,
			OmitXmlDeclaration = false
		};
		using XmlWriter writer = XmlWriter.Create(outputPath, settings);
		document.Save(writer);
		return factCount;
	}

	public static XDocument Build(XbrlImportMap map, IReadOnlyDictionary<int, string> valueOverrides, IReadOnlyDictionary<string, bool> filingIndicatorOverrides, out int factCount) => Build(map, valueOverrides, filingIndicatorOverrides, Array.Empty<ImportedFactValue>(), out factCount);

	/// <summary>
	/// Throws InvalidOperationException from ValidateTemplateMetadata when template metadata is
	/// incomplete. It also changes the caller's CellTemplateImportMap objects through
	/// NormalizeImportedTemplateFacts, so the same imported facts carry the adjusted unit and
	/// decimals after the call.
	/// </summary>
	public static XDocument Build(XbrlImportMap map, IReadOnlyDictionary<int, string> valueOverrides, IReadOnlyDictionary<string, bool> filingIndicatorOverrides, IReadOnlyList<ImportedFactValue> importedFacts, out int factCount) {
		XNamespace xbrliNs = XbrliNs;
		XNamespace linkNs = LinkNs;
		XNamespace xlinkNs = XlinkNs;
		XNamespace xbrldiNs = XbrldiNs;
		XNamespace findNs = FindNs;
		XNamespace xsiNs = XsiNs;
		XElement root = new(xbrliNs + "xbrl");

		// Entries with an empty URI are skipped, and an empty prefix becomes the default namespace
		// declaration. A prefix listed twice would make Add throw, because an element cannot carry
		// two attributes with the same name.
		foreach (NamespaceDeclarationInfo declaration in map.Namespaces.Where(n => n.NamespaceUri.Length > 0)) {
			root.Add(declaration.Prefix.Length == 0
				? new XAttribute("xmlns", declaration.NamespaceUri)
				: new XAttribute(XNamespace.Xmlns + declaration.Prefix, declaration.NamespaceUri));
		}
		// EnsureNamespaceAttribute checks only the prefix name, so a map that already binds one of
		// these prefixes keeps its own binding.
		EnsureNamespaceAttribute(root, "xbrli", XbrliNs);
		EnsureNamespaceAttribute(root, "link", LinkNs);
		EnsureNamespaceAttribute(root, "xlink", XlinkNs);
		EnsureNamespaceAttribute(root, "xbrldi", XbrldiNs);
		EnsureNamespaceAttribute(root, "find", FindNs);
		EnsureNamespaceAttribute(root, "xsi", XsiNs);
		if (map.Language.Length > 0) {
			root.Add(new XAttribute(XNamespace.Xml + "lang", map.Language));
		}

		// Normalization can set UnitRef to pp_currency or pp_pure. The currency requirement in
		// ValidateTemplateMetadata and the synthetic units in UnitsForBuild both read that field,
		// so this call must come first.
		NormalizeImportedTemplateFacts(map, importedFacts);
		ValidateTemplateMetadata(map, filingIndicatorOverrides, importedFacts);

		foreach (string schemaRef in map.SchemaRefs) {
			root.Add(new XElement(linkNs + "schemaRef", new XAttribute(xlinkNs + "href", schemaRef), new XAttribute(xlinkNs + "type", "simple")));
		}

		// UnitsForBuild returns copies, so adding synthetic units leaves map.Units unchanged.
		List<UnitInfoMap> units = UnitsForBuild(map, importedFacts);
		foreach (UnitInfoMap unit in units) {
			root.Add(new XElement(xbrliNs + "unit", new XAttribute("id", unit.Id), new XElement(xbrliNs + "measure", QNameValue(root, unit.Measure))));
		}

		// Contexts are cloned so derived contexts can be appended without touching map.Contexts.
		// Every imported fact is resolved here, before EnsureBuildNamespaces, so the dimension
		// QNames of new contexts get prefixes. The later EnsureContext call for the same fact then
		// finds the same context by key.
		List<ContextInfoMap> contexts = map.Contexts.Select(CloneContext).ToList();
		foreach (ImportedFactValue imported in importedFacts) {
			EnsureContext(contexts, map, imported);
		}
		// This must run before the QNameValue and QNameStringValue calls below. Those helpers add
		// any prefix declaration they still need to the root, and a declaration added after facts
		// were written would still be in scope, but this pass gives the preferred raw prefixes
		// first claim.
		EnsureBuildNamespaces(root, map, contexts, units, importedFacts);

		// A filing context is made only for templates with at least one indicator that ends up
		// filed. An override keyed by the indicator's value takes precedence over the map's Filed
		// flag.
		string templateFilingContextId = map.IsTemplate && map.FilingIndicators.Any(i => filingIndicatorOverrides.TryGetValue(i.Value, out bool filed) ? filed : i.Filed)
			? EnsureTemplateFilingContext(contexts, map)
			: "";

		foreach (ContextInfoMap context in contexts) {
			XElement contextElement = new(xbrliNs + "context",
				new XAttribute("id", context.Id),
				new XElement(xbrliNs + "entity",
					new XElement(xbrliNs + "identifier",
						new XAttribute("scheme", context.EntityScheme),
						context.EntityIdentifier)));
			XElement period = new(xbrliNs + "period");
			// A non-empty instant wins. Otherwise startDate and endDate are written, even when
			// both are empty.
			if (context.Instant.Length > 0) {
				period.Add(new XElement(xbrliNs + "instant", context.Instant));
			}
			else {
				period.Add(new XElement(xbrliNs + "startDate", context.StartDate));
				period.Add(new XElement(xbrliNs + "endDate", context.EndDate));
			}
			contextElement.Add(period);
			// Contexts without dimensions get no scenario element. A typed member wraps its value
			// in an element named by the typed element's QName, while an explicit member's text is
			// the prefixed member QName.
			if (context.Dimensions.Count > 0) {
				XElement scenario = new(xbrliNs + "scenario");
				foreach (DimensionInfoMap dimension in context.Dimensions) {
					if (dimension.IsTyped) {
						scenario.Add(new XElement(xbrldiNs + "typedMember",
							new XAttribute("dimension", QNameValue(root, dimension.Dimension)),
							new XElement(QName(dimension.TypedElement), dimension.TypedValue)));
					}
					else {
						scenario.Add(new XElement(xbrldiNs + "explicitMember",
							new XAttribute("dimension", QNameValue(root, dimension.Dimension)),
							QNameValue(root, dimension.Member)));
					}
				}
				contextElement.Add(scenario);
			}
			root.Add(contextElement);
		}

		if (map.FilingIndicators.Count > 0) {
			XElement container = new(findNs + "fIndicators");
			foreach (FilingIndicatorInfoMap indicator in map.FilingIndicators) {
				bool filed = filingIndicatorOverrides.TryGetValue(indicator.Value, out bool value) ? value : indicator.Filed;
				// In templates, unfiled indicators are omitted rather than written with
				// filed="false".
				if (map.IsTemplate && !filed) {
					continue;
				}
				string contextRef = indicator.ContextRef.Length > 0 ? indicator.ContextRef : templateFilingContextId;

				container.Add(new XElement(findNs + "filingIndicator",
					new XAttribute("contextRef", contextRef),
					new XAttribute(findNs + "filed", filed ? "true" : "false"),
					indicator.Value));
			}
			// A template whose indicators were all dropped writes no container, while a
			// non-template always writes it.
			if (!map.IsTemplate || container.HasElements) {
				root.Add(container);
			}
		}

		factCount = 0;
		// Facts are written in ascending Id order. An override entry holding null suppresses the
		// fact, and a non-null override replaces only the text. Example: overrides {5: null, 7:
		// "12"} skip fact 5 and write fact 7 with "12" and its original attributes.
		foreach (FactInfoMap fact in map.Facts.OrderBy(f => f.Id)) {
			bool hasOverride = valueOverrides.TryGetValue(fact.Id, out string? overrideValue);
			if (hasOverride && overrideValue is null) {
				continue;
			}

			string value = hasOverride ? overrideValue ?? "" : fact.Value;
			// Text of the form prefix:local is rewritten to the prefix bound in this document.
			// Text without a usable colon passes through unchanged.
			value = QNameStringValue(root, map, value);
			XElement element = new(QName(fact.QName), value);
			element.Add(new XAttribute("contextRef", fact.ContextRef));
			if (fact.UnitRef.Length > 0) {
				element.Add(new XAttribute("unitRef", fact.UnitRef));
			}
			if (fact.Decimals.Length > 0) {
				element.Add(new XAttribute("decimals", fact.Decimals));
			}
			if (fact.Precision.Length > 0) {
				element.Add(new XAttribute("precision", fact.Precision));
			}
			if (fact.Scale.Length > 0) {
				element.Add(new XAttribute("scale", fact.Scale));
			}
			// xsi:nil is added alongside whatever text the fact holds.
			if (fact.Nil) {
				element.Add(new XAttribute(xsiNs + "nil", "true"));
			}

			root.Add(element);
			factCount++;
		}

		// Imported facts follow all map facts. They never carry xsi:nil, and their attributes come
		// from the possibly normalized template.
		foreach (ImportedFactValue imported in importedFacts) {
			string contextId = EnsureContext(contexts, map, imported);
			CellTemplateImportMap template = imported.Template;
			XElement element = new(QName(template.Concept), QNameStringValue(root, map, imported.Value));
			element.Add(new XAttribute("contextRef", contextId));
			if (template.UnitRef.Length > 0) {
				element.Add(new XAttribute("unitRef", template.UnitRef));
			}
			if (template.Decimals.Length > 0) {
				element.Add(new XAttribute("decimals", template.Decimals));
			}
			if (template.Precision.Length > 0) {
				element.Add(new XAttribute("precision", template.Precision));
			}
			if (template.Scale.Length > 0) {
				element.Add(new XAttribute("scale", template.Scale));
			}
			root.Add(element);
			factCount++;
		}

		// The declaration's encoding is only informational here; Write's XmlWriterSettings decide
		// the bytes actually produced.
		return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
	}

	private static XName QName(QNameInfo qname) => XName.Get(qname.LocalName, qname.NamespaceUri);

	/// <summary>
	/// Claims a prefix for every QName and prefixed value the document will contain. The fixed
	/// order is context dimensions, unit measures, fact names, imported concepts and dimensions,
	/// then fact values and enumeration options. Earlier entries win a contested preferred prefix.
	/// Enumeration option prefixes are declared even when no fact uses them.
	/// </summary>
	private static void EnsureBuildNamespaces(XElement root, XbrlImportMap map, IReadOnlyList<ContextInfoMap> contexts, IReadOnlyList<UnitInfoMap> units, IReadOnlyList<ImportedFactValue> importedFacts) {
		IEnumerable<QNameInfo> qnames = contexts
			.SelectMany(c => c.Dimensions)
			.SelectMany(d => new[] { d.Dimension, d.Member, d.TypedElement })
			.Concat(units.Select(u => u.Measure))
			.Concat(map.Facts.Select(f => f.QName))
			.Concat(importedFacts.Select(f => f.Template.Concept))
			.Concat(importedFacts.SelectMany(f => f.Dimensions).SelectMany(d => new[] { d.Dimension, d.Member, d.TypedElement }));
		foreach (QNameInfo qname in qnames) {
			EnsureQNamePrefix(root, map, qname);
		}
		IEnumerable<string> values = map.Facts.Select(f => f.Value)
			.Concat(importedFacts.Select(f => f.Value))
			.Concat(map.EnumerationSets.SelectMany(s => s.Options.Select(o => o.RawQName)));
		foreach (string value in values) {
			EnsureRawQNamePrefix(root, map, value);
		}
	}

	/// <summary>
	/// A QName without a namespace or local name is written as its raw text. Otherwise the prefix
	/// comes from PrefixForNamespace, preferring the raw prefix. Example: Raw "a:X" whose namespace
	/// is bound to "b" yields "b:X", and a default-namespace binding yields just "X".
	/// </summary>
	private static string QNameValue(XElement root, QNameInfo qname) {
		if (qname.NamespaceUri.Length == 0 || qname.LocalName.Length == 0) {
			return qname.Raw;
		}
		string prefix = PrefixForNamespace(root, qname.NamespaceUri, RawPrefix(qname.Raw));
		return prefix.Length == 0 ? qname.LocalName : prefix + ":" + qname.LocalName;
	}

	/// <summary>
	/// Any value with a colon that is neither first nor last is treated as a QName candidate. Its
	/// prefix is resolved through the map's declarations, taking only the first match, and then
	/// through InferNamespaceUri. An unresolvable prefix leaves the value untouched, so "ab:cd"
	/// with an unknown "ab" stays "ab:cd".
	/// </summary>
	private static string QNameStringValue(XElement root, XbrlImportMap map, string value) {
		int colon = value.IndexOf(':');
		if (colon <= 0 || colon >= value.Length - 1) {
			return value;
		}
		string rawPrefix = value[..colon];
		string localName = value[(colon + 1)..];
		string? namespaceUri = map.Namespaces.FirstOrDefault(ns => ns.Prefix.Equals(rawPrefix, StringComparison.Ordinal))?.NamespaceUri ?? InferNamespaceUri(rawPrefix);
		if (namespaceUri.Length == 0) {
			return value;
		}
		string targetPrefix = PrefixForNamespace(root, namespaceUri, rawPrefix);
		return targetPrefix.Length == 0 ? localName : targetPrefix + ":" + localName;
	}

	/// <summary>
	/// A QName that has a namespace reserves its prefix directly; one without falls back to
	/// resolving the prefix in its raw text.
	/// </summary>
	private static void EnsureQNamePrefix(XElement root, XbrlImportMap map, QNameInfo qname) {
		if (qname.NamespaceUri.Length == 0) {
			EnsureRawQNamePrefix(root, map, qname.Raw);
			return;
		}
		PrefixForNamespace(root, qname.NamespaceUri, RawPrefix(qname.Raw));
	}

	private static void EnsureRawQNamePrefix(XElement root, XbrlImportMap map, string value) {
		string prefix = RawPrefix(value);
		if (prefix.Length == 0) {
			return;
		}
		string? namespaceUri = map.Namespaces.FirstOrDefault(ns => ns.Prefix.Equals(prefix, StringComparison.Ordinal))?.NamespaceUri ?? InferNamespaceUri(prefix);
		if (namespaceUri.Length > 0) {
			PrefixForNamespace(root, namespaceUri, prefix);
		}
	}

	/// <summary>
	/// The first root declaration already bound to the URI wins, and a default binding returns "".
	/// Otherwise the preferred prefix is used if it is a valid prefix that is not yet taken, else
	/// ppnsN with the lowest free N from 1. Example: if ppns1 is taken, ppns2 is used. A new
	/// declaration is added to the root whenever none existed.
	/// </summary>
	private static string PrefixForNamespace(XElement root, string namespaceUri, string preferredPrefix) {
		string? existing = root.Attributes()
			.Where(a => a.IsNamespaceDeclaration && a.Value.Equals(namespaceUri, StringComparison.Ordinal))
			.Select(a => a.Name.LocalName == "xmlns" ? "" : a.Name.LocalName)
			.FirstOrDefault();
		if (existing is not null) {
			return existing;
		}
		string prefix = IsValidXmlPrefix(preferredPrefix) && !NamespacePrefixExists(root, preferredPrefix) ? preferredPrefix : "";
		if (prefix.Length == 0) {
			int i = 1;
			do {
				prefix = "ppns" + i.ToString(CultureInfo.InvariantCulture);
				i++;
			}
			while (NamespacePrefixExists(root, prefix));
		}
		root.Add(new XAttribute(XNamespace.Xmlns + prefix, namespaceUri));
		return prefix;
	}

	/// <summary>
	/// The default namespace declaration counts as the prefix "".
	/// </summary>
	private static bool NamespacePrefixExists(XElement root, string prefix) {
		return root.Attributes().Any(a => a.IsNamespaceDeclaration && (a.Name.LocalName == "xmlns" ? "" : a.Name.LocalName).Equals(prefix, StringComparison.Ordinal));
	}

	/// <summary>
	/// Returns the text before the first colon, or "" when there is no colon or it is the first
	/// character. Example: "a:b:c" gives "a".
	/// </summary>
	private static string RawPrefix(string raw) {
		int colon = raw.IndexOf(':');
		return colon > 0 ? raw[..colon] : "";
	}

	/// <summary>
	/// Names equal to xml or xmlns in any case are rejected up front. Any other non-NCName, such as
	/// one starting with a digit or containing a colon, makes VerifyNCName throw, which maps to
	/// false.
	/// </summary>
	private static bool IsValidXmlPrefix(string prefix) {
		if (prefix.Length == 0 || prefix.Equals("xml", StringComparison.OrdinalIgnoreCase) || prefix.Equals("xmlns", StringComparison.OrdinalIgnoreCase)) {
			return false;
		}
		try {
			XmlConvert.VerifyNCName(prefix);
			return true;
		}
		catch (Exception) {
			return false;
		}
	}

	/// <summary>
	/// Only prefixes starting with "eba_" are inferred. The met_ and dim_ forms put the rest of the
	/// prefix as the last path segment, "typ" maps to a fixed namespace, and any other non-empty
	/// remainder becomes a domain path. Example: "eba_GA" ends in "/dom/GA", while a bare "eba_"
	/// gives "".
	/// </summary>
	private static string InferNamespaceUri(string prefix) {
		if (!prefix.StartsWith("eba_", StringComparison.Ordinal)) {
			return "";
		}
		string suffix = prefix["eba_".Length..];
		if (suffix.StartsWith("met_", StringComparison.Ordinal)) {
			return "http://www.eba.europa.eu/xbrl/crr/dict/met/" + suffix["met_".Length..];
		}
		if (suffix.StartsWith("dim_", StringComparison.Ordinal)) {
			return "http://www.eba.europa.eu/xbrl/crr/dict/dim/" + suffix["dim_".Length..];
		}
		if (suffix.Equals("typ", StringComparison.Ordinal)) {
			return "http://www.eba.europa.eu/xbrl/crr/dict/typ";
		}
		return suffix.Length == 0 ? "" : "http://www.eba.europa.eu/xbrl/crr/dict/dom/" + suffix;
	}

	/// <summary>
	/// Applies only to templates, and mutates each template in place. Cases are checked in order. A
	/// qCDF string metric loses its unit, decimals and precision, though Scale is kept. A monetary
	/// metric with a numeric value is forced to pp_currency even if it had a unit. Otherwise an
	/// existing unit is kept, and a numeric-looking metric gets pp_pure. Decimals defaults to "0"
	/// when neither decimals nor precision is set.
	/// </summary>
	private static void NormalizeImportedTemplateFacts(XbrlImportMap map, IReadOnlyList<ImportedFactValue> importedFacts) {
		if (!map.IsTemplate) {
			return;
		}
		foreach (ImportedFactValue imported in importedFacts) {
			CellTemplateImportMap template = imported.Template;
			if (LooksLikeEbaStringMetric(template)) {
				template.IsNumeric = false;
				template.IsMonetary = false;
				template.UnitRef = "";
				template.Decimals = "";
				template.Precision = "";
				continue;
			}
			if (LooksLikeEbaMonetaryMetric(template) && decimal.TryParse(imported.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) {
				template.IsNumeric = true;
				template.IsMonetary = true;
				template.UnitRef = "pp_currency";
				if (template.Decimals.Length == 0 && template.Precision.Length == 0) {
					template.Decimals = "0";
				}
				continue;
			}
			if (template.UnitRef.Length > 0 || !LooksLikeNumericTemplateFact(template, imported.Value)) {
				continue;
			}
			template.IsNumeric = true;
			if (LooksLikeEbaMonetaryMetric(template)) {
				template.IsMonetary = true;
				template.UnitRef = "pp_currency";
			}
			else {
				template.UnitRef = "pp_pure";
			}
			if (template.Decimals.Length == 0 && template.Precision.Length == 0) {
				template.Decimals = "0";
			}
		}
	}

	/// <summary>
	/// Requires a metric namespace (URI containing "/dict/met", any case), a monetary local name or
	/// one starting pi, ri or ii, and an invariant decimal. NumberStyles.Float accepts a sign,
	/// point and exponent but no group separator, so "1.5e3" passes and "1,000" fails.
	/// </summary>
	private static bool LooksLikeNumericTemplateFact(CellTemplateImportMap template, string value) {
		return template.Concept.NamespaceUri.Contains("/dict/met", StringComparison.OrdinalIgnoreCase)
			&& (LooksLikeEbaMonetaryMetric(template) || template.Concept.LocalName.StartsWith("pi", StringComparison.OrdinalIgnoreCase) || template.Concept.LocalName.StartsWith("ri", StringComparison.OrdinalIgnoreCase) || template.Concept.LocalName.StartsWith("ii", StringComparison.OrdinalIgnoreCase))
			&& decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
	}

	private static bool LooksLikeEbaMonetaryMetric(CellTemplateImportMap template) {
		return template.Concept.NamespaceUri.Contains("/dict/met", StringComparison.OrdinalIgnoreCase)
			&& (template.Concept.LocalName.StartsWith("qAJW", StringComparison.OrdinalIgnoreCase)
				|| template.Concept.LocalName.Equals("qJH", StringComparison.OrdinalIgnoreCase)
				|| template.Concept.LocalName.StartsWith("mi", StringComparison.OrdinalIgnoreCase)
				|| template.Concept.LocalName.StartsWith("ii", StringComparison.OrdinalIgnoreCase));
	}

	private static bool LooksLikeEbaStringMetric(CellTemplateImportMap template) {
		return template.Concept.NamespaceUri.Contains("/dict/met", StringComparison.OrdinalIgnoreCase)
			&& template.Concept.LocalName.Equals("qCDF", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The dimension list is copied into new objects, while the QNameInfo values inside them are
	/// the same instances as in the source.
	/// </summary>
	private static ContextInfoMap CloneContext(ContextInfoMap context) {
		return new ContextInfoMap {
			Id = context.Id,
			EntityIdentifier = context.EntityIdentifier,
			EntityScheme = context.EntityScheme,
			Instant = context.Instant,
			StartDate = context.StartDate,
			EndDate = context.EndDate,
			Dimensions = context.Dimensions.Select(d => new DimensionInfoMap {
				Dimension = d.Dimension,
				Member = d.Member,
				IsTyped = d.IsTyped,
				TypedElement = d.TypedElement,
				TypedValue = d.TypedValue
			}).ToList()
		};
	}

	/// <summary>
	/// The candidate takes entity and period from ContextBasis and dimensions from the imported
	/// fact. Entries with an empty dimension namespace or local name are dropped. Matching uses
	/// ContextKey, so identical coordinates reuse one id, including a cloned map context. Example:
	/// with three contexts and pp_ctx_4 free, the new id is pp_ctx_4.
	/// </summary>
	private static string EnsureContext(List<ContextInfoMap> contexts, XbrlImportMap map, ImportedFactValue imported) {
		ContextInfoMap basis = ContextBasis(map, imported.Template);
		ContextInfoMap candidate = new() {
			EntityIdentifier = basis.EntityIdentifier,
			EntityScheme = basis.EntityScheme,
			Instant = basis.Instant,
			StartDate = basis.StartDate,
			EndDate = basis.EndDate,
			Dimensions = imported.Dimensions
				.Where(d => d.Dimension.NamespaceUri.Length > 0 && d.Dimension.LocalName.Length > 0)
				.Select(d => new DimensionInfoMap {
					Dimension = d.Dimension,
					Member = d.Member,
					IsTyped = d.IsTyped,
					TypedElement = d.TypedElement,
					TypedValue = d.TypedValue
				})
				.OrderBy(DimensionKey, StringComparer.Ordinal)
				.ToList()
		};
		ContextInfoMap? existing = contexts.FirstOrDefault(c => ContextKey(c) == ContextKey(candidate));
		if (existing is not null) {
			return existing.Id;
		}

		int i = contexts.Count + 1;
		string id;
		do {
			id = "pp_ctx_" + i.ToString(CultureInfo.InvariantCulture);
			i++;
		} while (contexts.Any(c => c.Id == id));
		candidate.Id = id;
		contexts.Add(candidate);
		return candidate.Id;
	}

	/// <summary>
	/// Templates take entity and period from metadata, using the start and end dates when
	/// PeriodType is "duration" in any case, and the reference date as an instant otherwise.
	/// Non-templates use the context of the fact the cell points to, then the first context with an
	/// entity identifier, then the first context, then an empty one.
	/// </summary>
	private static ContextInfoMap ContextBasis(XbrlImportMap map, CellTemplateImportMap template) {
		if (map.IsTemplate) {
			TemplateMetadataInfo metadata = map.TemplateMetadata;
			bool duration = template.PeriodType.Equals("duration", StringComparison.OrdinalIgnoreCase);
			return new ContextInfoMap {
				EntityIdentifier = metadata.Identifier,
				EntityScheme = metadata.IdentifierScheme,
				Instant = duration ? "" : metadata.ReferenceDate,
				StartDate = duration ? metadata.PeriodStartDate : "",
				EndDate = duration ? metadata.PeriodEndDate : ""
			};
		}

		if (template.FactId > 0) {
			string factContext = map.Facts.FirstOrDefault(f => f.Id == template.FactId)?.ContextRef ?? "";
			ContextInfoMap? context = map.Contexts.FirstOrDefault(c => c.Id == factContext);
			if (context is not null) {
				return context;
			}
		}

		return map.Contexts.FirstOrDefault(c => c.EntityIdentifier.Length > 0) ?? map.Contexts.FirstOrDefault() ?? new ContextInfoMap();
	}

	/// <summary>
	/// The filing context is a dimensionless instant at the reference date, and an existing context
	/// with the same key is reused.
	/// </summary>
	private static string EnsureTemplateFilingContext(List<ContextInfoMap> contexts, XbrlImportMap map) {
		TemplateMetadataInfo metadata = map.TemplateMetadata;
		ContextInfoMap candidate = new() {
			EntityIdentifier = metadata.Identifier,
			EntityScheme = metadata.IdentifierScheme,
			Instant = metadata.ReferenceDate
		};
		ContextInfoMap? existing = contexts.FirstOrDefault(c => ContextKey(c) == ContextKey(candidate));
		if (existing is not null) {
			return existing.Id;
		}
		candidate.Id = UniqueContextId(contexts, "pp_fi_ctx");
		contexts.Add(candidate);
		return candidate.Id;
	}

	/// <summary>
	/// Same numbering as EnsureContext: starts at the list count plus one and skips ids already
	/// present.
	/// </summary>
	private static string UniqueContextId(List<ContextInfoMap> contexts, string prefix) {
		int i = contexts.Count + 1;
		string id;
		do {
			id = prefix + "_" + i.ToString(CultureInfo.InvariantCulture);
			i++;
		} while (contexts.Any(c => c.Id == id));
		return id;
	}

	/// <summary>
	/// Non-templates get only copies of the map's units. Templates add pp_currency or pp_pure only
	/// when some imported fact references that id and the map lacks it. The currency is trimmed and
	/// upper-cased, so " eur " becomes the ISO 4217 measure "EUR".
	/// </summary>
	private static List<UnitInfoMap> UnitsForBuild(XbrlImportMap map, IReadOnlyList<ImportedFactValue> importedFacts) {
		List<UnitInfoMap> units = map.Units.Select(u => new UnitInfoMap { Id = u.Id, Measure = u.Measure }).ToList();
		if (!map.IsTemplate) {
			return units;
		}
		if (importedFacts.Any(f => f.Template.UnitRef == "pp_currency") && units.All(u => u.Id != "pp_currency")) {
			string currency = map.TemplateMetadata.ReportingCurrency.Trim().ToUpperInvariant();
			units.Add(new UnitInfoMap {
				Id = "pp_currency",
				Measure = new QNameInfo {
					Raw = "iso4217:" + currency,
					NamespaceUri = "http://www.xbrl.org/2003/iso4217",
					LocalName = currency
				}
			});
		}
		if (importedFacts.Any(f => f.Template.UnitRef == "pp_pure") && units.All(u => u.Id != "pp_pure")) {
			units.Add(new UnitInfoMap {
				Id = "pp_pure",
				Measure = new QNameInfo {
					Raw = "xbrli:pure",
					NamespaceUri = XbrliNs,
					LocalName = "pure"
				}
			});
		}
		return units;
	}

	/// <summary>
	/// Runs only for templates with something to file: any imported fact or any override set to
	/// true. The reference date is required for a true override or any non-duration fact. Start and
	/// end dates are required for duration facts, and the currency for monetary or pp_currency
	/// facts.
	/// </summary>
	private static void ValidateTemplateMetadata(XbrlImportMap map, IReadOnlyDictionary<string, bool> filingIndicatorOverrides, IReadOnlyList<ImportedFactValue> importedFacts) {
		if (!map.IsTemplate) {
			return;
		}
		bool hasFilingObservation = importedFacts.Count > 0 || filingIndicatorOverrides.Any(kv => kv.Value);
		if (!hasFilingObservation) {
			return;
		}

		TemplateMetadataInfo metadata = map.TemplateMetadata;
		RequireValue(metadata.Identifier, nameof(metadata.Identifier));
		RequireValue(metadata.IdentifierScheme, nameof(metadata.IdentifierScheme));
		bool needsInstantReference = filingIndicatorOverrides.Any(kv => kv.Value) || importedFacts.Any(f => !f.Template.PeriodType.Equals("duration", StringComparison.OrdinalIgnoreCase));
		if (needsInstantReference) {
			RequireDate(metadata.ReferenceDate, nameof(metadata.ReferenceDate));
		}
		if (importedFacts.Any(f => f.Template.PeriodType.Equals("duration", StringComparison.OrdinalIgnoreCase))) {
			RequireDate(metadata.PeriodStartDate, nameof(metadata.PeriodStartDate));
			RequireDate(metadata.PeriodEndDate, nameof(metadata.PeriodEndDate));
		}
		if (importedFacts.Any(f => f.Template.IsMonetary || f.Template.UnitRef == "pp_currency")) {
			RequireValue(metadata.ReportingCurrency, nameof(metadata.ReportingCurrency));
		}
	}

	/// <summary>
	/// The key is built from scheme, identifier, period and dimensions. The period part is "I|date"
	/// or "D|start|end". Dimensions are sorted ordinally, so their order does not matter, and the
	/// context Id is not part of the key.
	/// </summary>
	private static string ContextKey(ContextInfoMap context) {
		string period = context.Instant.Length > 0 ? "I|" + context.Instant : "D|" + context.StartDate + "|" + context.EndDate;
		return context.EntityScheme + "|" + context.EntityIdentifier + "|" + period + "|" + string.Join(";", context.Dimensions.OrderBy(DimensionKey, StringComparer.Ordinal).Select(DimensionKey));
	}

	/// <summary>
	/// A newline joins each namespace and local name, so names containing "|" cannot collide across
	/// the two parts.
	/// </summary>
	private static string DimensionKey(DimensionInfoMap dimension) {
		string owner = dimension.Dimension.NamespaceUri + "\n" + dimension.Dimension.LocalName;
		return dimension.IsTyped
			? "T|" + owner + "|" + dimension.TypedElement.NamespaceUri + "\n" + dimension.TypedElement.LocalName + "|" + dimension.TypedValue
			: "E|" + owner + "|" + dimension.Member.NamespaceUri + "\n" + dimension.Member.LocalName;
	}

	/// <summary>
	/// Only the prefix name is compared, not the URI.
	/// </summary>
	private static void EnsureNamespaceAttribute(XElement root, string prefix, string namespaceUri) {
		if (root.Attributes().Any(a => a.IsNamespaceDeclaration && a.Name.LocalName == prefix)) {
			return;
		}
		root.Add(new XAttribute(XNamespace.Xmlns + prefix, namespaceUri));
	}

	/// <summary>
	/// Empty, whitespace-only and a lone "-" are all rejected, and the message names the field.
	/// </summary>
	internal static void RequireValue(string value, string field) {
		if (string.IsNullOrWhiteSpace(value) || value.Trim() == "-") {
			throw new InvalidOperationException("Template metadata field '" + field + "' is required before importing filled template cells.");
		}
	}

	/// <summary>
	/// After trimming, the date must match exactly, so a single-digit month or day fails.
	/// </summary>
	internal static void RequireDate(string value, string field) {
		RequireValue(value, field);
		if (!DateTime.TryParseExact(value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) {
			throw new InvalidOperationException("Template metadata field '" + field + "' must use yyyy-MM-dd.");
		}
	}
}
