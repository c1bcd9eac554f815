/*
 * Holds a zip archive in memory and maps each file entry's normalized path to its stored name, so
 * lookups work whether callers use backslashes or leading slashes. Both factories index entries
 * through a temporary archive that is disposed right away, and the instance later reopens the same
 * bytes for reads. ReadText builds on Read, adding UTF-8 decoding and caching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace ObbeRa
{
    // Reads an XBRL filing package. The archive bytes are kept and opened lazily through a shared
    // ZipArchive; entry reads are serialized by a lock and decoded text is cached per path.
    public sealed class ZipPackage
    {
        private readonly byte[] archiveBytes;
        private readonly Dictionary<string, string> entries;
        private readonly Lazy<ZipArchive> archive;
        private readonly object archiveLock = new object();
        private readonly Dictionary<string, string> textCache =
            new Dictionary<string, string>(System.StringComparer.Ordinal);

        private ZipPackage(string label, byte[] archiveBytes, Dictionary<string, string> entries)
        {
            Label = label;
            this.archiveBytes = archiveBytes;
            this.entries = entries;
            // The true flag makes Lazy build the archive once even under concurrent first access;
            // the lock in Read is still needed because ZipArchive reads are not made thread-safe
            // here.
            archive = new Lazy<ZipArchive>(() =>
                new ZipArchive(new MemoryStream(this.archiveBytes, false), ZipArchiveMode.Read), true);
        }

        public string Label { get; }
        public IEnumerable<string> EntryNames => entries.Keys;

        public bool Contains(string path) => entries.ContainsKey(Normalize(path));

        public byte[] Read(string path)
        {
            string normalized = Normalize(path);
            // Throws KeyNotFoundException for paths missing from the index, so callers should
            // check Contains first.
            string entryName = entries[normalized];
            ZipArchiveEntry entry;
            byte[] data;
            lock (archiveLock)
            {
                // The fallback scans all entries for the first whose normalized name matches.
                entry = archive.Value.GetEntry(entryName)
                        ?? archive.Value.Entries.First(e => Normalize(e.FullName) == normalized);
                using (var stream = entry.Open())
                using (var output = new MemoryStream())
                {
                    stream.CopyTo(output);
                    data = output.ToArray();
                }
            }

            return data;
        }

        public string ReadText(string path)
        {
            string normalized = Normalize(path);
            lock (archiveLock)
            {
                if (textCache.TryGetValue(normalized, out string cached))
                    return cached;
            }

            // The cache check and the decode are not under one lock, so two threads may both
            // decode a path; only the first result is stored.
            using (var input = new MemoryStream(Read(normalized)))
            using (var reader = new StreamReader(input, System.Text.Encoding.UTF8, true))
            {
                string text = reader.ReadToEnd();
                lock (archiveLock)
                {
                    if (!textCache.ContainsKey(normalized))
                        textCache.Add(normalized, text);
                }

                return text;
            }
        }

        public static ZipPackage FromFile(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            using (var input = new MemoryStream(bytes, false))
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read, false))
            {
                // The package keeps the byte array itself rather than a copy.
                return new ZipPackage(path, bytes, IndexEntries(zip));
            }
        }

        public static ZipPackage FromBytes(string label, byte[] bytes)
        {
            using (var input = new MemoryStream(bytes))
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read, false))
            {
                return new ZipPackage(label, bytes, IndexEntries(zip));
            }
        }

        private static Dictionary<string, string> IndexEntries(ZipArchive archive)
        {
            var result = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var entry in archive.Entries)
            {
                // Directory entries have an empty Name and are skipped.
                if (string.IsNullOrEmpty(entry.Name))
                    continue;

                // For example "\docs\a.xml" becomes key "docs/a.xml"; if two entries normalize
                // alike, the later one wins.
                result[Normalize(entry.FullName)] = entry.FullName;
            }

            return result;
        }

        /// <summary>
        /// Idempotent, so Read can re-normalize an already normalized path; a null path throws.
        /// </summary>
        public static string Normalize(string path)
            => path.Replace('\\', '/').TrimStart('/');
    }
}
