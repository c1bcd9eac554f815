/*
 * Streams three kinds of taxonomy package XML with XmlReader: catalog rewrite rules, package
 * metadata with its entry points, and label linkbases as concept and label pairs. Each parser
 * makes one forward pass and keeps its context in local variables that opening and closing
 * elements set and clear, so element order in the input matters. All readers share ReaderSettings,
 * which ignores DTDs and disables external resolution; TaxonomyIndex reuses those settings for
 * schemas.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ObbeRa
{
    public static class XmlTaxonomyParsers
    {
        /// <summary>
        /// Collects every rewriteURI element anywhere in the document. A missing or empty
        /// uriStartString drops the rule, but an empty rewritePrefix is kept and joined to
        /// baseDirectory by JoinZipPath.
        /// </summary>
        public static List<TaxonomyStore.RewriteRule> ParseCatalog(string xml, string baseDirectory)
        {
            var result = new List<TaxonomyStore.RewriteRule>();
            using (var reader = XmlReader.Create(new StringReader(xml), ReaderSettings()))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "rewriteURI")
                    {
                        var start = reader.GetAttribute("uriStartString");
                        var prefix = reader.GetAttribute("rewritePrefix");
                        if (!string.IsNullOrEmpty(start) && prefix != null)
                        {
                            result.Add(new TaxonomyStore.RewriteRule(start, TaxonomyStore.JoinZipPath(baseDirectory, prefix)));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// currentEntrypoint is non-null between an entryPoint start tag and its end tag, and
        /// routes name, description and version text to that entry point instead of the package.
        /// currentTextElement names the open metadata element whose text is captured.
        /// </summary>
        public static TaxonomyStore.PackageInfo ParsePackageInfo(string xml)
        {
            var info = new TaxonomyStore.PackageInfo();
            TaxonomyStore.EntrypointInfo currentEntrypoint = null;
            string currentTextElement = null;
            using (var reader = XmlReader.Create(new StringReader(xml), ReaderSettings()))
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.LocalName == "entryPoint")
                            {
                                currentEntrypoint = new TaxonomyStore.EntrypointInfo();
                            }
                            else if (currentEntrypoint != null && reader.LocalName == "entryPointDocument")
                            {
                                // Tries an unprefixed href, then one written literally with the
                                // xlink prefix; a later entryPointDocument in the same entry point
                                // overwrites the earlier href.
                                currentEntrypoint.Href = reader.GetAttribute("href") ?? reader.GetAttribute("xlink:href") ?? "";
                            }
                            else if (IsPackageTextElement(reader.LocalName))
                            {
                                currentTextElement = reader.LocalName;
                            }
                            break;
                        case XmlNodeType.Text:
                            // Text outside any recognised element is ignored; if an element holds
                            // several text nodes, the last one wins.
                            if (currentTextElement != null)
                            {
                                var text = reader.Value.Trim();
                                if (currentEntrypoint != null)
                                {
                                    // identifier, publisher, publisherURL and publicationDate
                                    // inside an entry point are dropped.
                                    if (currentTextElement == "name") currentEntrypoint.Name = text;
                                    else if (currentTextElement == "description") currentEntrypoint.Description = text;
                                    else if (currentTextElement == "version") currentEntrypoint.Version = text;
                                }
                                else
                                {
                                    if (currentTextElement == "identifier") info.Identifier = text;
                                    else if (currentTextElement == "name") info.Name = text;
                                    else if (currentTextElement == "description") info.Description = text;
                                    else if (currentTextElement == "version") info.Version = text;
                                    else if (currentTextElement == "publisher") info.Publisher = text;
                                    else if (currentTextElement == "publisherURL") info.PublisherUrl = text;
                                    else if (currentTextElement == "publicationDate") info.PublicationDate = text;
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // Only the matching end tag clears this, so text that follows a nested
                            // unrecognised child element still counts.
                            if (reader.LocalName == currentTextElement) currentTextElement = null;
                            if (reader.LocalName == "entryPoint" && currentEntrypoint != null)
                            {
                                // Entry points are added in document order, each on its closing
                                // tag.
                                info.Entrypoints.Add(currentEntrypoint);
                                currentEntrypoint = null;
                            }
                            break;
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Returns (concept local name, label text) pairs. locators maps a loc label to the concept
        /// named in its href fragment, resourceTexts holds label text by resource label, and arcs
        /// fill labelToConcept. A pair is emitted when the second of the two facts arrives, whether
        /// the arc comes before or after the label resource. An arc whose from locator has not been
        /// seen yet is ignored, so locators must come before their arcs.
        /// </summary>
        public static List<(string, string)> ParseLabels(string xml)
        {
            var locators = new Dictionary<string, string>();
            var resourceTexts = new Dictionary<string, string>();
            var labelToConcept = new Dictionary<string, string>();
            var labels = new List<(string, string)>();
            string currentLabelResource = null;
            using (var reader = XmlReader.Create(new StringReader(xml), ReaderSettings()))
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.LocalName == "loc")
                            {
                                var labelName = reader.GetAttribute("label") ?? reader.GetAttribute("xlink:label");
                                var href = reader.GetAttribute("href") ?? reader.GetAttribute("xlink:href");
                                if (!string.IsNullOrEmpty(labelName) && !string.IsNullOrEmpty(href))
                                {
                                    // The href "a.xsd#Assets" stores "Assets"; an href with no
                                    // fragment stores "", which AddCompletedLabel later rejects.
                                    locators[labelName] = ConceptLocalNameFromHref(href);
                                }
                            }
                            else if (reader.LocalName == "label")
                            {
                                // Text is captured for this resource until its end tag; a null
                                // label attribute captures nothing.
                                currentLabelResource = reader.GetAttribute("label") ?? reader.GetAttribute("xlink:label");
                            }
                            else if (reader.LocalName == "labelArc" || reader.LocalName == "arc")
                            {
                                var from = reader.GetAttribute("from") ?? reader.GetAttribute("xlink:from");
                                var to = reader.GetAttribute("to") ?? reader.GetAttribute("xlink:to");
                                // Both labelArc and a generic arc link a locator to a label
                                // resource; a second arc to the same resource replaces the
                                // concept.
                                if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to) && locators.TryGetValue(from, out var concept))
                                {
                                    labelToConcept[to] = concept;
                                    AddCompletedLabel(to, resourceTexts, labelToConcept, labels);
                                }
                            }
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            if (currentLabelResource != null)
                            {
                                // Overwrites rather than appends, so a label split across several
                                // text or CDATA nodes keeps only the last piece.
                                resourceTexts[currentLabelResource] = reader.Value.Trim();
                            }
                            break;
                        case XmlNodeType.EndElement:
                            if (reader.LocalName == "label")
                            {
                                if (currentLabelResource != null)
                                {
                                    // Emits now if an arc already linked this resource; otherwise
                                    // the text waits for a later arc.
                                    AddCompletedLabel(currentLabelResource, resourceTexts, labelToConcept, labels);
                                }
                                currentLabelResource = null;
                            }
                            break;
                    }
                }
            }

            return labels;
        }

        private static string ConceptLocalNameFromHref(string href)
        {
            var hash = href.IndexOf('#');
            // Returns the part after the first '#', or "" when there is none or it is the last
            // character, so "a.xsd#" gives "".
            return hash >= 0 && hash + 1 < href.Length ? href.Substring(hash + 1) : "";
        }

        private static bool IsPackageTextElement(string localName)
        {
            switch (localName)
            {
                case "identifier":
                case "name":
                case "description":
                case "version":
                case "publisher":
                case "publisherURL":
                case "publicationDate":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns a new settings object on each call. DTDs are skipped and XmlResolver is null, so
        /// no external documents are fetched; ignoring comments and processing instructions keeps
        /// them out of the text handling in the parsers above.
        /// </summary>
        public static XmlReaderSettings ReaderSettings()
        {
            return new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };
        }

        /// <summary>
        /// Requires both stored text and a non-empty concept for the resource. Removing the text
        /// after emitting means a later arc to the same resource adds nothing, so each stored text
        /// yields at most one pair.
        /// </summary>
        private static void AddCompletedLabel(string labelResource, Dictionary<string, string> resourceTexts, Dictionary<string, string> labelToConcept, List<(string, string)> labels)
        {
            if (resourceTexts.TryGetValue(labelResource, out var text) && labelToConcept.TryGetValue(labelResource, out var concept) && concept.Length > 0)
            {
                labels.Add((concept, text));
                resourceTexts.Remove(labelResource);
            }
        }
    }
}
