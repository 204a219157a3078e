/*
 * Brings a local game and launcher in line with a manifest on the update server, or installs the
 * whole client from a zip. FetchWorkingManifest tries the primary address and then the mirrors,
 * and ParseManifest turns the text into entries with local target paths. FindChanged picks the
 * entries whose files differ, Download fetches each one with size and SHA-256 checks, and
 * ApplyDeletes removes listed files. Hashes of unchanged files come from a cache keyed by size and
 * write time, shared under a lock and written to disk only when SaveCache is called.
 * DownloadFullClientArchive is a separate path that resumes an interrupted archive download and
 * unpacks it into the root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace SyvoTix {
    /// <summary>
    /// One manifest file: Path is the cleaned relative path, Sha256 is lowercase hex, and LocalPath
    /// is the absolute place it is written, under the game root or the launcher folder.
    /// </summary>
    class PatchEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
        public bool LauncherFile;
        public string LocalPath;
    }

    class PatchProgress
    {
        public int FilesDone;
        public int FilesTotal;
        public long BytesDone;
        public long BytesTotal;
        public string Current = "";
    }

    /// <summary>
    /// Update and full-client install engine. The patch server serves &lt;base&gt;/manifest.txt
    /// ("sha256|size|path" per file, "delete|path" per removed file, '#' comments) and each file
    /// at &lt;base&gt;/&lt;path&gt;. Paths under launcher/ are the launcher's own files.
    /// </summary>
    static class Patcher
    {
        const string LauncherPrefix = "launcher/";
        static readonly object cacheLock = new object();
        /// <summary>
        /// Null until LoadCache first runs; keys compare case-insensitively.
        /// </summary>
        static Dictionary<string, string> cache;   // full path -> "size|ticks|sha256"
        /// <summary>
        /// Set by Remember and cleared only after SaveCache writes successfully.
        /// </summary>
        static bool cacheDirty;

        static string CachePath { get { return Path.Combine(UserSettings.CacheDir, "patch-cache.txt"); } }

        // Null when the address can serve as an update base, else the problem in the user's words.
        public static string UrlProblem(string url)
        {
            Uri u;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out u))
                return "Адрес сервера обновлений указан неверно: " + url;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)
                return "Адрес сервера обновлений должен начинаться с http:// или https://: " + url;
            // Spaces are checked on the text itself, because Uri parsing would escape them.
            if (u.Host.Length == 0 || url.Trim().IndexOf(' ') >= 0)
                return "В адресе сервера обновлений нет имени сервера или есть пробелы: " + url;
            // A fragment is refused because '/manifest.txt' and file paths are appended to the
            // text and would end up inside it.
            if (u.Fragment.Length > 0)
                return "Адрес сервера обновлений должен вести на папку, без «#»: " + url;
            return null;
        }

        static HttpWebRequest Request(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            // 15 seconds to get a response, and 30 seconds for each read of the body.
            req.Timeout = 15000;
            req.ReadWriteTimeout = 30000;
            return req;
        }

        public static string FetchManifest(string baseUrl)
        {
            // Trailing slashes are removed, so a base with or without '/' gives the same manifest
            // address; the text is read as UTF-8.
            using (WebResponse resp = Request(baseUrl.Trim().TrimEnd('/') + "/manifest.txt").GetResponse())
            using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }

        // The first manifest that answers: the primary address, then each mirror in order.
        public static string FetchWorkingManifest(string primaryUrl, string[] mirrors, out string workingUrl)
        {
            // A null mirror list means only the primary address is tried.
            List<string> bases = new List<string> { primaryUrl };
            bases.AddRange(mirrors ?? new string[0]);
            WebException last = null;
            foreach (string b in bases)
            {
                // Invalid addresses are skipped without a request.
                if (UrlProblem(b) != null) continue;
                try
                {
                    string text = FetchManifest(b);
                    workingUrl = b.Trim().TrimEnd('/');
                    return text;
                }
                catch (WebException ex) { last = ex; CrashLog.Write("manifest " + b, ex); }
            }
            // Only a WebException moves on to the next address; other errors leave the loop at
            // once. When every address was invalid there is no last error, so a new one is thrown.
            throw last ?? new WebException("Нет ни одного рабочего адреса сервера обновлений.");
        }

        // A relative path with '/' and no "..", drive or root; null when it is not one.
        static string CleanPath(string path)
        {
            // Examples: "data/a.pak" passes, while "/a", "a\b", "C:a", "a//b" and "a/../b" give
            // null.
            string p = path.Trim();
            if (p.Length == 0 || p.StartsWith("/") || p.IndexOf('\\') >= 0 || p.IndexOf(':') >= 0) return null;
            foreach (string part in p.Split('/'))
                if (part.Length == 0 || part == "." || part == "..") return null;
            return p;
        }

        /// <summary>
        /// Turns the '/' path into a path under dir with the platform separator.
        /// </summary>
        static string Under(string dir, string rel) { return Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)); }

        /// <summary>
        /// Malformed lines and unsafe paths are dropped. A launcher/*.exe entry is the launcher
        /// itself and lands under the running exe's name.
        /// </summary>
        public static List<PatchEntry> ParseManifest(string text, string root, string launcherDir, string exeName)
        {
            List<PatchEntry> list = new List<PatchEntry>();
            // '\r' is removed first, so CRLF and LF manifests split the same way.
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] p = line.Split('|');
                long size;
                // A line needs exactly three fields, a 64-character hash and a plain unsigned
                // size; "delete|path" lines have two fields and are left to ApplyDeletes.
                if (p.Length != 3 || p[0].Trim().Length != 64
                    || !long.TryParse(p[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out size)) continue;
                string rel = CleanPath(p[2]);
                if (rel == null) continue;
                // The hash is lowercased to match the Hex output compared in FindChanged and
                // Download.
                PatchEntry e = new PatchEntry { Path = rel, Size = size, Sha256 = p[0].Trim().ToLowerInvariant() };
                e.LauncherFile = rel.StartsWith(LauncherPrefix, StringComparison.OrdinalIgnoreCase);
                if (!e.LauncherFile) e.LocalPath = Under(root, rel);
                else
                {
                    string own = rel.Substring(LauncherPrefix.Length);
                    // Only a top-level .exe under launcher/ is renamed: "launcher/Foo.exe" lands
                    // at launcherDir/exeName, while "launcher/tools/x.exe" keeps its path under
                    // launcherDir.
                    bool isExe = own.IndexOf('/') < 0 && own.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                    e.LocalPath = isExe ? Path.Combine(launcherDir, exeName) : Under(launcherDir, own);
                }
                list.Add(e);
            }
            return list;
        }

        public static void ApplyDeletes(string text, string root)
        {
            foreach (string raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                string[] p = raw.Trim().Split('|');
                // Only lines of the form "delete|path", with exactly "delete" and a clean path,
                // count. Missing files are skipped, and read-only ones are made writable before
                // deletion.
                string rel = p.Length == 2 && p[0].Trim() == "delete" ? CleanPath(p[1]) : null;
                if (rel == null) continue;
                string full = Under(root, rel);
                if (!File.Exists(full)) continue;
                File.SetAttributes(full, FileAttributes.Normal);
                File.Delete(full);
            }
        }

        internal static string Sha256File(string path)
        {
            // FileShare.ReadWrite lets a file that another process holds open still be hashed; the
            // 1 MB buffer reduces the number of read calls.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20))
                return Hex(sha.ComputeHash(fs));
        }

        /// <summary>
        /// Example: bytes AB 0C give "AB-0C" and then "ab0c".
        /// </summary>
        internal static string Hex(byte[] h) { return BitConverter.ToString(h).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Loads the cache file once; callers hold cacheLock. Each line is a path, a tab, then the
        /// stamp and hash. Lines with no tab, or a tab at the start, are skipped, and a read
        /// failure leaves the cache empty.
        /// </summary>
        static void LoadCache()
        {
            if (cache != null) return;
            cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(CachePath))
                    foreach (string line in File.ReadAllLines(CachePath, Encoding.UTF8))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) cache[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
            }
            catch (Exception ex) { CrashLog.Write("patch cache load", ex); }
        }

        /// <summary>
        /// Size and last write time in UTC ticks, joined by '|'; a change in either makes the
        /// cached hash stale.
        /// </summary>
        static string Stamp(FileInfo fi)
        {
            return fi.Length.ToString(CultureInfo.InvariantCulture) + "|" + fi.LastWriteTimeUtc.Ticks.ToString(CultureInfo.InvariantCulture);
        }

        // Records a known hash for the file as it is now.
        static void Remember(FileInfo fi, string h)
        {
            lock (cacheLock) { LoadCache(); cache[fi.FullName] = Stamp(fi) + "|" + h; cacheDirty = true; }
        }

        // SHA-256 of the file, taken from the cache while its size and write time are unchanged.
        static string CachedHash(FileInfo fi)
        {
            string stamp = Stamp(fi);
            string v;
            lock (cacheLock)
            {
                LoadCache();
                // The stored value is the stamp, '|' and the hash, so a matching prefix means the
                // file is unchanged and the rest is the hash.
                if (cache.TryGetValue(fi.FullName, out v) && v.StartsWith(stamp + "|")) return v.Substring(stamp.Length + 1);
            }
            // The hash is computed outside the lock, so other threads can use the cache while a
            // large file is being read.
            string h = Sha256File(fi.FullName);
            Remember(fi, h);
            return h;
        }

        /// <summary>
        /// Writes the whole cache as tab-separated lines, only when something changed since the
        /// last save. A failure is logged and the dirty flag stays set for a later try.
        /// </summary>
        public static void SaveCache()
        {
            lock (cacheLock)
            {
                if (cache == null || !cacheDirty) return;
                try
                {
                    Directory.CreateDirectory(UserSettings.CacheDir);
                    StringBuilder sb = new StringBuilder();
                    foreach (KeyValuePair<string, string> kv in cache) sb.Append(kv.Key).Append('\t').Append(kv.Value).Append("\r\n");
                    File.WriteAllText(CachePath, sb.ToString(), new UTF8Encoding(false));
                    cacheDirty = false;
                }
                catch (Exception ex) { CrashLog.Write("patch cache save", ex); }
            }
        }

        // Entries whose file is missing or differs in size or hash; stops early when cancelled.
        public static List<PatchEntry> FindChanged(List<PatchEntry> entries, Action<int, int> progress, Func<bool> cancelled)
        {
            List<PatchEntry> changed = new List<PatchEntry>();
            // Cancellation is checked before each entry and returns what was found so far. The
            // existence and size checks run first, so only files of the right size are hashed;
            // progress receives the count done and the total.
            for (int i = 0; i < entries.Count && !cancelled(); i++)
            {
                FileInfo fi = new FileInfo(entries[i].LocalPath);
                if (!fi.Exists || fi.Length != entries[i].Size || CachedHash(fi) != entries[i].Sha256) changed.Add(entries[i]);
                progress(i + 1, entries.Count);
            }
            return changed;
        }

        static string FileUrl(string baseUrl, string rel)
        {
            string url = baseUrl.Trim().TrimEnd('/');
            // Each segment is escaped on its own so '/' stays a separator: "data/my file.pak"
            // becomes base/data/my%20file.pak.
            foreach (string part in rel.Split('/')) url += "/" + Uri.EscapeDataString(part);
            return url;
        }

        static void Replace(string from, string to)
        {
            // File.Move refuses an existing destination, so the target is made writable and
            // deleted first.
            if (File.Exists(to)) { File.SetAttributes(to, FileAttributes.Normal); File.Delete(to); }
            File.Move(from, to);
        }

        /// <summary>
        /// Downloads to a .part file and swaps it in only after its size and SHA-256 check out.
        /// The running exe is renamed to exe + ".old" first; true when that happened.
        /// </summary>
        public static bool Download(string baseUrl, PatchEntry entry, string exe, Action<long> onBytes, Func<bool> cancelled)
        {
            // The .part file sits next to the target, so the final move stays within one folder.
            string part = entry.LocalPath + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(entry.LocalPath));
            long got = 0;
            using (SHA256 sha = SHA256.Create())
            {
                using (WebResponse resp = Request(FileUrl(baseUrl, entry.Path)).GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream dst = File.Create(part))
                {
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        // On cancel the partial file is closed and deleted, so a later run starts
                        // this file afresh.
                        if (cancelled()) { dst.Close(); File.Delete(part); throw new OperationCanceledException("Обновление отменено."); }
                        dst.Write(buf, 0, n);
                        // The hash is fed as the bytes are written, so the file does not have to
                        // be read again to check it.
                        sha.TransformBlock(buf, 0, n, null, 0);
                        got += n;
                        onBytes(n);
                    }
                }
                // An empty final block completes the hash so that sha.Hash can be read.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                if (got != entry.Size || Hex(sha.Hash) != entry.Sha256)
                {
                    File.Delete(part);
                    throw new InvalidDataException("Файл " + entry.Path + " пришёл повреждённым (не сходится размер или SHA-256). Попробуйте обновиться ещё раз.");
                }
            }
            // A running exe can be renamed but not overwritten, so the launcher's own exe moves to
            // .old before the new file takes its name; the caller learns of this from the return
            // value.
            bool self = string.Equals(Path.GetFullPath(entry.LocalPath), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase);
            if (self) Replace(exe, exe + ".old");
            Replace(part, entry.LocalPath);
            // The hash was just checked while downloading, so the file is not read again.
            Remember(new FileInfo(entry.LocalPath), entry.Sha256);
            return self;
        }

        /// <summary>
        /// Downloads the client zip into root, resuming an interrupted download with a range
        /// request, then unpacks it into root and removes the archive. total is 0 when the server
        /// gives no length.
        /// </summary>
        public static void DownloadFullClientArchive(string url, string root, Action<long, long> progress, Func<bool> cancelled)
        {
            // The .part name comes from the URL's last path segment, or client.zip when the path
            // ends in '/'.
            string name = Path.GetFileName(new Uri(url.Trim()).AbsolutePath);
            string part = Path.Combine(root, (name.Length > 0 ? name : "client.zip") + ".part");
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            HttpWebRequest req = Request(url.Trim());
            // An existing .part asks the server for the rest, starting from its length.
            if (have > 0) req.AddRange(have);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex)
            {
                // 416: the part already holds the whole archive.
                HttpWebResponse r = ex.Response as HttpWebResponse;
                // Any other error, or a 416 that carries no response, is rethrown.
                if (r == null || (int)r.StatusCode != 416) throw;
                r.Close();
                resp = null;
            }
            if (resp != null)
                using (resp)
                {
                    // A server that ignores the range answers with the whole file, so the .part is
                    // recreated and counting starts again at 0.
                    bool resumed = resp.StatusCode == HttpStatusCode.PartialContent;
                    long done = resumed ? have : 0;
                    // Example: 300 bytes already held plus a partial reply of 700 give a total of
                    // 1000.
                    long total = resp.ContentLength >= 0 ? done + resp.ContentLength : 0;
                    DateTime lastReport = DateTime.MinValue;
                    using (Stream src = resp.GetResponseStream())
                    using (FileStream dst = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write))
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            // On cancel the .part stays, so the next run resumes from it.
                            if (cancelled()) throw new OperationCanceledException("Обновление отменено.");
                            dst.Write(buf, 0, n);
                            done += n;
                            // Progress is reported at most every 150 ms during the transfer, plus
                            // once at the end.
                            if ((DateTime.UtcNow - lastReport).TotalMilliseconds >= 150) { lastReport = DateTime.UtcNow; progress(done, total); }
                        }
                    }
                    progress(done, total);
                    // A stream that ends early leaves the .part for the next attempt; when the
                    // length is unknown, this check is skipped.
                    if (total > 0 && done < total)
                        throw new IOException("Загрузка клиента прервалась. При следующей проверке она продолжится с того же места.");
                }
            using (ZipArchive zip = ZipFile.OpenRead(part))
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    if (cancelled()) throw new OperationCanceledException("Обновление отменено.");
                    // CleanPath refuses "..", rooted and drive paths, so every entry lands under root;
                    // a folder entry ends in '/' and is refused as an empty part.
                    string rel = CleanPath(e.FullName.Replace('\\', '/'));
                    if (rel == null) continue;
                    string dest = Under(root, rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Existing files are overwritten, after their read-only attribute is cleared.
                    if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
                    e.ExtractToFile(dest, true);
                }
            // The archive is deleted only after every entry is extracted; a cancel or an error
            // during extraction leaves it in place.
            File.Delete(part);
        }
    }
}
