/*
 * Checks whether the launcher sits beside a client install and, if it does not, moves itself to
 * Settings.InstallDir. Relocate returns false, and the launcher stays where it is, when the game
 * exe or the system folder is present, when the folder holds only launcher-owned files, or when
 * InstallDir is the current folder. Otherwise it copies the exe and launcher.ini, makes a desktop
 * shortcut, starts the copy and returns true. Shortcuts are made by a hidden PowerShell process
 * using the WScript.Shell COM object: synchronously during relocation, or on a background thread
 * from EnsureShortcutAsync.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace L2Launcher
{
    internal static class Installer
    {
        // файлы, которые не считаются "клиентом" (лаунчер сам кладет их рядом)
        private static readonly string[] OwnFiles =
        {
            "launcher.ini", "launcher_settings.txt", "launcher_cache.txt",
            "launcher_bg.jpg", "desktop.ini"
        };

        /// <summary>
        /// Compares lowercased names. A file counts as the launcher's own if it is the running
        /// exe's name, a .part or .old leftover, or in OwnFiles, e.g. "Launcher.EXE" when the exe
        /// is launcher.exe.
        /// </summary>
        private static bool IsOwnFile(string name)
        {
            string n = name.ToLowerInvariant();
            if (n == Path.GetFileName(Application.ExecutablePath).ToLowerInvariant())
                return true;
            if (n.EndsWith(".part") || n.EndsWith(".old"))
                return true;
            foreach (string s in OwnFiles)
                if (n == s) return true;
            return false;
        }

        /// <summary>
        /// Any subdirectory, even an empty one, counts as foreign content.
        /// </summary>
        private static bool IsEmptyExceptLauncher(string dir)
        {
            if (Directory.GetDirectories(dir).Length > 0)
                return false;
            foreach (string f in Directory.GetFiles(dir))
                if (!IsOwnFile(Path.GetFileName(f)))
                    return false;
            return true;
        }

        // Если клиента рядом нет, а папка лаунчера содержит чужие файлы:
        // копируем себя в InstallDir и запускаем оттуда, лаунчер сам
        // докачает клиент в эту папку.
        // true = нужно выйти (запущена копия).
        public static bool Relocate()
        {
            try
            {
                string root = Settings.Root;
                if (File.Exists(Path.Combine(root, Settings.GameExe)))
                    return false;
                if (Directory.Exists(Path.Combine(root, "system")))
                    return false;
                // An empty folder, or one holding only launcher files, is used as the install
                // spot, so the client is downloaded here instead of relocating.
                if (IsEmptyExceptLauncher(root))
                    return false;

                // A relative InstallDir is resolved against the current working directory.
                string dest = Path.GetFullPath(Settings.InstallDir);
                // Trailing backslashes are trimmed on both sides, so "C:\Games\X\" and
                // "C:\Games\X" count as the same folder, case ignored.
                string destTrim = dest.TrimEnd('\\');
                if (string.Equals(destTrim, root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    return false;

                Directory.CreateDirectory(dest);
                string copy = Path.Combine(dest, Path.GetFileName(Application.ExecutablePath));
                // Overwrite is on, so an older copy in the destination is replaced.
                File.Copy(Application.ExecutablePath, copy, true);

                // Only launcher.ini is carried over; launcher_settings.txt and the hash cache stay
                // behind.
                string iniSrc = Path.Combine(root, "launcher.ini");
                if (File.Exists(iniSrc))
                    File.Copy(iniSrc, Path.Combine(dest, "launcher.ini"), true);

                CreateShortcut(copy);
                // Returning true after the start tells the caller to exit in favour of the copy.
                // In this path the shortcut wait above can hold up the start by up to 15 seconds.
                Process.Start(new ProcessStartInfo(copy) { WorkingDirectory = dest, UseShellExecute = true });
                return true;
            }
            catch
            {
                // Any exception, such as no write access to InstallDir, means staying in the
                // current folder.
                return false;
            }
        }

        private static string ShortcutPath
        {
            get
            {
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The shortcut name follows ServerName, so changing it in launcher.ini leads to a
                // new shortcut instead of finding the old one.
                return Path.Combine(desktop, Settings.ServerName + ".lnk");
            }
        }

        // Создать ярлык на рабочем столе, если его там еще нет (фоном).
        public static void EnsureShortcutAsync()
        {
            try
            {
                // If the existence check throws, no shortcut is attempted.
                if (File.Exists(ShortcutPath)) return;
            }
            catch { return; }

            string exe = Application.ExecutablePath;
            // The exe path is captured before the thread starts.
            var t = new Thread(delegate () { CreateShortcut(exe); });
            // As a background thread it does not keep the process alive at exit.
            t.IsBackground = true;
            t.Start();
        }

        private static void CreateShortcut(string exe)
        {
            try
            {
                // параметры передаем через окружение, а не вшиваем в строку
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command " +
                    "\"$s=(New-Object -ComObject WScript.Shell).CreateShortcut($env:L2SC);" +
                    "$s.TargetPath=$env:L2EXE;$s.WorkingDirectory=$env:L2WD;" +
                    "$s.IconLocation=($env:L2EXE + ',0');$s.Save()\"");
                psi.CreateNoWindow = true;
                // EnvironmentVariables only apply to the child when UseShellExecute is false.
                psi.UseShellExecute = false;
                psi.EnvironmentVariables["L2SC"] = ShortcutPath;
                psi.EnvironmentVariables["L2EXE"] = exe;
                psi.EnvironmentVariables["L2WD"] = Path.GetDirectoryName(exe);
                // Waits at most 15 seconds; a timeout does not stop PowerShell, and every failure
                // is ignored.
                using (Process p = Process.Start(psi))
                    if (p != null) p.WaitForExit(15000);
            }
            catch { /* не критично */ }
        }
    }
}
