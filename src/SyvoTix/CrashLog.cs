using System;
using System.IO;
using System.Text;

namespace SyvoTix
{
    // Error report of the launcher, kept beside the user settings (UserSettings.SettingsDir).
    internal static class CrashLog
    {
        public static string FilePath
        {
            get { return Path.Combine(UserSettings.SettingsDir, "launcher-errors.log"); }
        }

        /// <summary>
        /// Appends one dated entry; ex may be null. Never throws, since it is called from the
        /// handlers that catch everything else.
        /// </summary>
        public static void Write(string where, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(UserSettings.SettingsDir);
                File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + where + "\r\n"
                    + (ex != null ? ex + "\r\n" : "") + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
