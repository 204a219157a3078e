using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SyvoTix
{
    // key=value files of the launcher (settings, launcher.cfg, restore and state files).
    internal static class KeyValueFile
    {
        /// <summary>
        /// Lines starting with '#' and lines without '=' are skipped; key and value are trimmed and
        /// a repeated key keeps its last value. A missing file reads as empty.
        /// </summary>
        public static Dictionary<string, string> Read(string path)
        {
            Dictionary<string, string> kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return kv;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("#") || eq <= 0) continue;
                kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return kv;
        }

        public static string Get(Dictionary<string, string> kv, string key, string def)
        {
            string v;
            return kv.TryGetValue(key, out v) ? v : def;
        }

        public static int GetInt(Dictionary<string, string> kv, string key, int def)
        {
            int v;
            return int.TryParse(Get(kv, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }
    }
}
