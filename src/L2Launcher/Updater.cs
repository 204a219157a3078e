/*
 * Keeps an install under root in step with a remote JSON manifest. LoadManifest must finish first,
 * since FilesFor, Sync and SelfUpdate read the Manifest field. Sync hashes each listed file,
 * reusing a size and mtime keyed hash cache kept in a text file under root. It downloads each
 * mismatched file to a ".part" file, verifies that file's SHA-256, swaps it in, then writes the
 * cache back. SelfUpdate stages a verified newer launcher executable next to the running one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Reflection;

// application updater: manifest fetch, per-file SHA-256 verify, partial re-download
namespace L2Launcher
{
    class Updater
    {
        public const string BaseUrl = "https://l2.update.example/";
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        string root;
        string cacheFile;
        Dictionary<string, string> cache;   // path -> "size|mtime|sha"
        /// <summary>
        /// null until LoadManifest completes.
        /// </summary>
        public Dictionary<string, object> Manifest;

        /// <summary>
        /// each cache line is split at its first '='; lines with no '=' or a leading '=' are
        /// skipped, and a missing or unreadable file just leaves the cache empty.
        /// </summary>
        public Updater(string root)
        {
            this.root = root;
            cacheFile = Path.Combine(root, "L2Launcher.cache");
            cache = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(cacheFile))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) cache[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            catch { }
        }

        public static async Task<Dictionary<string, object>> GetJson(string rel)
        {
            // a ticks query parameter makes every request URL distinct; '&' is used when rel
            // already carries a query string.
            string url = Settings.UpdateUrl + rel + (rel.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
            string s = await Http.GetStringAsync(url);
            // MaxJsonLength is raised to int.MaxValue to lift the serializer's default length
            // limit for large manifests.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                .Deserialize<Dictionary<string, object>>(s);
        }

        public async Task LoadManifest()
        {
            Manifest = await GetJson("patch/manifest.json");
        }

        static List<FileEntry> Entries(object list)
        {
            // expects the deserializer's ArrayList of objects, each with path, url, sha256 and
            // size keys; Convert.ToInt64 accepts whichever numeric type was produced for size.
            return ((System.Collections.ArrayList)list).Cast<Dictionary<string, object>>().Select(d =>
                new FileEntry { Path = (string)d["path"], Url = (string)d["url"],
                                Sha256 = (string)d["sha256"], Size = Convert.ToInt64(d["size"]) }).ToList();
        }

        public List<FileEntry> FilesFor(string lang)
        {
            // common entries come first, then the language list, falling back to "en"; a path
            // listed in both appears twice.
            List<FileEntry> r = Entries(Manifest["common"]);
            Dictionary<string, object> langs = (Dictionary<string, object>)Manifest["langs"];
            r.AddRange(Entries(langs.ContainsKey(lang) ? langs[lang] : langs["en"]));
            return r;
        }

        string LocalPath(string rel)
        {
            string full = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // rejects paths resolving outside root, e.g. root "C:\Game" with "../x.dll" resolves
            // to "C:\x.dll", which lacks the "C:\Game\" prefix, so it throws.
            if (!Path.GetFullPath(full).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid path: " + rel);
            return full;
        }

        string LocalHash(string full, bool force)   // force = recompute even to seed the cache
        {
            FileInfo fi = new FileInfo(full);
            if (!fi.Exists) return null;
            string rel = fi.FullName.Substring(root.Length);
            // a hit needs both size and mtime to match, e.g. key "1024|500" against cached
            // "1024|500|ab12" returns "ab12"; any change forces a rehash.
            string key = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            string cached;
            if (!force && cache.TryGetValue(rel, out cached) && cached.StartsWith(key + "|"))
                return cached.Substring(key.Length + 1);
            string h;
            using (var s = File.OpenRead(full))
            using (var sha = SHA256.Create()) h = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            cache[rel] = key + "|" + h;
            return h;
        }

        public async Task<int> Sync(string lang, bool force, Action<int, string> progress)
        {
            List<FileEntry> files = FilesFor(lang);
            var todo = new List<FileEntry>();
            for (int i = 0; i < files.Count; i++)
            {
                // hashing fills progress 0 to 30, e.g. file 5 of 10 reports 15; an empty list
                // skips the loop and the division.
                progress(i * 30 / files.Count, Strings.S(10));
                string full = LocalPath(files[i].Path);
                string have = await Task.Run(() => LocalHash(full, force));
                // a missing file hashes to null, so it is always queued.
                if (have != files[i].Sha256) todo.Add(files[i]);
            }
            // at least 1 so the 30 + done*70/total calculation below never divides by zero; 500 of
            // 1000 bytes reports 65.
            long total = Math.Max(1, todo.Sum(f => f.Size));
            long done = 0;
            foreach (FileEntry f in todo)
            {
                string full = LocalPath(f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                // writing to ".part" first means a failed transfer never touches the existing
                // file.
                string tmp = full + ".part";
                using (HttpResponseMessage resp = await Http.GetAsync(Settings.UpdateUrl + "patch/" + f.Url, HttpCompletionOption.ResponseHeadersRead))
                {
                    resp.EnsureSuccessStatusCode();
                    using (Stream src = await resp.Content.ReadAsStreamAsync())
                    using (FileStream dst = File.Create(tmp))
                    {
                        byte[] buf = new byte[81920];
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n);
                            done += n;
                            progress((int)(30 + done * 70 / total), Strings.S(11) + ": " + Path.GetFileName(f.Path));
                        }
                    }
                }
                string h;
                using (var s = File.OpenRead(tmp))
                using (var sha = SHA256.Create()) h = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                // a mismatch aborts the whole sync before the cache is saved, though files already
                // swapped in stay replaced.
                if (h != f.Sha256) { File.Delete(tmp); throw new IOException("Checksum mismatch: " + f.Path); }
                // attributes are reset so a read-only file can be deleted, as File.Move fails when
                // the target exists.
                if (File.Exists(full)) { File.SetAttributes(full, FileAttributes.Normal); File.Delete(full); }
                File.Move(tmp, full);
                // force recomputes the hash so the new size and mtime are stored.
                LocalHash(full, true);   // seed the cache
            }
            // a failed cache write is ignored; the next run simply rehashes.
            try { File.WriteAllLines(cacheFile, cache.Select(kv => kv.Key + "=" + kv.Value)); } catch { }
            progress(100, Strings.S(12));
            return todo.Count;
        }

        // returns true if a newer launcher executable was staged (caller must restart)
        public async Task<bool> SelfUpdate(string currentVersion)
        {
            if (!Manifest.ContainsKey("launcher")) return false;
            Dictionary<string, object> l = (Dictionary<string, object>)Manifest["launcher"];
            // returns false when there is no launcher entry, the version is not newer, or the hash
            // below differs; a malformed version string throws.
            if (new Version((string)l["version"]) <= new Version(currentVersion)) return false;
            string exe = Assembly.GetExecutingAssembly().Location;
            byte[] data = await Http.GetByteArrayAsync(Settings.UpdateUrl + "patch/" + (string)l["url"]);
            string h;
            using (var sha = SHA256.Create()) h = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            if (h != (string)l["sha256"]) return false;
            // a Windows PE can be RENAMED even while it's running (not overwritten) ->
            // swap it in, then restart
            string old = exe + ".old";
            // clears a leftover from an earlier swap so the rename cannot collide.
            if (File.Exists(old)) File.Delete(old);
            File.Move(exe, old);
            File.WriteAllBytes(exe, data);
            return true;
        }
    }
}
