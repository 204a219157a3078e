/*
 * Turns manifest text into a list of ManifestEntry, one per line in the form "md5|size|path" with
 * an optional fourth field. Blank lines, lines starting with '#', lines with fewer than three
 * fields, a size that is not an integer, or a rejected path are skipped silently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace L2Launcher
{
    internal class ManifestEntry
    {
        public string Md5;
        public long Size;
        public string Path;       // относительный путь с прямыми слэшами
        public bool KeepIfExists; // пользовательский файл: если уже есть - не трогать
    }

    internal static class Manifest
    {
        public static List<ManifestEntry> Parse(string text)
        {
            var list = new List<ManifestEntry>();
            // Removing '\r' makes CRLF and LF text split the same way.
            string[] lines = text.Replace("\r", "").Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] p = line.Split('|');
                if (p.Length < 3) continue;

                long size;
                // NumberStyles.Integer allows surrounding spaces and a sign.
                if (!long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out size))
                    continue;

                // "\system\l2.ini" becomes "system/l2.ini". The path is then dropped if it is
                // empty or contains ".." anywhere (even "a..b") or ':'.
                string rel = p[2].Replace('\\', '/').TrimStart('/');
                if (rel.Length == 0 || rel.Contains("..") || rel.Contains(":"))
                    continue;

                var entry = new ManifestEntry();
                // Lowercased to match the output of HashCache.Hex.
                entry.Md5 = p[0].Trim().ToLowerInvariant();
                entry.Size = size;
                entry.Path = rel;
                // A fourth field of "k", in either case, sets KeepIfExists; any further fields are
                // ignored.
                entry.KeepIfExists = (p.Length > 3 && p[3].Trim().ToLowerInvariant() == "k");
                list.Add(entry);
            }
            return list;
        }
    }
}
