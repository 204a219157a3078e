/*
 * Reads launcher.cfg through KeyValueFile into two plain settings objects. LauncherConfig holds
 * what the server shows and connects to, and LauncherExtraConfig holds the download sources. Each
 * Load reads the file on its own and starts from defaults. If reading fails, it logs the error and
 * returns whatever was assigned before the failure, so a caller always gets an object.
 */
using System;
using System.Collections.Generic;

namespace SyvoTix
{
    // Server-side settings from launcher.cfg beside the launcher exe.
    internal class LauncherConfig
    {
        /// <summary>
        /// This default survives only when server_name is missing, because it is passed as the
        /// fallback to Get.
        /// </summary>
        public string ServerName = "FenmeRia";
        public string PatchUrl = "";
        public string NewsUrl = "";
        public string Website = "";
        public string Discord = "";
        public string Telegram = "";
        public string Kicker = "";
        public string Tagline = "";
        public string[] Chips = new string[0];
        public string Host = "";
        /// <summary>
        /// The port defaults are passed as fallbacks to GetInt.
        /// </summary>
        public int LoginPort = 2106;
        public int GamePort = 7777;

        public static LauncherConfig Load(string path)
        {
            LauncherConfig c = new LauncherConfig();
            // The assignments run in order, so an exception part way through keeps the fields
            // already read and leaves the rest at their defaults.
            try
            {
                Dictionary<string, string> kv = KeyValueFile.Read(path);
                c.ServerName = KeyValueFile.Get(kv, "server_name", c.ServerName);
                c.PatchUrl = KeyValueFile.Get(kv, "patch_url", "");
                c.NewsUrl = KeyValueFile.Get(kv, "news_url", "");
                c.Website = KeyValueFile.Get(kv, "website", "");
                c.Discord = KeyValueFile.Get(kv, "discord", "");
                c.Telegram = KeyValueFile.Get(kv, "telegram", "");
                c.Kicker = KeyValueFile.Get(kv, "kicker", "");
                c.Tagline = KeyValueFile.Get(kv, "tagline", "");
                // chips uses the same '|' list format as mirror_urls.
                c.Chips = List(KeyValueFile.Get(kv, "chips", ""));
                c.Host = KeyValueFile.Get(kv, "host", "");
                c.LoginPort = KeyValueFile.GetInt(kv, "login_port", c.LoginPort);
                c.GamePort = KeyValueFile.GetInt(kv, "game_port", c.GamePort);
            }
            catch (Exception ex) { CrashLog.Write("launcher.cfg", ex); }
            return c;
        }

        /// <summary>
        /// Items separated by '|', e.g. "Опыт x50|Шанс 70%"; blank items are dropped.
        /// </summary>
        public static string[] List(string value)
        {
            List<string> items = new List<string>();
            // value must not be null, because Split is called on it directly. For example, "a|
            // |b|" gives ["a", "b"] and "" gives an empty array.
            foreach (string s in value.Split('|'))
                if (s.Trim().Length > 0) items.Add(s.Trim());
            return items.ToArray();
        }

        // An absolute http:// or https:// address with a host.
        public static bool IsWebUrl(string s)
        {
            Uri u;
            return !string.IsNullOrWhiteSpace(s) && Uri.TryCreate(s.Trim(), UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) && u.Host.Length > 0;
        }
    }

    // Download sources from the same launcher.cfg: full client, patch mirrors, web service.
    internal class LauncherExtraConfig
    {
        public string FullUrl = "";
        public string[] MirrorUrls = new string[0];
        public string WebUrl = "";

        /// <summary>
        /// This reads the same file as LauncherConfig.Load but independently, so one failing does
        /// not affect the other.
        /// </summary>
        public static LauncherExtraConfig Load(string path)
        {
            LauncherExtraConfig c = new LauncherExtraConfig();
            try
            {
                Dictionary<string, string> kv = KeyValueFile.Read(path);
                c.FullUrl = KeyValueFile.Get(kv, "full_url", "");
                // Each mirror is trimmed, and blank entries between '|' separators are dropped.
                c.MirrorUrls = LauncherConfig.List(KeyValueFile.Get(kv, "mirror_urls", ""));
                // web_url is taken as written; JalleNexClient validates it with IsWebUrl before
                // use.
                c.WebUrl = KeyValueFile.Get(kv, "web_url", "");
            }
            catch (Exception ex) { CrashLog.Write("launcher.cfg", ex); }
            return c;
        }
    }
}
