using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ObbeRa
{
    /// <summary>
    /// Reads a taxonomy registry. With no path the registry named by PENGUIN_TAXONOMY_REGISTRY is
    /// read, else the default registry shipped inside this library.
    /// </summary>
    public static class RegistryLoader
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public static TaxonomyRegistry Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                path = Environment.GetEnvironmentVariable("PENGUIN_TAXONOMY_REGISTRY");
            }
            string json;
            if (string.IsNullOrWhiteSpace(path))
            {
                using (var stream = typeof(RegistryLoader).Assembly.GetManifestResourceStream("ObbeRa.registry.json"))
                using (var reader = new StreamReader(stream))
                {
                    json = reader.ReadToEnd();
                }
            }
            else
            {
                json = File.ReadAllText(path);
            }
            return JsonSerializer.Deserialize<TaxonomyRegistry>(json, Options) ?? throw new InvalidDataException("taxonomy registry is empty: " + path);
        }

        /// <summary>
        /// The newest taxonomy with an entrypoint whose schemaRefs hold the given one; throws when
        /// the registry has none.
        /// </summary>
        public static Taxonomy FindForEntrypoint(string registryPath, string entrypoint)
        {
            return Load(registryPath).Taxonomies
                       .Where(t => t.Entrypoints.Any(e => e.SchemaRefs.Contains(entrypoint, StringComparer.Ordinal)))
                       .OrderByDescending(TaxonomyOrder.SortKey, StringComparer.Ordinal)
                       .FirstOrDefault()
                   ?? throw new InvalidOperationException("no taxonomy in the registry provides entrypoint " + entrypoint);
        }

        /// <summary>
        /// Every string value of a property with the given name, at any depth of the JSON text,
        /// including the strings of an array that such a property holds.
        /// </summary>
        public static IEnumerable<string> ExtractStringValues(string json, string propertyName)
        {
            var values = new List<string>();
            using (var document = JsonDocument.Parse(json))
            {
                Collect(document.RootElement, propertyName, false, values);
            }
            return values;
        }

        private static void Collect(JsonElement element, string propertyName, bool matched, List<string> values)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in element.EnumerateObject())
                    {
                        Collect(property.Value, propertyName, property.NameEquals(propertyName), values);
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var item in element.EnumerateArray())
                    {
                        Collect(item, propertyName, matched, values);
                    }
                    break;
                case JsonValueKind.String:
                    if (matched) values.Add(element.GetString());
                    break;
            }
        }
    }
}
