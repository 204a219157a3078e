/*
 * Exercises SyvoTix.Patcher against a local TestServer, using fresh game and launcher folders for
 * each test. Serve publishes files and builds a manifest.txt of "sha256|bytes|path" lines after a
 * comment line. Changed runs ParseManifest followed by FindChanged, with no progress reporting and
 * no cancellation. The tests cover choosing a mirror, resuming and unpacking a zip, self-replacing
 * the launcher, rejecting manifest lines and URLs, verifying hashes, cancelling, and the hash
 * cache that Patcher keeps between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using SyvoTix;
using Xunit;

namespace Launchers.Tests
{
    [Collection("SyvoTix")]
    public class PatcherTests : IDisposable
    {
        readonly TestServer server = new TestServer();
        /// <summary>
        /// Each test instance gets its own folders, so files from one test never reach another.
        /// </summary>
        readonly string root = SyvoTixHome.NewDir();
        readonly string launcherDir = SyvoTixHome.NewDir();

        public void Dispose() { server.Dispose(); }

        string Serve(string folder, params (string path, string text)[] files)
        {
            var sb = new StringBuilder("# test manifest\r\n");
            foreach (var f in files)
            {
                server.Set(folder + "/" + f.path, f.text);
                // The size is the UTF-8 byte count, and the hash comes from News.Hash, which
                // matches the format Patcher reads.
                sb.Append(News.Hash(f.text)).Append('|').Append(Encoding.UTF8.GetByteCount(f.text)).Append('|').Append(f.path).Append("\r\n");
            }
            server.Set(folder + "/manifest.txt", sb.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Manifest paths use '/', which is mapped to the OS separator under root.
        /// </summary>
        string Local(string rel) { return Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)); }

        List<PatchEntry> Changed(string manifest) { return Patcher.FindChanged(Patcher.ParseManifest(manifest, root, launcherDir, "Launcher.exe"), (d, t) => { }, () => false); }

        [Fact]
        public void Update_FallsBackToAMirror_AndDownloadsOnlyChangedFiles()
        {
            Serve("patch", ("system/L2.ini", "settings"), ("system/Interface.u", "new interface"));
            Directory.CreateDirectory(Local("system"));
            File.WriteAllText(Local("system/L2.ini"), "settings");
            File.WriteAllText(Local("system/Interface.u"), "old interface");
            // The port comes from TestServer.FreePort and has no server behind it, so the main
            // address fails first.
            string dead = "http://127.0.0.1:" + TestServer.FreePort() + "/patch";
            string working;
            string manifest = Patcher.FetchWorkingManifest(dead, new[] { "not a url", server.Url + "patch?x=1", server.Url + "patch/" }, out working);
            // The working base is expected without a trailing slash even though the mirror that
            // succeeded was given with one.
            Assert.Equal(server.Url + "patch", working);
            var changed = Changed(manifest);
            Assert.Equal(new[] { "system/Interface.u" }, changed.Select(e => e.Path));
            long bytes = 0;
            // false means the entry was not the launcher itself. bytes sums the progress reports:
            // 13, the length of "new interface".
            Assert.False(Patcher.Download(working, changed[0], Path.Combine(launcherDir, "Launcher.exe"), n => bytes += n, () => false));
            Assert.Equal("new interface", File.ReadAllText(Local("system/Interface.u")));
            Assert.Equal(13, bytes);
            Assert.Empty(Changed(manifest));
            // With no usable mirror left, the last failure surfaces as WebException.
            Assert.Throws<WebException>(() => Patcher.FetchWorkingManifest(dead, new string[0], out working));
            Assert.Throws<WebException>(() => Patcher.FetchWorkingManifest("nope", new[] { "ftp://x/p" }, out working));
        }

        [Fact]
        public void FullInstall_ResumesAnInterruptedZip_ThenUnpacksIt()
        {
            var zip = new MemoryStream();
            var noise = new byte[40000];
            // A fixed seed keeps the archive identical between runs. Random bytes barely compress,
            // so the zip grows past 30000 bytes and the cut lands mid-file.
            new Random(1).NextBytes(noise);
            using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (string name in new[] { "system/L2.exe", "Maps/world.unr", "../outside.txt" })
                    using (var w = new BinaryWriter(z.CreateEntry(name).Open())) { w.Write(noise); w.Write(Encoding.UTF8.GetBytes(name)); }
            }
            server.Routes["client.zip"] = zip.ToArray();
            server.CutAfter = 30000;
            var seen = new List<long>();
            // The first attempt is cut after 30000 bytes. The partial file must be kept for the
            // second attempt to resume from.
            Assert.ThrowsAny<Exception>(() => Patcher.DownloadFullClientArchive(server.Url + "client.zip", root, (d, t) => seen.Add(t), () => false));
            Assert.True(new FileInfo(Path.Combine(root, "client.zip.part")).Length >= 30000);
            server.CutAfter = long.MaxValue;
            Patcher.DownloadFullClientArchive(server.Url + "client.zip", root, (d, t) => seen.Add(d), () => false);
            Assert.Contains(server.Requests, r => r == "client.zip");
            // The last progress report must equal the full archive size.
            Assert.Equal(zip.Length, seen.Last());
            Assert.EndsWith("system/L2.exe", File.ReadAllText(Local("system/L2.exe")));
            Assert.True(File.Exists(Local("Maps/world.unr")));
            // The "../outside.txt" entry must not be written outside root, and the archive is
            // removed after unpacking.
            Assert.False(File.Exists(Path.Combine(root, "..", "outside.txt")));
            Assert.False(File.Exists(Path.Combine(root, "client.zip.part")));
        }

        [Fact]
        public void SelfUpdate_ReplacesTheRunningExeUnderItsOwnName_AndKeepsTheOldOne()
        {
            string manifest = Serve("patch", ("launcher/SyvoTix.exe", "launcher v2"), ("launcher/news.txt", "# Hi"));
            string exe = Path.Combine(launcherDir, "Renamed.exe");
            File.WriteAllText(exe, "launcher v1");
            var entries = Patcher.ParseManifest(manifest, root, launcherDir, "Renamed.exe");
            // Entries under launcher/ map into launcherDir. The launcher's own exe maps to the
            // running name, Renamed.exe, not to SyvoTix.exe.
            Assert.Equal(new[] { exe, Path.Combine(launcherDir, "news.txt") }, entries.Select(e => e.LocalPath));
            Assert.True(entries.All(e => e.LauncherFile));
            // Download returns true only for the entry that replaced the running exe. The previous
            // exe is kept as ".old".
            Assert.True(Patcher.Download(server.Url + "patch", entries[0], exe, n => { }, () => false));
            Assert.False(Patcher.Download(server.Url + "patch", entries[1], exe, n => { }, () => false));
            Assert.Equal("launcher v2", File.ReadAllText(exe));
            Assert.Equal("launcher v1", File.ReadAllText(exe + ".old"));
        }

        [Fact]
        public void Manifest_DropsMalformedAndUnsafeLines_AndAppliesDeletes()
        {
            string h = new string('a', 64);
            string text = "# c\r\n" + h + "|5|system/ok.dat\r\n" + h + "|5|../up.dat\r\n" + h + "|5|/abs.dat\r\n" + h + "|5|C:/x.dat\r\n"
                + h + "|5|a\\b.dat\r\n" + h + "|-1|neg.dat\r\nabc|5|short.dat\r\n" + h + "|5\r\ndelete|system/old.dat\r\ndelete|../keep.dat\r\n";
            Assert.Equal(new[] { "system/ok.dat" }, Patcher.ParseManifest(text, root, launcherDir, "L.exe").Select(e => e.Path));
            Directory.CreateDirectory(Local("system"));
            File.WriteAllText(Local("system/old.dat"), "x");
            File.SetAttributes(Local("system/old.dat"), FileAttributes.ReadOnly);
            File.WriteAllText(Path.Combine(root, "..", "keep.dat"), "x");
            // ApplyDeletes removes even a read-only file inside root, and ignores the delete that
            // points outside it.
            Patcher.ApplyDeletes(text, root);
            Assert.False(File.Exists(Local("system/old.dat")));
            Assert.True(File.Exists(Path.Combine(root, "..", "keep.dat")));
            Assert.Null(Patcher.UrlProblem("https://upd.example/patch"));
            Assert.Null(Patcher.UrlProblem("http://upd.example/client.zip?x=1"));
            // Rejected URLs: a non-http scheme, a fragment, a space in the host, and a relative
            // address.
            foreach (string bad in new[] { "ftp://upd.example/p", "http://upd.example/p#x", "http://upd example/p", "patch" })
                Assert.NotNull(Patcher.UrlProblem(bad));
        }

        [Fact]
        public void Download_WithABadHashLeavesTheLiveFile_AndCancellationStopsIt()
        {
            string manifest = Serve("patch", ("system/a.dat", "good data"));
            // "good data" and "evil data" are both 9 bytes, so the size matches and only the hash
            // check can catch the swap.
            server.Set("patch/system/a.dat", "evil data");
            Directory.CreateDirectory(Local("system"));
            File.WriteAllText(Local("system/a.dat"), "live");
            var entry = Patcher.ParseManifest(manifest, root, launcherDir, "L.exe")[0];
            Assert.Throws<InvalidDataException>(() => Patcher.Download(server.Url + "patch", entry, "L.exe", n => { }, () => false));
            Assert.Equal("live", File.ReadAllText(Local("system/a.dat")));
            Assert.False(File.Exists(Local("system/a.dat.part")));
            // A cancel callback that always returns true stops the download before the live file
            // is touched.
            Assert.Throws<OperationCanceledException>(() => Patcher.Download(server.Url + "patch", entry, "L.exe", n => { }, () => true));
            Assert.Equal("live", File.ReadAllText(Local("system/a.dat")));
            int calls = 0;
            // With cancellation already requested, FindChanged returns nothing and never reports
            // progress.
            Assert.Empty(Patcher.FindChanged(Patcher.ParseManifest(manifest, root, launcherDir, "L.exe"), (d, t) => calls++, () => true));
            Assert.Equal(0, calls);
        }

        [Fact]
        public void HashCache_SkipsAnUnchangedFile_AndIsSavedBetweenRuns()
        {
            string manifest = Serve("patch", ("system/big.dat", "original"));
            Directory.CreateDirectory(Local("system"));
            File.WriteAllText(Local("system/big.dat"), "original");
            DateTime stamp = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(Local("system/big.dat"), stamp);
            Assert.Empty(Changed(manifest));
            // "ORIGINAL" has the same 8 bytes as "original", and the write time is restored. The
            // cached result is expected to stand, so the file counts as unchanged.
            File.WriteAllText(Local("system/big.dat"), "ORIGINAL");
            File.SetLastWriteTimeUtc(Local("system/big.dat"), stamp);
            Assert.Empty(Changed(manifest));
            // Moving the write time by 5 s makes the file be checked again and found changed.
            File.SetLastWriteTimeUtc(Local("system/big.dat"), stamp.AddSeconds(5));
            Assert.Single(Changed(manifest));
            Patcher.SaveCache();
            // The saved cache has one line per file, beginning with the full local path and a tab.
            Assert.Contains(Local("system/big.dat") + "\t", File.ReadAllText(Path.Combine(UserSettings.CacheDir, "patch-cache.txt")));
        }
    }
}
