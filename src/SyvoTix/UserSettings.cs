/*
 * Holds the launcher's per-user preferences and persists them as a key=value text file. Load
 * builds an instance from the file through KeyValueFile and validates a few values, and Save
 * writes every field back in a fixed key order. When the FENMERIA_SETTINGS environment variable is
 * set, it replaces the settings file path and also moves SettingsDir and CacheDir to that file's
 * folder. Otherwise, settings live under roaming AppData and the cache under local AppData.
 * InputStateGuard keeps its restore file in SettingsDir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SyvoTix
{
    // Launcher-owned user preferences: client location and window mode.
    internal class UserSettings
    {
        // FENMERIA_SETTINGS overrides the file path.
        private static string FilePath
        {
            get
            {
                string overridePath = Environment.GetEnvironmentVariable("FENMERIA_SETTINGS");
                if (!string.IsNullOrEmpty(overridePath))
                {
                    return overridePath;
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "FenmeRia", "launcher.ini");
            }
        }

        // Directory of the active settings file path (for view logs).
        public static string SettingsDir
        {
            // The path is made absolute first, so a relative override resolves against the current
            // working directory before its folder is taken.
            get { return Path.GetDirectoryName(Path.GetFullPath(FilePath)); }
        }

        // Cache directory: the per-user local AppData folder, or the folder of
        // the settings file when FENMERIA_SETTINGS is set.
        public static string CacheDir
        {
            get
            {
                string overridePath = Environment.GetEnvironmentVariable("FENMERIA_SETTINGS");
                if (!string.IsNullOrEmpty(overridePath))
                {
                    return Path.GetDirectoryName(Path.GetFullPath(overridePath));
                }
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FenmeRia");
            }
        }

        /// <summary>
        /// These initializers are the values kept when a key is missing from the file.
        /// </summary>
        public string ClientDir = "";
        public bool Windowed = true;
        public string LastNews = "";
        /// <summary>
        /// 0 means no scale override; Load keeps positive values only within 100..255.
        /// </summary>
        public int ScaleWindowed;
        public int ScaleFullscreen;
        public bool CloseOnLaunch;
        public bool AllowDesktopSwitch;
        public int CursorSize = -1;   // -1 = keep current
        public int MouseSpeedMode;    // 0 — как в системе, -1 — медленнее, 1/2 — быстрее

        public static UserSettings Load(bool defaultWindowed)
        {
            // Windowed starts from the caller's default and is replaced only when window_mode is
            // present in the file.
            UserSettings s = new UserSettings { Windowed = defaultWindowed };
            try
            {
                Dictionary<string, string> kv = KeyValueFile.Read(FilePath);
                s.ClientDir = KeyValueFile.Get(kv, "client_dir", "");
                string mode = KeyValueFile.Get(kv, "window_mode", null);
                if (mode != null)
                {
                    // Any value other than fullscreen, compared case-insensitively, means
                    // windowed.
                    s.Windowed = !string.Equals(mode, "fullscreen", StringComparison.OrdinalIgnoreCase);
                }
                s.LastNews = KeyValueFile.Get(kv, "last_news", "");
                s.ScaleWindowed = KeyValueFile.GetInt(kv, "scale_windowed", 0);
                s.ScaleFullscreen = KeyValueFile.GetInt(kv, "scale_fullscreen", 0);
                // A positive scale outside 100..255 is reset to 0, so 300 or 50 becomes 0 while
                // 150 is kept. Negative values pass through unchanged.
                if (s.ScaleWindowed > 0 && (s.ScaleWindowed < 100 || s.ScaleWindowed > 255)) { s.ScaleWindowed = 0; }
                if (s.ScaleFullscreen > 0 && (s.ScaleFullscreen < 100 || s.ScaleFullscreen > 255)) { s.ScaleFullscreen = 0; }
                // A flag is true only for the exact text 1; any other value reads as false.
                s.CloseOnLaunch = KeyValueFile.Get(kv, "close_on_launch", "0") == "1";
                s.AllowDesktopSwitch = KeyValueFile.Get(kv, "native_mode_switch", "0") == "1";
                s.CursorSize = KeyValueFile.GetInt(kv, "cursor_size", -1);
                s.MouseSpeedMode = KeyValueFile.GetInt(kv, "mouse_speed", 0);
            }
            catch (Exception ex)
            {
                // If reading throws, the error is logged and the instance is returned with the
                // fields read so far and defaults for the rest.
                CrashLog.Write("settings load", ex);
            }
            return s;
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(SettingsDir);
                // Key names and value formats mirror those read in Load. Integers are written with
                // the invariant culture so they parse back the same way regardless of locale.
                string content =
                    "# Nordgate x100 launcher - user settings\r\n" +
                    "client_dir=" + ClientDir + "\r\n" +
                    "window_mode=" + (Windowed ? "windowed" : "fullscreen") + "\r\n" +
                    "last_news=" + LastNews + "\r\n" +
                    "scale_windowed=" + ScaleWindowed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n" +
                    "scale_fullscreen=" + ScaleFullscreen.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n" +
                    "close_on_launch=" + (CloseOnLaunch ? "1" : "0") + "\r\n" +
                    "native_mode_switch=" + (AllowDesktopSwitch ? "1" : "0") + "\r\n" +
                    "cursor_size=" + CursorSize.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n" +
                    "mouse_speed=" + MouseSpeedMode.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n";
                // The file is written as UTF-8 without a byte-order mark. Write failures are
                // logged rather than thrown, so callers cannot tell that a save failed.
                File.WriteAllText(FilePath, content, new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                CrashLog.Write("settings save", ex);
            }
        }
    }
}
