/*
 * Checks whether a game client install under a root folder is complete and reports per-item status
 * for display. Two static tables drive both checks: named files expected in the root's system
 * subfolder, and asset subfolders expected directly under the root. HasMissingCore gives a quick
 * yes/no answer based on the client executable and non-empty asset folders. Check builds one
 * FileCheck row per table entry, files first and then folders, in table order. EnsureFixed is
 * independent of the checks and copies one font file under a second name when only the first
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SyvoTix
{
    // Presence check of the game files the launcher depends on.
    internal class FileCheck
    {
        public string Name;
        public string Purpose;
        /// <summary>
        /// Size holds display text, not a number: a formatted size, a folder marker, or an absence
        /// marker when Ok is false.
        /// </summary>
        public string Size;
        public bool Ok;
    }

    internal static class ClientFiles
    {
        // [file, purpose] for the system folder and [dir, purpose] for the
        // asset folders. Paths are relative to the client root.
        private static readonly string[][] RequiredFiles = new string[][]
        {
            new string[] { "L2.exe", "Запуск игры" },
            new string[] { "L2.ini", "Настройки клиента" },
            new string[] { "Engine.dll", "Графический движок" },
            new string[] { "Core.dll", "Ядро клиента" },
            new string[] { "Engine.u", "Скрипты движка" },
            new string[] { "Core.u", "Скрипты ядра" },
            new string[] { "Interface.u", "Интерфейс" },
            new string[] { "Interface.xdat", "Разметка интерфейса" },
            new string[] { "L2GameDataName.dat", "Игровые данные" },
            new string[] { "ItemName_Classic-eu.dat", "Названия предметов" },
            new string[] { "SkillName_Classic-eu.dat", "Названия умений" },
            new string[] { "Npcgrp_Classic.dat", "Данные NPC" },
            new string[] { "SystemMsg_Classic-eu.dat", "Системные сообщения" },
            new string[] { "SmallFont.gly", "Шрифты интерфейса" }
        };

        /// <summary>
        /// Each folder counts as present only if it exists and holds at least one entry, so an
        /// empty folder fails both HasMissingCore and Check.
        /// </summary>
        private static readonly string[][] RequiredDirs = new string[][]
        {
            new string[] { "Maps", "Карты мира" },
            new string[] { "Textures", "Текстуры" },
            new string[] { "StaticMeshes", "Модели окружения" },
            new string[] { "Animations", "Анимации" },
            new string[] { "Sounds", "Звуки" },
            new string[] { "SysTextures", "Текстуры интерфейса" }
        };

        /// <summary>
        /// Values of one megabyte or more show one decimal with the current culture's separator, so
        /// 1572864 bytes gives 1.5 with a megabyte suffix. Smaller values use whole kilobytes,
        /// truncated, with a floor of 1, so 500 bytes shows as 1 rather than 0.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            if (bytes >= 1048576L)
            {
                return (bytes / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " МБ";
            }
            return Math.Max(1, bytes / 1024L) + " КБ";
        }

        private static bool HasAnyEntry(string dir)
        {
            // Only the first entry is requested, so a large folder is not listed in full just to
            // learn that it is non-empty.
            using (IEnumerator<string> e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator())
            {
                return e.MoveNext();
            }
        }

        // True when a required game asset is absent (full install needed).
        public static bool HasMissingCore(string root)
        {
            if (string.IsNullOrEmpty(root))
            {
                return true;
            }
            // The executable is the only system file probed here; the rest of RequiredFiles is
            // examined only by Check.
            if (!File.Exists(Path.Combine(root, "system", "L2.exe")))
            {
                return true;
            }
            foreach (string[] d in RequiredDirs)
            {
                string dir = Path.Combine(root, d[0]);
                bool has = false;
                // Errors while probing a folder are swallowed and the folder counts as missing, so
                // an unreadable folder reports an incomplete install instead of throwing.
                try { has = Directory.Exists(dir) && HasAnyEntry(dir); } catch { }
                if (!has)
                {
                    return true;
                }
            }
            return false;
        }

        public static List<FileCheck> Check(string root)
        {
            List<FileCheck> list = new List<FileCheck>();
            // A null or empty root yields an empty list, not a list of failures.
            if (string.IsNullOrEmpty(root))
            {
                return list;
            }
            string sys = Path.Combine(root, "system");
            foreach (string[] f in RequiredFiles)
            {
                FileInfo fi = new FileInfo(Path.Combine(sys, f[0]));
                // A zero-length file is treated the same as an absent one.
                bool ok = fi.Exists && fi.Length > 0;
                list.Add(new FileCheck
                {
                    Name = f[0],
                    Purpose = f[1],
                    Size = ok ? FormatSize(fi.Length) : "нет",
                    Ok = ok
                });
            }
            foreach (string[] d in RequiredDirs)
            {
                string dir = Path.Combine(root, d[0]);
                bool ok = false;
                try { ok = Directory.Exists(dir) && HasAnyEntry(dir); } catch { }
                list.Add(new FileCheck
                {
                    Name = d[0] + "\\",
                    Purpose = d[1],
                    Size = ok ? "папка" : "нет",
                    Ok = ok
                });
            }
            return list;
        }

        // SmallFont.gly -> gulim.gly fallback copy.
        public static void EnsureFixed(string sys)
        {
            // IO failures are ignored. Passing false to Copy means an existing target is never
            // overwritten, and the existence check keeps the usual case from throwing.
            try
            {
                string sf = Path.Combine(sys, "SmallFont.gly");
                string gulim = Path.Combine(sys, "gulim.gly");
                if (File.Exists(sf) && !File.Exists(gulim))
                {
                    File.Copy(sf, gulim, false);
                }
            }
            catch { }
        }
    }
}
