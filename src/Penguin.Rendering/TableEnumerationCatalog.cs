/*
 * Builds, for one table, the enumeration sets that rendered cells can offer, and answers which set
 * applies to a column or row ordinal, a member value or a key. Load reads the JSON file beside the
 * rendering document, records per-template axis ordinals, then walks every JSON object to collect
 * fact metadata and AllowedValue lists. Each list goes through AddSet, which reuses an identical
 * earlier list and otherwise indexes the new set by value and by key. Lookups that miss can add
 * sets later from domain label files. FindSetForValue loads every label under a member prefix, and
 * FindSetForKey reads metric schemas once, then loads a hierarchy-restricted member list or falls
 * back to the prefix. All paths share the dictionaries below, so sets added late are visible to
 * later lookups and to Sets.
 */
namespace Penguin.Rendering;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ObbeRa;

internal sealed class TableEnumerationCatalog
{
  private readonly TaxonomyStore store;
  private readonly LabelResolver labels;
  private readonly string tableCode;
  /// <summary>
  /// Set id to set. UniqueSetId checks this map, so ids never collide.
  /// </summary>
  private readonly Dictionary<string, RenderedEnumerationSet> sets = new Dictionary<string, RenderedEnumerationSet>(StringComparer.Ordinal);
  /// <summary>
  /// Member value to the first set that listed it (TryAdd). Sets from link-role domains are never
  /// entered here.
  /// </summary>
  private readonly Dictionary<string, string> setByValue = new Dictionary<string, string>(StringComparer.Ordinal);
  /// <summary>
  /// Case-insensitive key variant to the first set registered for it.
  /// FindDnbEnumerationSetForMetric also caches metric names here after a lazy load.
  /// </summary>
  private readonly Dictionary<string, string> setByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Holds three kinds of entry: "source:key" for the first set of that origin, "source:key=v1|v2"
  /// for an exact value list, and "domain-role:prefix:role" for role domains. The first kind lets
  /// LoadFallbackPrefix answer repeat calls.
  /// </summary>
  private readonly Dictionary<string, string> setBySourceKey = new Dictionary<string, string>(StringComparer.Ordinal);
  /// <summary>
  /// Filled from every JSON object that has both a concept dimension and a documentation type. A
  /// later object with the same concept overwrites the earlier entry.
  /// </summary>
  private readonly Dictionary<string, TableFactMetadata> factMetadataByConcept = new Dictionary<string, TableFactMetadata>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Position i holds the set id of the i-th non-header column across all templates, or "" when
  /// that column has no set.
  /// </summary>
  private readonly List<string> columnSetIdsByOrdinal = new List<string>();
  private readonly List<string> rowSetIdsByOrdinal = new List<string>();
  /// <summary>
  /// Prefixes already attempted, including those that produced no options, so label files are
  /// scanned at most once per prefix.
  /// </summary>
  private readonly HashSet<string> loadedFallbackPrefixes = new HashSet<string>(StringComparer.Ordinal);
  /// <summary>
  /// Stays null until the first metric lookup that starts with "ei", then holds the parsed metric
  /// schemas for the catalog's lifetime.
  /// </summary>
  private Dictionary<string, DnbEnumerationDomain> dnbEnumerationDomainsByConcept;

  private TableEnumerationCatalog(TaxonomyStore store, string tableCode, LabelResolver labels)
  {
    this.store = store;
    this.tableCode = tableCode;
    this.labels = labels;
  }

  /// <summary>
  /// Exposes the live dictionary values, so sets loaded by later lookups appear here too.
  /// </summary>
  public IReadOnlyCollection<RenderedEnumerationSet> Sets => this.sets.Values;

  /// <summary>
  /// Tries the same key variants used at load time, so "met:c010", "c010" or a differently cased
  /// form all reach the same entry. Returns null when none match.
  /// </summary>
  public TableFactMetadata FactMetadataForConcept(string concept)
  {
    foreach (var key in KeyVariants(concept))
    {
      if (this.factMetadataByConcept.TryGetValue(key, out var metadata))
      {
        return metadata;
      }
    }

    return null;
  }

  /// <summary>
  /// Always returns a catalog. A missing JSON file gives an empty one, and a parse failure keeps
  /// whatever was loaded before the exception.
  /// </summary>
  public static TableEnumerationCatalog Load(TaxonomyStore store, TaxonomyStore.ResolvedDocument rendDoc, string tableCode, LabelResolver labels)
  {
    var catalog = new TableEnumerationCatalog(store, tableCode, labels);
    // Cuts the length of "-rend.xml" off the path and appends ".json", so "x/t01-rend.xml" becomes
    // "x/t01.json".
    string jsonPath = rendDoc.Path[..^"-rend.xml".Length] + ".json";
    var jsonDoc = new TaxonomyStore.ResolvedDocument(rendDoc.PackageIndex, jsonPath);
    if (!store.Contains(jsonDoc))
    {
      return catalog;
    }

    // Ordinals must come first because they read the template axes in order. VisitJson then
    // reaches the same items again, and AddSet returns the ids already made because key and value
    // list match.
    try
    {
      using var json = JsonDocument.Parse(store.ReadText(jsonDoc));
      catalog.LoadTemplateOrdinals(json.RootElement);
      catalog.VisitJson(json.RootElement, "");
    }
    catch
    {
    }

    return catalog;
  }

  /// <summary>
  /// Out-of-range ordinals, including negatives, give "" rather than throwing.
  /// </summary>
  public string FindSetForColumn(int ordinal) => ordinal >= 0 && ordinal < this.columnSetIdsByOrdinal.Count ? this.columnSetIdsByOrdinal[ordinal] : "";

  public string FindSetForRow(int ordinal) => ordinal >= 0 && ordinal < this.rowSetIdsByOrdinal.Count ? this.rowSetIdsByOrdinal[ordinal] : "";

  /// <summary>
  /// Only QName-shaped values trigger a load. For "eba_BT:x1" the text before the first colon,
  /// "eba_BT", is loaded once, and the map is checked again because LoadFallbackPrefix maps its
  /// values.
  /// </summary>
  public string FindSetForValue(string value)
  {
    if (value.Length == 0)
    {
      return "";
    }

    if (this.setByValue.TryGetValue(value, out var id))
    {
      return id;
    }

    if (!LooksLikeQNameValue(value))
    {
      return "";
    }

    var prefix = value.Split(new[] { ':' }, 2)[0];
    LoadFallbackPrefix(prefix);
    return this.setByValue.GetValueOrDefault(value, "");
  }

  /// <summary>
  /// First pass tries every variant of every key in argument order, so an earlier key beats a later
  /// one. Only when none is registered does the second pass try the metric-schema route, which can
  /// read files.
  /// </summary>
  public string FindSetForKey(params string[] keys)
  {
    foreach (var key in keys)
    {
      foreach (var variant in KeyVariants(key))
      {
        if (this.setByKey.TryGetValue(variant, out var id))
        {
          return id;
        }
      }
    }

    foreach (var key in keys)
    {
      var id = FindDnbEnumerationSetForMetric(key);
      if (id.Length > 0)
      {
        return id;
      }
    }

    return "";
  }

  /// <summary>
  /// Every template appends to the same two lists, so ordinals run on across templates in JSON
  /// property order.
  /// </summary>
  private void LoadTemplateOrdinals(JsonElement root)
  {
    if (!root.TryGetProperty("tableTemplates", out var templates) || templates.ValueKind != JsonValueKind.Object)
    {
      return;
    }

    foreach (var template in templates.EnumerateObject())
    {
      LoadAxisOrdinals(template.Value, "columns", this.columnSetIdsByOrdinal);
      LoadAxisOrdinals(template.Value, "rows", this.rowSetIdsByOrdinal);
    }
  }

  private void LoadAxisOrdinals(JsonElement template, string axis, List<string> ordinalSetIds)
  {
    if (template.ValueKind != JsonValueKind.Object || !template.TryGetProperty(axis, out var items) || items.ValueKind != JsonValueKind.Object)
    {
      return;
    }

    foreach (var item in items.EnumerateObject())
    {
      if (IsHeaderAxisItem(item.Value))
      {
        continue;
      }

      // Appends even when LoadDocumentation returns "", which keeps each list position aligned
      // with its axis ordinal.
      ordinalSetIds.Add(LoadDocumentation(item.Value, item.Name));
    }
  }

  /// <summary>
  /// A header item is an object whose documentation has headerDirection but which has neither
  /// dimensions nor propertyGroups. Such items carry no cell values and get no ordinal.
  /// </summary>
  private static bool IsHeaderAxisItem(JsonElement item) => item.ValueKind == JsonValueKind.Object && item.TryGetProperty("eba:documentation", out var documentation) && documentation.ValueKind == JsonValueKind.Object && documentation.TryGetProperty("headerDirection", out _) && !item.TryGetProperty("dimensions", out _) && !item.TryGetProperty("propertyGroups", out _);

  /// <summary>
  /// Recurses only into objects, so arrays and their contents are never visited. The root is
  /// visited with key "", which LoadDocumentationContent rejects.
  /// </summary>
  private void VisitJson(JsonElement element, string currentKey)
  {
    if (element.ValueKind != JsonValueKind.Object)
    {
      return;
    }

    LoadFactMetadata(element);
    foreach (var child in element.EnumerateObject())
    {
      if (child.NameEquals("eba:documentation"))
      {
        // Passes the parent object, not the documentation node, because LoadDocumentation also
        // reads the sibling dimensions. currentKey is the property name under which that object
        // sat.
        LoadDocumentation(element, currentKey);
      }
      else
      {
        this.VisitJson(child.Value, child.Name);
      }
    }
  }

  private void LoadFactMetadata(JsonElement element)
  {
    if (!element.TryGetProperty("dimensions", out var dimensions) || dimensions.ValueKind != JsonValueKind.Object || !dimensions.TryGetProperty("concept", out var conceptElement) || !element.TryGetProperty("eba:documentation", out var documentation) || documentation.ValueKind != JsonValueKind.Object || !documentation.TryGetProperty("type", out var typeElement))
    {
      return;
    }

    // Both values go through JsonScalarText, so a numeric concept or type becomes its raw text and
    // an object or array becomes "" and is skipped.
    var concept = JsonScalarText(conceptElement);
    var type = JsonScalarText(typeElement);
    if (concept.Length == 0 || type.Length == 0)
    {
      return;
    }

    var unit = dimensions.TryGetProperty("unit", out var unitElement) ? JsonScalarText(unitElement) : "";
    var metadata = new TableFactMetadata { Type = type, Unit = unit };
    foreach (var variant in KeyVariants(concept))
    {
      this.factMetadataByConcept[variant] = metadata;
    }
  }

  private string LoadDocumentation(JsonElement element, string currentKey)
  {
    if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("eba:documentation", out var documentation))
    {
      return "";
    }

    // Each dimension value adds itself and its LocalPart form as lookup keys. Non-scalar dimension
    // values yield "" and are skipped.
    var extraKeys = new List<string>();
    if (element.TryGetProperty("dimensions", out var dimensions) && dimensions.ValueKind == JsonValueKind.Object)
    {
      foreach (var dimension in dimensions.EnumerateObject())
      {
        var value = JsonScalarText(dimension.Value);
        if (value.Length > 0)
        {
          extraKeys.Add(value);
          extraKeys.Add(RenderNameUtils.LocalPart(value));
        }
      }
    }

    return LoadDocumentationContent(documentation, currentKey, extraKeys);
  }

  private string LoadDocumentationContent(JsonElement documentation, string currentKey, IEnumerable<string> initialExtraKeys = null)
  {
    // An empty key or no object-valued AllowedValue means no set. The caller then records "" for
    // that ordinal.
    if (currentKey.Length == 0 || documentation.ValueKind != JsonValueKind.Object)
    {
      return "";
    }

    if (!documentation.TryGetProperty("AllowedValue", out var allowedValues) || allowedValues.ValueKind != JsonValueKind.Object)
    {
      return "";
    }

    var keys = new List<string> { currentKey };
    if (initialExtraKeys != null)
    {
      keys.AddRange(initialExtraKeys.Where(k => k.Length > 0));
    }

    // These documentation codes become extra keys, so a caller can find the set by header or row
    // code as well as by property name.
    foreach (var keyName in new[] { "headerCode", "headerVID", "rowCode", "rowVID", "PropertyID", "KeyVariableID" })
    {
      if (documentation.TryGetProperty(keyName, out var value))
      {
        var text = JsonScalarText(value);
        if (text.Length > 0)
        {
          keys.Add(text);
        }
      }
    }

    var options = new List<RenderedEnumerationOption>();
    var sortOrder = 0;
    foreach (var allowedValue in allowedValues.EnumerateObject())
    {
      // Only AllowedValue property names are used. The property value only supplies an integer
      // sort order.
      var value = allowedValue.Name.Trim();
      if (!LooksLikeQNameValue(value))
      {
        continue;
      }

      options.Add(new RenderedEnumerationOption
      {
        Value = value,
        Label = this.labels.Member(value),
        SortOrder = JsonSortOrder(allowedValue.Value, sortOrder)
      });
      sortOrder++;
    }

    return this.AddSet("json", currentKey, currentKey, keys, options);
  }

  /// <summary>
  /// Returns "" for an empty option list, registering nothing. mapValues false keeps the options
  /// out of setByValue so they cannot take over value lookups.
  /// </summary>
  private string AddSet(string source, string key, string label, IEnumerable<string> keys, List<RenderedEnumerationOption> options, bool mapValues = true)
  {
    if (options.Count == 0)
    {
      return "";
    }

    // Source plus key makes one set per origin. For example, "json:c010" and "domain:c010" stay
    // separate even though both use the key "c010". The values are part of the lookup, so the same
    // key listing other values, as an item of another template, gets a set of its own.
    var sourceKey = source + ":" + key;
    // Lists the values in their incoming order, so the same values in another order form a
    // different list and a new set.
    var listKey = sourceKey + "=" + string.Join("|", options.Select(o => o.Value));
    if (this.setBySourceKey.TryGetValue(listKey, out var existing))
    {
      return existing;
    }

    // Every non-alphanumeric character in tableCode or key becomes "_" inside UniqueSetId.
    var id = this.UniqueSetId("enum_" + this.tableCode + "_" + source + "_" + key);
    var set = new RenderedEnumerationSet
    {
      Id = id,
      Label = label,
      Options = options
        .GroupBy(o => o.Value, StringComparer.Ordinal)
        .Select(g => g.OrderBy(o => o.SortOrder).First())
        .OrderBy(o => o.SortOrder)
        .ThenBy(o => o.Label, StringComparer.OrdinalIgnoreCase)
        .ToList()
    };
    this.sets[id] = set;

    if (mapValues)
    {
      foreach (var option in set.Options)
      {
        this.setByValue.TryAdd(option.Value, id);
      }
    }

    foreach (var keyVariant in keys.SelectMany(KeyVariants))
    {
      this.setByKey.TryAdd(keyVariant, id);
    }

    // TryAdd keeps "source:key" pointing at the first set, while the indexer lets the list key
    // point at this set.
    this.setBySourceKey.TryAdd(sourceKey, id);
    this.setBySourceKey[listKey] = id;
    return id;
  }

  /// <summary>
  /// Only keys whose LocalPart starts with "ei" are tried. A set found here is cached under the
  /// metric's variants, so the next FindSetForKey answers from setByKey.
  /// </summary>
  private string FindDnbEnumerationSetForMetric(string key)
  {
    var local = RenderNameUtils.LocalPart(key);
    if (!local.StartsWith("ei", StringComparison.OrdinalIgnoreCase))
    {
      return "";
    }

    this.dnbEnumerationDomainsByConcept ??= this.LoadDnbEnumerationDomainsByConcept();
    if (!this.dnbEnumerationDomainsByConcept.TryGetValue(local, out var domain))
    {
      return "";
    }

    // A non-empty link role restricts members to that hierarchy. Without one, every member under
    // the prefix is offered.
    var id = domain.LinkRole.Length > 0 ? this.LoadDnbRoleDomain(domain) : this.LoadFallbackPrefix(domain.Prefix);
    if (id.Length > 0)
    {
      foreach (var variant in KeyVariants(local))
      {
        this.setByKey.TryAdd(variant, id);
      }
    }

    return id;
  }

  /// <summary>
  /// Scans each "dict/met/met.xsd" document for "ei" elements typed as enumeration items. The
  /// namespaced domain and linkrole attributes win, then any attribute with that local name
  /// ("hierarchy" also counts as link role). The first document to name a metric wins, and an
  /// unparsable document is skipped whole.
  /// </summary>
  private Dictionary<string, DnbEnumerationDomain> LoadDnbEnumerationDomainsByConcept()
  {
    var result = new Dictionary<string, DnbEnumerationDomain>(StringComparer.OrdinalIgnoreCase);
    foreach (var doc in this.store.DocumentsEndingWith("dict/met/met.xsd"))
    {
      try
      {
        var xml = XDocument.Parse(this.store.ReadText(doc), LoadOptions.PreserveWhitespace);
        foreach (var element in xml.Descendants().Where(e => e.Name.LocalName == "element"))
        {
          var name = element.Attribute("name")?.Value ?? "";
          if (!name.StartsWith("ei", StringComparison.OrdinalIgnoreCase))
          {
            continue;
          }

          var type = element.Attribute("type")?.Value ?? "";
          if (!type.EndsWith("enumerationItemType", StringComparison.OrdinalIgnoreCase))
          {
            continue;
          }

          var enumerationDomain = element.Attribute(XName.Get("domain", "http://xbrl.org/2014/extensible-enumerations"))?.Value
            ?? element.Attributes().FirstOrDefault(a => a.Name.LocalName == "domain")?.Value
            ?? "";
          var linkRole = element.Attribute(XName.Get("linkrole", "http://xbrl.org/2014/extensible-enumerations"))?.Value
            ?? element.Attributes().FirstOrDefault(a => a.Name.LocalName is "linkrole" or "hierarchy")?.Value
            ?? "";
          var prefix = DnbMemberPrefixForDomain(enumerationDomain);
          if (prefix.Length > 0)
          {
            result.TryAdd(name, new DnbEnumerationDomain { Prefix = prefix, LinkRole = linkRole });
          }
        }
      }
      catch
      {
      }
    }

    return result;
  }

  private string LoadDnbRoleDomain(DnbEnumerationDomain domain)
  {
    // The role's last path segment keys the cache, so two roles ending in the same segment under
    // one prefix share an entry.
    var key = RoleKey(domain.LinkRole);
    var sourceKey = "domain-role:" + domain.Prefix + ":" + key;
    if (this.setBySourceKey.TryGetValue(sourceKey, out var existing))
    {
      return existing;
    }

    var options = new List<RenderedEnumerationOption>();
    // Uses the first scope where both a hierarchy and a label file exist and stops there even if
    // parsing fails, so a later scope is not tried.
    foreach (var scope in PrefixScopes(domain.Prefix))
    {
      var needle = "/dom/" + scope + "/";
      var hierarchy = this.store.DocumentsEndingWith("hier-def.xml").FirstOrDefault(d => d.Path.Contains(needle, StringComparison.OrdinalIgnoreCase));
      var labels = this.store.DocumentsEndingWith("mem-lab-en.xml").FirstOrDefault(d => d.Path.Contains(needle, StringComparison.OrdinalIgnoreCase));
      if (hierarchy == null || labels == null)
      {
        continue;
      }

      try
      {
        var memberIds = DnbRoleMemberIds(this.store.ReadText(hierarchy), domain.LinkRole);
        options.AddRange(ParseDomainOptionsForMembers(this.store.ReadText(labels), domain.Prefix, memberIds));
      }
      catch
      {
      }

      break;
    }

    // The link role itself becomes the lookup key. The cache entry is written only for a non-empty
    // result, so an empty domain is rebuilt on every call.
    var id = this.AddSet("domain", domain.Prefix + "_" + key, domain.Prefix, [domain.LinkRole], options, mapValues: false);
    if (id.Length > 0)
    {
      this.setBySourceKey[sourceKey] = id;
    }

    return id;
  }

  private string LoadFallbackPrefix(string prefix)
  {
    // On a repeat call, returns the id stored under "domain:" + prefix by AddSet, or "" if the
    // first attempt found no options.
    if (!this.loadedFallbackPrefixes.Add(prefix))
    {
      return this.setBySourceKey.GetValueOrDefault("domain:" + prefix, "");
    }

    var options = new List<RenderedEnumerationOption>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var scope in PrefixScopes(prefix))
    {
      var needle = "/dom/" + scope + "/";
      // Collects labels from every matching file across all scopes. The first label for a value
      // wins, and sort order is 1-based in the order found.
      foreach (var doc in this.store.DocumentsEndingWith("-lab-en.xml").Where(d => d.Path.Contains(needle, StringComparison.OrdinalIgnoreCase)))
      {
        try
        {
          // ParseDomainOptions runs lazily, so its parse errors surface inside this try. Options
          // yielded before the error stay in the list.
          foreach (var option in ParseDomainOptions(this.store.ReadText(doc), prefix))
          {
            if (seen.Add(option.Value))
            {
              option.SortOrder = options.Count + 1;
              options.Add(option);
            }
          }
        }
        catch
        {
        }
      }
    }

    return this.AddSet("domain", prefix, prefix, [prefix], options);
  }

  /// <summary>
  /// Maps each loc's xlink label to the fragment after '#', and each standard-role label resource
  /// to its trimmed text, then yields one option per arc joining the two. Duplicate xlink labels
  /// make ToDictionary throw.
  /// </summary>
  private static IEnumerable<RenderedEnumerationOption> ParseDomainOptions(string xml, string prefix)
  {
    var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
    var locs = doc.Descendants()
      .Where(e => e.Name.LocalName == "loc")
      .Select(e => new { Label = RenderNameUtils.Xlink(e, "label"), Href = RenderNameUtils.Xlink(e, "href") })
      .Where(e => e.Label.Length > 0 && e.Href.Contains('#'))
      .ToDictionary(e => e.Label, e => e.Href[(e.Href.IndexOf('#') + 1)..], StringComparer.Ordinal);
    var texts = doc.Descendants()
      .Where(e => e.Name.LocalName == "label" && (RenderNameUtils.Xlink(e, "role") == "http://www.xbrl.org/2003/role/label" || RenderNameUtils.Xlink(e, "role") == "http://www.xbrl.org/2008/role/label") && RenderNameUtils.Xlink(e, "label").Length > 0)
      .ToDictionary(e => RenderNameUtils.Xlink(e, "label"), e => e.Value.Trim(), StringComparer.Ordinal);

    foreach (var arc in doc.Descendants().Where(e => e.Name.LocalName == "arc" || e.Name.LocalName.EndsWith("Arc", StringComparison.Ordinal)))
    {
      if (!locs.TryGetValue(RenderNameUtils.Xlink(arc, "from"), out var id) || !texts.TryGetValue(RenderNameUtils.Xlink(arc, "to"), out var text))
      {
        continue;
      }

      // Options whose id gives no local name are dropped.
      var local = LabelIdToLocal(id);
      if (local.Length == 0)
      {
        continue;
      }

      yield return new RenderedEnumerationOption
      {
        Value = prefix + ":" + local,
        Label = text
      };
    }
  }

  /// <summary>
  /// Reads only the first definitionLink whose role matches exactly. It returns the targets of its
  /// direct definitionArc children in arc order, without duplicates, skipping any id that contains
  /// "dom" in any case.
  /// </summary>
  private static List<string> DnbRoleMemberIds(string xml, string linkRole)
  {
    var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
    var link = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "definitionLink" && RenderNameUtils.Xlink(e, "role").Equals(linkRole, StringComparison.Ordinal));
    if (link == null)
    {
      return [];
    }

    var idsByLabel = link.Elements()
      .Where(e => e.Name.LocalName == "loc")
      .Select(e => new { Label = RenderNameUtils.Xlink(e, "label"), Href = RenderNameUtils.Xlink(e, "href") })
      .Where(e => e.Label.Length > 0 && e.Href.Contains('#'))
      .ToDictionary(e => e.Label, e => e.Href[(e.Href.IndexOf('#') + 1)..], StringComparer.Ordinal);

    var ids = new List<string>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var arc in link.Elements().Where(e => e.Name.LocalName == "definitionArc"))
    {
      if (!idsByLabel.TryGetValue(RenderNameUtils.Xlink(arc, "to"), out var id))
      {
        continue;
      }

      if (id.Contains("dom", StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      if (seen.Add(id))
      {
        ids.Add(id);
      }
    }

    return ids;
  }

  private static IEnumerable<RenderedEnumerationOption> ParseDomainOptionsForMembers(string xml, string prefix, IReadOnlyCollection<string> memberIds)
  {
    if (memberIds.Count == 0)
    {
      yield break;
    }

    var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
    var locs = doc.Descendants()
      .Where(e => e.Name.LocalName == "loc")
      .Select(e => new { Label = RenderNameUtils.Xlink(e, "label"), Href = RenderNameUtils.Xlink(e, "href") })
      .Where(e => e.Label.Length > 0 && e.Href.Contains('#'))
      .ToDictionary(e => e.Label, e => e.Href[(e.Href.IndexOf('#') + 1)..], StringComparer.Ordinal);
    // The first label text found for an id is kept.
    var labelsById = new Dictionary<string, string>(StringComparer.Ordinal);
    var texts = doc.Descendants()
      .Where(e => e.Name.LocalName == "label" && (RenderNameUtils.Xlink(e, "role") == "http://www.xbrl.org/2003/role/label" || RenderNameUtils.Xlink(e, "role") == "http://www.xbrl.org/2008/role/label") && RenderNameUtils.Xlink(e, "label").Length > 0)
      .ToDictionary(e => RenderNameUtils.Xlink(e, "label"), e => e.Value.Trim(), StringComparer.Ordinal);

    foreach (var arc in doc.Descendants().Where(e => e.Name.LocalName == "arc" || e.Name.LocalName.EndsWith("Arc", StringComparison.Ordinal)))
    {
      if (locs.TryGetValue(RenderNameUtils.Xlink(arc, "from"), out var id) && texts.TryGetValue(RenderNameUtils.Xlink(arc, "to"), out var text))
      {
        labelsById.TryAdd(id, text);
      }
    }

    var order = 0;
    // Output follows memberIds order, not label-file order. Members without a label are skipped
    // without using up an order number.
    foreach (var memberId in memberIds)
    {
      if (!labelsById.TryGetValue(memberId, out var text))
      {
        continue;
      }

      var local = LabelIdToLocal(memberId);
      if (local.Length > 0)
      {
        yield return new RenderedEnumerationOption
        {
          Value = prefix + ":" + local,
          Label = text,
          SortOrder = order++
        };
      }
    }
  }

  /// <summary>
  /// Cleans the seed to [A-Za-z0-9_], caps it at 200 characters, then appends _2, _3 and so on. For
  /// example, "enum_F 01_json_c010" becomes "enum_F_01_json_c010", and a second set with that seed
  /// becomes "enum_F_01_json_c010_2".
  /// </summary>
  private string UniqueSetId(string seed)
  {
    var id = Regex.Replace(seed, "[^A-Za-z0-9_]", "_");
    if (id.Length > 200)
    {
      id = id[..200];
    }

    var candidate = id;
    var suffix = 2;
    while (this.sets.ContainsKey(candidate))
    {
      candidate = id + "_" + suffix.ToString(CultureInfo.InvariantCulture);
      suffix++;
    }

    return candidate;
  }

  /// <summary>
  /// For "C0010" this yields "C0010", "c0010", then "0010" and "10" from the letter-plus-digits
  /// rule. A prefixed value also yields its LocalPart in both cases. Duplicates are harmless
  /// because callers use TryAdd or overwrite.
  /// </summary>
  private static IEnumerable<string> KeyVariants(string value)
  {
    value = value.Trim();
    if (value.Length == 0)
    {
      yield break;
    }

    yield return value;
    yield return value.ToLowerInvariant();

    var local = RenderNameUtils.LocalPart(value);
    if (!local.Equals(value, StringComparison.Ordinal))
    {
      yield return local;
      yield return local.ToLowerInvariant();
    }

    if (value.Length > 1 && char.IsLetter(value[0]) && value.Skip(1).All(char.IsDigit))
    {
      var digits = value[1..];
      yield return digits;
      yield return digits.TrimStart('0');
    }
  }

  /// <summary>
  /// Directory names to search under "/dom/". "eba_A_BC" gives "eba_A_BC", "a_bc" and "bc".
  /// "s2c_XY" gives "s2c_XY" and "xy". "dnb_A_BC" gives "dnb_A_BC", "A_BC" and "bc". Any other
  /// prefix gives only itself.
  /// </summary>
  private static IEnumerable<string> PrefixScopes(string prefix)
  {
    yield return prefix;
    if (prefix.StartsWith("eba_", StringComparison.OrdinalIgnoreCase))
    {
      var tail = prefix[4..];
      if (tail.Length == 0)
      {
        yield break;
      }

      yield return tail.ToLowerInvariant();
      var underscore = tail.LastIndexOf('_');
      if (underscore >= 0 && underscore < tail.Length - 1)
      {
        yield return tail[(underscore + 1)..].ToLowerInvariant();
      }

      yield break;
    }

    if (prefix.StartsWith("s2c_", StringComparison.OrdinalIgnoreCase))
    {
      var tail = prefix["s2c_".Length..];
      if (tail.Length > 0)
      {
        yield return tail.ToLowerInvariant();
      }

      yield break;
    }

    if (prefix.StartsWith("dnb_", StringComparison.OrdinalIgnoreCase))
    {
      var tail = prefix["dnb_".Length..];
      if (tail.Length > 0)
      {
        yield return tail;
        var underscore = tail.LastIndexOf('_');
        if (underscore >= 0 && underscore < tail.Length - 1)
        {
          yield return tail[(underscore + 1)..].ToLowerInvariant();
        }
      }
    }
  }

  /// <summary>
  /// Uses the domain's LocalPart and ensures one "dnb_" prefix. "x:dnb_ab" and "x:ab" both give
  /// "dnb_ab", and an empty LocalPart gives "".
  /// </summary>
  private static string DnbMemberPrefixForDomain(string domain)
  {
    var local = RenderNameUtils.LocalPart(domain);
    if (local.Length == 0)
    {
      return "";
    }

    return local.StartsWith("dnb_", StringComparison.OrdinalIgnoreCase) ? local : "dnb_" + local;
  }

  /// <summary>
  /// Trailing slashes are ignored before taking the last segment, so "a/b/c/" gives "c". A role
  /// without a slash is returned trimmed.
  /// </summary>
  private static string RoleKey(string linkRole)
  {
    var trimmed = linkRole.Trim().TrimEnd('/');
    if (trimmed.Length == 0)
    {
      return "";
    }

    var slash = trimmed.LastIndexOf('/');
    return slash >= 0 && slash < trimmed.Length - 1 ? trimmed[(slash + 1)..] : trimmed;
  }

  /// <summary>
  /// Ids starting with "dnb_" just lose that prefix. Otherwise the leftmost trailing identifier is
  /// taken, with an optional "_digits" suffix dropped, so "eba_x12" and "eba_x12_3" both give
  /// "x12". An id the pattern cannot match is returned whole.
  /// </summary>
  private static string LabelIdToLocal(string id)
  {
    if (id.StartsWith("dnb_", StringComparison.Ordinal) && id.Length > "dnb_".Length)
    {
      return id["dnb_".Length..];
    }

    var match = Regex.Match(id, @"([A-Za-z][A-Za-z0-9]*?)(?:_\d+)?$");
    return match.Success ? match.Groups[1].Value : id;
  }

  /// <summary>
  /// Requires a colon that is neither first nor last, so "a:b" passes while ":b", "a:" and "ab"
  /// fail.
  /// </summary>
  private static bool LooksLikeQNameValue(string value)
  {
    var colon = value.IndexOf(':');
    return colon > 0 && colon < value.Length - 1;
  }

  /// <summary>
  /// Only numbers that fit an int count. Fractions, strings and booleans fall back to the running
  /// index.
  /// </summary>
  private static int JsonSortOrder(JsonElement value, int fallback) => value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : fallback;

  /// <summary>
  /// Strings are trimmed, numbers keep their JSON text, and booleans become "true" or "false".
  /// Null, objects and arrays become "", which callers treat as absent.
  /// </summary>
  private static string JsonScalarText(JsonElement value) => value.ValueKind switch
  {
    JsonValueKind.String => value.GetString()?.Trim() ?? "",
    JsonValueKind.Number => value.GetRawText(),
    JsonValueKind.True => "true",
    JsonValueKind.False => "false",
    _ => ""
  };
}
