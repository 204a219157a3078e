/*
 * Holds launcher configuration in static fields with built-in defaults. Load overrides them from
 * launcher.ini beside the exe and then takes only the language from launcher_settings.txt. Other
 * code reads the fields after Load; SaveLang writes back only the language.
 */
using System;
using System.Globalization;
using System.IO;

namespace L2Launcher
{
    internal static class Settings
    {
        public static string Root
        {
            // Based on the exe's base directory, not the current working directory.
            get { return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory); }
        }

        private static string IniPath
        {
            get { return Path.Combine(Root, "launcher.ini"); }
        }

        private static string UserPath
        {
            get { return Path.Combine(Root, "launcher_settings.txt"); }
        }

        /// <summary>
        /// Defaults stay in effect for any key the ini lacks, or when it cannot be read.
        /// </summary>
        public static string ServerName = "ZALVONOR Interlude";
        public static string UpdateUrl = "https://update.zalvonor.example/";
        public static string ServerHost = "203.0.113.160";
        public static int LoginPort = 2106;
        public static string GameExe = @"system\l2.exe";
        public static string WebsiteUrl = "https://zalvonor.example";
        public static string InstallDir = @"C:\Games\ZALVONOR Interlude";
        public static bool AutoPlay = true;
        public static string Lang = "";

        public static void Load()
        {
            // главный конфиг
            ReadKv(IniPath, true);
            // пользовательские настройки лаунчера (язык) - поверх
            ReadKv(UserPath, false);

            // Ensures a trailing slash, e.g. ".../upd" becomes ".../upd/".
            if (!UpdateUrl.EndsWith("/")) UpdateUrl += "/";
            // Any other value, including empty, falls back to the UI culture: ru, uk, be or kk
            // give "ru", anything else "en". The result is not saved here.
            if (Lang != "en" && Lang != "ru")
            {
                string two = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                Lang = (two == "ru" || two == "uk" || two == "be" || two == "kk") ? "ru" : "en";
            }
        }

        private static void ReadKv(string path, bool full)
        {
            // A missing or unreadable file leaves the current values unchanged.
            if (!File.Exists(path)) return;
            string[] lines;
            try { lines = File.ReadAllLines(path); }
            catch { return; }

            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                    continue;
                int eq = line.IndexOf('=');
                // Lines without '=' or with an empty key are skipped. The value keeps any later
                // '=' characters.
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();

                // lang is accepted from both files; when full is false it is the only key read.
                if (key == "lang") { Lang = val.ToLowerInvariant(); continue; }
                if (!full) continue;

                if (key == "servername") ServerName = val;
                else if (key == "updateurl") UpdateUrl = val;
                else if (key == "serverhost") ServerHost = val;
                else if (key == "loginport") { int p; if (int.TryParse(val, out p)) LoginPort = p; }
                else if (key == "gameexe") GameExe = val;
                else if (key == "website") WebsiteUrl = val;
                else if (key == "installdir") InstallDir = val;
                else if (key == "autoplay") AutoPlay = !(val.ToLowerInvariant() == "false" || val == "0");
            }
        }

        public static void SaveLang()
        {
            // Overwrites the whole file with the single lang line.
            try { File.WriteAllText(UserPath, "lang=" + Lang + "\r\n"); }
            catch { /* не критично */ }
        }
    }
}
