/*
 * Keeps the MD5 of each client file keyed by its relative path and stores them as tab-separated
 * lines in launcher_cache.txt under Settings.Root. Get returns a stored hash only when the file's
 * current size and UTC write ticks match the stamp saved with it; otherwise it hashes the file
 * again and records the new result. Put records a hash that was computed elsewhere. Load fills the
 * dictionary and Save writes it back. Every read and write of the shared dictionary happens under
 * a lock on it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace L2Launcher
{
    internal static class HashCache
    {
        private static string FilePath
        {
            get { return Path.Combine(Settings.Root, "launcher_cache.txt"); }
        }

        // ключ: rel -> "размер|время_ticks|md5"
        private static readonly Dictionary<string, string> map =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void Load()
        {
            lock (map)
            {
                map.Clear();
                // With no cache file the map stays empty, so every Get hashes the file.
                if (!File.Exists(FilePath)) return;
                // If reading fails partway, the lines already parsed stay in the map.
                try
                {
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                    {
                        int tab = line.IndexOf('\t');
                        // Lines with no tab or an empty key are skipped. Everything after the
                        // first tab is kept as the value, and a later duplicate key overwrites an
                        // earlier one.
                        if (tab <= 0) continue;
                        map[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
                catch { /* поврежденный кэш - пересчитаем */ }
            }
        }

        public static void Save()
        {
            lock (map)
            {
                try
                {
                    var sb = new StringBuilder();
                    foreach (var kv in map)
                        sb.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
                    // Rewrites the whole file as UTF-8 with no BOM; Load's Encoding.UTF8 reads it
                    // either way.
                    File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
                }
                catch { /* не критично */ }
            }
        }

        private static string Stamp(FileInfo fi)
        {
            // Invariant culture keeps group separators out of the digits. For a 2048-byte file the
            // stamp is "2048|" followed by the write ticks.
            return fi.Length.ToString(CultureInfo.InvariantCulture) + "|" +
                   fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        public static string Get(string rel, FileInfo fi, bool force)
        {
            string stamp = Stamp(fi);
            if (!force)
            {
                lock (map)
                {
                    string val;
                    if (map.TryGetValue(rel, out val))
                    {
                        // The last '|' is used because the md5 has none while the stamp holds one.
                        // For "10|5|abc", bar is 4 and the prefix "10|5" is compared with the
                        // stamp.
                        int bar = val.LastIndexOf('|');
                        if (bar > 0 && val.Substring(0, bar) == stamp)
                            return val.Substring(bar + 1);
                    }
                }
            }
            // Hashing runs outside the lock, so the lock is held only for the short lookup and the
            // store. When force is true the cache is skipped but the entry is still refreshed.
            string md5 = Md5File(fi.FullName);
            lock (map) map[rel] = stamp + "|" + md5;
            return md5;
        }

        public static void Put(string rel, string fullPath, string md5)
        {
            // The stamp comes from the file as it is on disk now, so a later Get on the unchanged
            // file returns this md5 without hashing.
            FileInfo fi = new FileInfo(fullPath);
            lock (map) map[rel] = Stamp(fi) + "|" + md5;
        }

        public static string Md5File(string path)
        {
            // FileShare.ReadWrite allows hashing a file that another process holds open for
            // writing; reads use a 1 MB buffer.
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
            {
                return Hex(md5.ComputeHash(fs));
            }
        }

        public static string Hex(byte[] h)
        {
            // Each byte becomes two lowercase hex digits, e.g. {0x0A, 0xFF} gives "0aff", which
            // matches the lowercased md5 from Manifest.
            StringBuilder sb = new StringBuilder(h.Length * 2);
            foreach (byte b in h)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
