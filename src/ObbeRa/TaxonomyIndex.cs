/*
 * Builds an in-memory map of taxonomy concepts, keyed by namespace and local name, from XML schema
 * documents obtained through a TaxonomyStore. LoadEntrypoint first tries an on-disk binary cache,
 * keyed by a hash of the cache version, the entry reference and the store's package names. On a
 * miss it parses the entry schema, follows its imports recursively and writes the cache.
 * FindConcept answers lookups from the map and, on a miss, can load one extra schema per namespace
 * through MissingConceptSchemaResolver. Every load path shares the concepts dictionary and
 * loadedSchemaKeys, so later loads add to or overwrite earlier entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ObbeRa
{
    public sealed class TaxonomyIndex
    {
        // Bump whenever the schema parser changes so older on-disk indexes are rebuilt.
        private const int IndexCacheVersion = 2;

        private readonly TaxonomyStore store;
        private readonly Dictionary<string, Concept> concepts = new Dictionary<string, Concept>();
        /// <summary>
        /// Package-index-plus-path keys of schemas parsed with their imports followed; schemas
        /// parsed without imports are never added here.
        /// </summary>
        private readonly HashSet<string> loadedSchemaKeys = new HashSet<string>();
        /// <summary>
        /// Namespaces for which FindConcept has already asked the resolver, whether or not the
        /// fetch found anything; this set is never cleared.
        /// </summary>
        private readonly HashSet<string> attemptedNamespaces = new HashSet<string>();

        public TaxonomyIndex(TaxonomyStore store)
        {
            this.store = store;
        }

        public int ConceptCount => concepts.Count;
        /// <summary>
        /// Maps a namespace URI to a schema URL to fetch on a lookup miss; a null resolver or a
        /// null result skips the fetch.
        /// </summary>
        public Func<string, string> MissingConceptSchemaResolver { get; set; }

        public void LoadEntrypoint(string schemaRef)
        {
            // A cache hit replaces the concept map wholesale and skips all parsing, so nothing is
            // written back.
            if (TryReadIndexCache(schemaRef))
            {
                return;
            }
            LoadSchemaUrl(schemaRef, true);
            // Reached only after a full parse succeeds; an exception from LoadSchemaUrl propagates
            // and skips the write.
            WriteIndexCache(schemaRef);
        }

        public Concept FindConcept(string namespaceUri, string localName)
        {
            var key = Key(namespaceUri, localName);
            if (concepts.TryGetValue(key, out var found))
            {
                return found;
            }

            // Bound the on-demand schema fetches to one attempt per namespace, so
            // an invalid concept reference can't turn into unbounded taxonomy traffic.
            if (attemptedNamespaces.Add(namespaceUri))
            {
                var schemaUrl = MissingConceptSchemaResolver?.Invoke(namespaceUri);
                if (schemaUrl != null)
                {
                    // Imports are not followed here and failures are swallowed, so a bad URL just
                    // leaves the concept missing.
                    TryLoadSchemaUrl(schemaUrl, false);
                }
            }
            // The second lookup finds the concept if the fetched schema declared it; otherwise it
            // returns null, and later calls for the same namespace return null without fetching.
            return concepts.TryGetValue(key, out found) ? found : null;
        }

        /// <summary>
        /// Returns false on any exception from resolving, reading or parsing; concepts added before
        /// the failure stay in the map.
        /// </summary>
        public bool TryLoadSchemaUrl(string url, bool followLocalImports)
        {
            try
            {
                LoadSchemaUrl(url, followLocalImports);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void LoadSchemaUrl(string url, bool followLocalImports)
        {
            // A null resolution becomes an exception, so TryLoadSchemaUrl reports false and
            // LoadEntrypoint fails.
            var document = store.ResolveUrl(url) ?? throw new InvalidOperationException("taxonomy document not found: " + url);
            LoadSchemaDocument(document, followLocalImports);
        }

        private void LoadSchemaDocument(TaxonomyStore.ResolvedDocument document, bool followLocalImports)
        {
            // Package index plus path identifies a document. Checking it first stops import cycles
            // and repeated parses. A schema read without its imports is not marked, so a later
            // import of it still follows them.
            var key = document.PackageIndex + "\n" + document.Path;
            // With imports followed, the first visit adds the key and parses, and a second visit
            // sees Add return false and stops; without imports, a key already present stops early,
            // otherwise the schema parses and the key stays absent.
            if (followLocalImports ? !loadedSchemaKeys.Add(key) : loadedSchemaKeys.Contains(key))
            {
                return;
            }

            var parsed = ParseSchema(store.ReadText(document));
            foreach (var concept in parsed.Concepts)
            {
                // Indexer assignment means a concept declared again in a later schema replaces the
                // earlier one instead of throwing.
                concepts[Key(concept.NamespaceUri, concept.Name)] = concept;
            }

            if (!followLocalImports)
            {
                return;
            }

            foreach (var import in parsed.Imports)
            {
                if (string.IsNullOrWhiteSpace(import.SchemaLocation))
                {
                    continue;
                }

                // Absolute locations go through the store's URL resolution; anything else is
                // resolved relative to the importing document.
                var resolved = TaxonomyStore.IsAbsoluteUrl(import.SchemaLocation)
                    ? store.ResolveUrl(import.SchemaLocation)
                    : store.ResolveRelative(document, import.SchemaLocation);
                // Unresolvable imports are skipped silently, unlike the entry schema, which
                // throws.
                if (resolved != null)
                {
                    LoadSchemaDocument(resolved, true);
                }
            }
        }

        /// <summary>
        /// Makes one forward pass over every element at any depth: a schema element sets the target
        /// namespace, an import with a non-empty schemaLocation is recorded, and an element with a
        /// name attribute becomes a concept under the latest target namespace.
        /// </summary>
        private static ParsedSchema ParseSchema(string xml)
        {
            var result = new ParsedSchema();
            using (var reader = XmlReader.Create(new StringReader(xml), XmlTaxonomyParsers.ReaderSettings()))
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    if (reader.LocalName == "schema")
                    {
                        result.TargetNamespace = reader.GetAttribute("targetNamespace") ?? "";
                    }
                    else if (reader.LocalName == "import")
                    {
                        var location = reader.GetAttribute("schemaLocation") ?? "";
                        if (location.Length > 0)
                        {
                            result.Imports.Add(new SchemaImport(reader.GetAttribute("namespace") ?? "", location));
                        }
                    }
                    else if (reader.LocalName == "element")
                    {
                        var name = reader.GetAttribute("name");
                        // Elements seen before any non-empty targetNamespace are dropped, because
                        // a concept needs a namespace for its key.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(result.TargetNamespace))
                        {
                            // Abstract is true only for "true" or "1"; Nillable is true unless the
                            // attribute is exactly "false" or "0", so a missing nillable attribute
                            // yields true.
                            result.Concepts.Add(new Concept
                            {
                                NamespaceUri = result.TargetNamespace,
                                Name = name,
                                Type = reader.GetAttribute("type") ?? "",
                                SubstitutionGroup = reader.GetAttribute("substitutionGroup") ?? "",
                                PeriodType = reader.GetAttribute("periodType") ?? "",
                                Abstract = IsTrue(reader.GetAttribute("abstract")),
                                Nillable = !IsFalse(reader.GetAttribute("nillable"))
                            });
                        }
                    }
                }
            }

            return result;
        }

        private static string Key(string namespaceUri, string localName)
        {
            // Joins with a newline: namespace "ns" and name "Assets" give "ns\nAssets"; cache
            // loading rebuilds keys the same way.
            return namespaceUri + "\n" + localName;
        }

        private static bool IsTrue(string value)
        {
            return value == "true" || value == "1";
        }

        private static bool IsFalse(string value)
        {
            return value == "false" || value == "0";
        }

        private sealed class ParsedSchema
        {
            public string TargetNamespace { get; set; } = "";
            public List<SchemaImport> Imports { get; } = new List<SchemaImport>();
            public List<Concept> Concepts { get; } = new List<Concept>();
        }

        private sealed record SchemaImport(string NamespaceUri, string SchemaLocation);

        /// <summary>
        /// Hashes the version, entry reference and each package name, one per line, so a different
        /// package set, package order or cache version gives a different file name.
        /// </summary>
        private string IndexCacheKey(string schemaRef)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(IndexCacheVersion).Append('\n').Append(schemaRef).Append('\n');
            foreach (var name in store.PackageNames())
            {
                sb.Append(name).Append('\n');
            }
            return NetCompat.Sha256Hex(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
        }

        private static string IndexCachePath(string cacheKey)
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Penguin",
                "TaxonomyIndexCache");
            // Runs on every call and does nothing if the folder exists, so both read and write can
            // rely on it.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, cacheKey + ".bin");
        }

        /// <summary>
        /// Expects exactly the layout WriteIndexCache produces: version, count, then per concept
        /// five length-prefixed strings in fixed order and two booleans. Any read error clears the
        /// concept map and reports a miss, so a full parse follows.
        /// </summary>
        private bool TryReadIndexCache(string schemaRef)
        {
            try
            {
                var path = IndexCachePath(IndexCacheKey(schemaRef));
                if (!File.Exists(path))
                {
                    return false;
                }
                using (var reader = new BinaryReader(File.OpenRead(path), System.Text.Encoding.UTF8))
                {
                    // The version is checked inside the file as well as through the hashed key.
                    if (reader.ReadInt32() != IndexCacheVersion)
                    {
                        return false;
                    }
                    concepts.Clear();
                    loadedSchemaKeys.Clear();
                    var count = reader.ReadInt32();
                    for (var i = 0; i < count; i++)
                    {
                        var concept = new Concept
                        {
                            NamespaceUri = reader.ReadString(),
                            Name = reader.ReadString(),
                            Type = reader.ReadString(),
                            SubstitutionGroup = reader.ReadString(),
                            PeriodType = reader.ReadString(),
                            Abstract = reader.ReadBoolean(),
                            Nillable = reader.ReadBoolean()
                        };
                        concepts[Key(concept.NamespaceUri, concept.Name)] = concept;
                    }
                }
                return true;
            }
            catch
            {
                concepts.Clear();
                return false;
            }
        }

        /// <summary>
        /// Writes to a .tmp file and moves it to the final name only once fully written, so an
        /// interrupted write leaves no partial file at the final path. Field order must stay in
        /// step with TryReadIndexCache.
        /// </summary>
        private void WriteIndexCache(string schemaRef)
        {
            try
            {
                var path = IndexCachePath(IndexCacheKey(schemaRef));
                var tempPath = path + ".tmp";
                using (var writer = new BinaryWriter(File.Create(tempPath), System.Text.Encoding.UTF8))
                {
                    writer.Write(IndexCacheVersion);
                    writer.Write(concepts.Count);
                    foreach (var concept in concepts.Values)
                    {
                        writer.Write(concept.NamespaceUri);
                        writer.Write(concept.Name);
                        writer.Write(concept.Type);
                        writer.Write(concept.SubstitutionGroup);
                        writer.Write(concept.PeriodType);
                        writer.Write(concept.Abstract);
                        writer.Write(concept.Nillable);
                    }
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tempPath, path);
            }
            catch
            {
                // Cache write failures are non-fatal.
            }
        }
    }

    /// <summary>
    /// Plain data for one schema element declaration; the type checks below match Type mostly by
    /// case-insensitive substring.
    /// </summary>
    public sealed class Concept
    {
        public string NamespaceUri { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string SubstitutionGroup { get; set; } = "";
        public string PeriodType { get; set; } = "";
        public bool Abstract { get; set; }
        /// <summary>
        /// Defaults to true, matching ParseSchema's handling of a missing nillable attribute.
        /// </summary>
        public bool Nillable { get; set; } = true;

        public bool IsNumeric()
        {
            var type = Type.ToLowerInvariant();
            // Matches substrings of the lowercased type: "xbrli:monetaryItemType" matches, as does
            // any type starting with "num:", while "xbrli:stringItemType" does not.
            return type.Contains("monetaryitemtype") || type.Contains("sharesitemtype") || type.Contains("decimalitemtype") || type.Contains("integeritemtype") || type.Contains("nonnegativeintegeritemtype") || type.Contains("percentitemtype") || type.StartsWith("num:", StringComparison.Ordinal);
        }

        public bool IsMonetary()
        {
            return Type.IndexOf("monetaryItemType", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool IsBoolean()
        {
            return Type.IndexOf("booleanItemType", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public bool IsEnumeration()
        {
            var type = Type.ToLowerInvariant();
            // Both names are needed, because "enumerationsetitemtype" does not contain
            // "enumerationitemtype".
            return type.Contains("enumerationitemtype") || type.Contains("enumerationsetitemtype");
        }
    }
}
