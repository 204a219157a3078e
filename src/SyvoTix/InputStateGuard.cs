/*
 * Temporarily changes the Windows cursor size and mouse speed for the game and later puts the
 * user's values back. Apply snapshots the original values to restore.ini in the settings folder
 * before changing anything. Restore writes those values back and deletes the file, and
 * RestoreIfOrphaned calls Restore at startup only when the file is left over and no client process
 * exists. The file is the state shared between calls and launcher runs. While it exists it is the
 * source of the originals, so a second Apply never snapshots a value that is already overridden.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace SyvoTix
{
    // Per-client cursor size / mouse speed overrides, restored automatically.
    // Saved only while the client runs (restore.ini); an orphaned backup from a
    // killed launcher is restored by RestoreIfOrphaned() on next startup.
    internal static class InputStateGuard
    {
        private static string RestorePath
        {
            get { return Path.Combine(UserSettings.SettingsDir, "restore.ini"); }
        }

        /// <summary>
        /// Tries the system query first and accepts only 16..256. Otherwise it falls back to the
        /// CursorBaseSize registry value if that is 16 or more, and finally to 32.
        /// </summary>
        private static int ReadCursorSize()
        {
            int visible;
            try
            {
                if (Native.SystemParametersInfo(0x2028, 0, out visible, 0) && visible >= 16 && visible <= 256)
                {
                    return visible;
                }
            }
            catch { }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Control Panel\Cursors"))
                {
                    object v = k != null ? k.GetValue("CursorBaseSize") : null;
                    if (v is int && (int)v >= 16) { return (int)v; }
                }
            }
            catch { }
            return 32;
        }

        /// <summary>
        /// The queried speed is accepted only in 1..20; any other result or a failed query gives
        /// 10.
        /// </summary>
        private static int ReadMouseSpeed()
        {
            int speed = 10;
            try
            {
                if (Native.SystemParametersInfo(0x0070, 0, out speed, 0) && speed >= 1 && speed <= 20)
                {
                    return speed;
                }
            }
            catch { }
            return 10;
        }

        private static void WriteCursorSize(int size)
        {
            // Out-of-range values are silently skipped, which also keeps Restore from applying a
            // corrupt snapshot value.
            if (size < 16 || size > 256) { return; }
            Native.SystemParametersInfo(0x2029, 0, new IntPtr(size), 0x0001 | 0x0002);
        }

        private static void WriteMouseSpeed(int speed)
        {
            if (speed < 1 || speed > 20) { return; }
            Native.SystemParametersInfo(0x0071, 0, new IntPtr(speed), 0x0001 | 0x0002);
        }

        // Applies per-client overrides on top of the current Windows settings.
        // Returns true when anything was changed (so the caller can restore it).
        public static bool Apply(int targetCursorSize, int mouseSpeedMode)
        {
            // A cursor size of zero or below means keep the current size, and speed mode 0 means
            // the system speed, so with both there is nothing to do.
            if ((targetCursorSize <= 0) && (mouseSpeedMode == 0))
            {
                return false;
            }
            try
            {
                int origCursor;
                int origSpeed;
                if (File.Exists(RestorePath))
                {
                    // An overlapping instance: use the original snapshot.
                    Dictionary<string, string> rv = KeyValueFile.Read(RestorePath);
                    origCursor = KeyValueFile.GetInt(rv, "orig_cursor", 32);
                    origSpeed = KeyValueFile.GetInt(rv, "orig_speed", 10);
                }
                else
                {
                    origCursor = ReadCursorSize();
                    origSpeed = ReadMouseSpeed();
                }
                bool cursorChange = (targetCursorSize > 0) && (targetCursorSize != origCursor);
                // Targets are computed from the snapshot, not the current setting. Mode -1 scales
                // by 0.75, mode 1 by 1.25 and mode 2 or above by 1.5, clamped to 1..20. Math.Round
                // rounds halves to even: from 10, mode -1 gives 7.5 -> 8, mode 1 gives 12.5 -> 12
                // and mode 2 gives 15. From 16, mode 2 gives 24, which is clamped to 20.
                int targetSpeed = origSpeed;
                if (mouseSpeedMode < 0)
                {
                    targetSpeed = Math.Max(1, (int)Math.Round(origSpeed * 0.75));
                }
                else if (mouseSpeedMode == 1)
                {
                    targetSpeed = Math.Min(20, (int)Math.Round(origSpeed * 1.25));
                }
                else if (mouseSpeedMode >= 2)
                {
                    targetSpeed = Math.Min(20, (int)Math.Round(origSpeed * 1.5));
                }
                bool speedChange = (mouseSpeedMode != 0) && (targetSpeed != origSpeed);
                // If both targets equal the originals, nothing is written and false is returned,
                // so the caller has nothing to restore. For example, speed 1 with mode -1 stays 1.
                if (!cursorChange && !speedChange)
                {
                    return false;
                }
                // The snapshot is written before any setting changes, so an abrupt exit after this
                // point still leaves the originals on disk. An existing file is kept untouched.
                bool saved = File.Exists(RestorePath);
                if (!saved)
                {
                    Directory.CreateDirectory(UserSettings.SettingsDir);
                    File.WriteAllText(RestorePath,
                        "orig_cursor=" + origCursor.ToString(CultureInfo.InvariantCulture) + "\r\n" +
                        "orig_speed=" + origSpeed.ToString(CultureInfo.InvariantCulture) + "\r\n",
                        Encoding.ASCII);
                }
                if (cursorChange)
                {
                    WriteCursorSize(targetCursorSize);
                }
                if (speedChange)
                {
                    WriteMouseSpeed(targetSpeed);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as no change; a snapshot already written stays
                // on disk for a later Restore.
                CrashLog.Write("input override apply", ex);
                return false;
            }
        }

        public static void Restore()
        {
            try
            {
                if (!File.Exists(RestorePath))
                {
                    return;
                }
                Dictionary<string, string> kv = KeyValueFile.Read(RestorePath);
                // Defaults of 0 fail the range checks below, so a missing key skips that write
                // instead of applying a made-up value.
                int origCursor = KeyValueFile.GetInt(kv, "orig_cursor", 0);
                int origSpeed = KeyValueFile.GetInt(kv, "orig_speed", 0);
                if (origCursor >= 16)
                {
                    WriteCursorSize(origCursor);
                }
                if (origSpeed >= 1 && origSpeed <= 20)
                {
                    WriteMouseSpeed(origSpeed);
                }
                // The file is deleted only after both writes return. If anything throws, the file
                // remains and the next startup check can retry.
                File.Delete(RestorePath);
            }
            catch (Exception ex)
            {
                CrashLog.Write("input override restore", ex);
            }
        }

        // Called on launcher startup: an orphaned restore.ini (killed launcher)
        // is restored only when no client process is running.
        public static void RestoreIfOrphaned()
        {
            try
            {
                if (!File.Exists(RestorePath))
                {
                    return;
                }
                // Each Process object is disposed after counting. If any client is still running,
                // its override is left in place and the file is kept.
                Process[] procs = Process.GetProcessesByName("L2");
                int n = procs.Length;
                foreach (Process p in procs)
                {
                    try { p.Dispose(); } catch { }
                }
                if (n == 0)
                {
                    Restore();
                }
            }
            catch { }
        }
    }
}
