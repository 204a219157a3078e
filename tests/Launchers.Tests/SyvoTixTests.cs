/*
 * Tests the SyvoTix launcher library against real files in a temp folder for this process and
 * against a loopback HTTP server. It covers window markup against the lookups in the launcher
 * source, settings and config parsing, news parsing and hashing, client file checks, display
 * scaling with its wrapper install and cleanup, the input-state snapshot, and ticket issuing.
 * Every test constructor calls SyvoTixHome.Init before any settings are read; repeating it only
 * recreates the folder and sets the variable again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using SyvoTix;
using Xunit;

namespace Launchers.Tests
{
    /// <summary>
    /// SyvoTix keeps its settings, logs and caches beside FENMERIA_SETTINGS; the tests point it at
    /// a folder of their own, once for the whole process.
    /// </summary>
    static class SyvoTixHome
    {
        /// <summary>
        /// Computed once per process, so every test and every Init call share one folder; the
        /// random suffix keeps separate runs apart.
        /// </summary>
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "syvotix-tests-" + Guid.NewGuid().ToString("N"));

        public static void Init()
        {
            Directory.CreateDirectory(Dir);
            // Settings and restore.ini resolve beside this path, which is why the tests read
            // Dir/launcher.ini and Dir/restore.ini directly.
            Environment.SetEnvironmentVariable("FENMERIA_SETTINGS", Path.Combine(Dir, "launcher.ini"));
        }

        public static string NewDir()
        {
            // Init runs first so this works even before any test constructor; each call returns a
            // new empty folder, keeping the client trees and config files of different tests
            // apart.
            Init();
            string d = Path.Combine(Dir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Source(string rel, [CallerFilePath] string self = "")
        {
            // CallerFilePath fills self with this source file's path at build time; two folders up
            // from tests/Launchers.Tests is the repository root, so rel is repo-relative, e.g.
            // src/SyvoTix/Launcher.cs.
            return File.ReadAllText(Path.Combine(Path.GetDirectoryName(self), "..", "..", rel));
        }
    }

    /// <summary>
    /// xUnit runs the tests of one collection one after another, so these tests never race over the
    /// settings variable, GameDisplay's static native mode or restore.ini.
    /// </summary>
    [Collection("SyvoTix")]
    public class SyvoTixTests
    {
        public SyvoTixTests() { SyvoTixHome.Init(); }

        [Fact]
        public void Start_WindowXamlHoldsEveryNamedElementAndResourceTheLauncherLooksUp()
        {
            XDocument xaml;
            using (Stream s = typeof(Launcher).Assembly.GetManifestResourceStream("MainWindow.xaml")) xaml = XDocument.Load(s);
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Elements inside a ControlTemplate are left out, so a template part name cannot
            // satisfy a lookup on the window itself.
            var elements = xaml.Descendants().Where(e => !e.Ancestors().Any(a => a.Name.LocalName == "ControlTemplate")).ToList();
            var named = elements.Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => e.Attribute(x + "Name").Value, e => e.Name.LocalName);
            var keys = new HashSet<string>(xaml.Descendants().Select(e => (string)e.Attribute(x + "Key")).Where(k => k != null));
            string code = SyvoTixHome.Source("src/SyvoTix/Launcher.cs");
            // A call such as F<TextBlock>("Status") yields group 1 = TextBlock and group 2 =
            // Status, which must be a named element whose tag is exactly TextBlock.
            var lookups = Regex.Matches(code, @"F<(\w+)>\(""(\w+)""\)").Cast<Match>().ToList();
            // The floor keeps the test from passing with zero matches if the shape of the lookup
            // call changes.
            Assert.True(lookups.Count > 60);
            foreach (Match m in lookups)
            {
                Assert.True(named.ContainsKey(m.Groups[2].Value), "missing " + m.Groups[2].Value);
                Assert.Equal(m.Groups[1].Value, named[m.Groups[2].Value]);
            }
            // Matches FindResource("A") and FindResource(cond ? "A" : "B"); each group that
            // matched, one or two per call, must be a declared x:Key.
            foreach (Match m in Regex.Matches(code, @"FindResource\((?:[^)]*\? )?""(\w+)""(?: : ""(\w+)"")?\)"))
                foreach (Group g in m.Groups.Cast<Group>().Skip(1).Where(g => g.Success))
                    Assert.Contains(g.Value, keys);
            var byName = elements.Where(e => e.Attribute(x + "Name") != null).ToDictionary(e => e.Attribute(x + "Name").Value);
            // Start-up state: dialog layer hidden, dim overlay transparent, home page visible
            // because it has no Visibility attribute, news page hidden.
            Assert.Equal("Collapsed", (string)byName["DialogLayer"].Attribute("Visibility"));
            Assert.Equal("0", (string)byName["PageDim"].Attribute("Opacity"));
            Assert.Null(byName["PageHome"].Attribute("Visibility"));
            Assert.Equal("Collapsed", (string)byName["PageNews"].Attribute("Visibility"));
        }

        [Fact]
        public void UserSettings_RoundTripThroughTheFile_AndResetOutOfRangeScales()
        {
            // AllowDesktopSwitch is not set here and must come back false; the negative
            // MouseSpeedMode must survive the round trip.
            var s = new UserSettings { ClientDir = @"C:\Games\L2", Windowed = false, LastNews = "abc", ScaleWindowed = 150, ScaleFullscreen = 125, CloseOnLaunch = true, CursorSize = 64, MouseSpeedMode = -1 };
            s.Save();
            var back = UserSettings.Load(true);
            Assert.Equal(new object[] { @"C:\Games\L2", false, "abc", 150, 125, true, false, 64, -1 },
                new object[] { back.ClientDir, back.Windowed, back.LastNews, back.ScaleWindowed, back.ScaleFullscreen, back.CloseOnLaunch, back.AllowDesktopSwitch, back.CursorSize, back.MouseSpeedMode });

            // Hand-written file with a comment line, scales below and above the accepted range (90
            // and 300), window_mode given by name and no cursor key.
            File.WriteAllText(Path.Combine(SyvoTixHome.Dir, "launcher.ini"), "# comment\r\nscale_windowed=90\r\nscale_fullscreen=300\r\nwindow_mode=FullScreen\r\n");
            back = UserSettings.Load(true);
            // Out-of-range scales come back as 0, and the absent cursor key gives -1.
            Assert.Equal(0, back.ScaleWindowed);
            Assert.Equal(0, back.ScaleFullscreen);
            Assert.False(back.Windowed);
            Assert.Equal(-1, back.CursorSize);
            File.Delete(Path.Combine(SyvoTixHome.Dir, "launcher.ini"));
            // With the file gone, Load falls back to defaults, which are not windowed.
            Assert.False(UserSettings.Load(false).Windowed);
        }

        [Fact]
        public void LauncherConfig_ReadsItsKeys_AndOnlyWebAddressesCount()
        {
            string cfg = Path.Combine(SyvoTixHome.NewDir(), "launcher.cfg");
            // chips is split on '|' with entries trimmed and the empty piece between '||' dropped,
            // so four pieces give three chips; login_port and news_url are absent.
            File.WriteAllText(cfg, "# server\r\nserver_name=Nova x50\r\npatch_url=http://127.0.0.1:8080/patch\r\nchips=Опыт x50| Шанс 70% ||Без доната\r\n"
                + "host=127.0.0.1\r\ngame_port=7000\r\nfull_url=http://127.0.0.1:8080/client.zip\r\nmirror_urls=http://a/p|http://b/p\r\nweb_url=http://127.0.0.1:8080\r\n");
            var c = LauncherConfig.Load(cfg);
            var x = LauncherExtraConfig.Load(cfg);
            Assert.Equal("Nova x50", c.ServerName);
            Assert.Equal(new[] { "Опыт x50", "Шанс 70%", "Без доната" }, c.Chips);
            // A missing login_port gives 2106, and a missing news_url gives an empty string.
            Assert.Equal(2106, c.LoginPort);
            Assert.Equal(7000, c.GamePort);
            Assert.Equal("", c.NewsUrl);
            Assert.Equal(new[] { "http://a/p", "http://b/p" }, x.MirrorUrls);
            Assert.Equal("http://127.0.0.1:8080/client.zip", x.FullUrl);
            // A missing file still loads, with the default server name.
            Assert.Equal("FenmeRia", LauncherConfig.Load(cfg + ".missing").ServerName);
            Assert.True(LauncherConfig.IsWebUrl("https://site.example/x"));
            // Only http or https with a host counts; a null or empty value, another scheme, a bare
            // host, a local path and a scheme with nothing after it are refused.
            foreach (string bad in new[] { null, "", "ftp://site.example", "site.example", @"C:\x", "http://" })
                Assert.False(LauncherConfig.IsWebUrl(bad));
        }

        [Fact]
        public void News_ParsesTagTitleAndBody_AndHashesTheText()
        {
            // Text before the first '# ' heading is dropped; a leading [..] becomes the tag, the
            // rest of the heading the title, and the lines after it the body.
            var items = News.Parse("intro ignored\r\n# [Обновление] Патч 2\r\nНовое:\r\n• квесты\r\n\r\n# Открытие\r\nВ пятницу\r\n");
            Assert.Equal(2, items.Count);
            // Body lines are joined with \n instead of CRLF, and the blank line before the next
            // heading is not kept.
            Assert.Equal(new[] { "Обновление", "Патч 2", "Новое:\n• квесты" }, new[] { items[0].Tag, items[0].Title, items[0].Body });
            Assert.Equal(new[] { "", "Открытие", "В пятницу" }, new[] { items[1].Tag, items[1].Title, items[1].Body });
            Assert.Empty(News.Parse(null));
            // The hash is pinned to a fixed 64-character lowercase hex digest; the ticket request
            // below sends the same kind of value as sha256.
            Assert.Equal("e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855", News.Hash(""));
            Assert.NotEqual(News.Hash("a"), News.Hash("b"));
        }

        [Fact]
        public void ClientFiles_ListMissingFiles_AndMissingCoreNeedsAFullInstall()
        {
            string root = SyvoTixHome.NewDir();
            Assert.True(ClientFiles.HasMissingCore(root));
            Directory.CreateDirectory(Path.Combine(root, "system"));
            // 2048 bytes so the size column reads exactly 2 KB (2048 / 1024 = 2); Core.dll stays
            // empty so Check reports it as not Ok.
            File.WriteAllBytes(Path.Combine(root, "system", "L2.exe"), new byte[2048]);
            File.WriteAllBytes(Path.Combine(root, "system", "Core.dll"), new byte[0]);
            // Each folder gets one file, since an empty folder counts as missing (see the Sounds
            // deletion below).
            foreach (string d in new[] { "Maps", "Textures", "StaticMeshes", "Animations", "Sounds", "SysTextures" })
            {
                Directory.CreateDirectory(Path.Combine(root, d));
                File.WriteAllText(Path.Combine(root, d, "x"), "x");
            }
            // HasMissingCore passes even though Core.dll is zero bytes; only Check flags that
            // file.
            Assert.False(ClientFiles.HasMissingCore(root));
            var list = ClientFiles.Check(root);
            // The list has 20 entries, and folders appear with a trailing backslash.
            Assert.Equal(20, list.Count);
            Assert.Equal("2 КБ", list.Single(f => f.Name == "L2.exe").Size);
            Assert.False(list.Single(f => f.Name == "Core.dll").Ok);
            Assert.True(list.Single(f => f.Name == "Maps\\").Ok);
            File.Delete(Path.Combine(root, "Sounds", "x"));
            Assert.True(ClientFiles.HasMissingCore(root));
            // An empty root gives an empty list.
            Assert.Empty(ClientFiles.Check(""));
        }

        [Fact]
        public void GameDisplay_StepsFollowTheNativeMode_AndTheWrapperIsInstalledThenCleanedUp()
        {
            GameDisplay.NativeW = 3840; GameDisplay.NativeH = 2160; GameDisplay.NativeHz = 144;
            // Each step divides the native size by percent/100 and drops the fraction: 3840 / 1.75
            // = 2194.28 gives 2194, and 2160 / 1.75 = 1234.28 gives 1234.
            var steps = GameDisplay.Steps(true, false);
            Assert.Equal(new[] { "100:3840x2160", "125:3072x1728", "150:2560x1440", "175:2194x1234", "200:1920x1080", "250:1536x864" },
                steps.Select(s => s.Percent + ":" + s.Width + "x" + s.Height));
            GameDisplay.NativeW = 1920; GameDisplay.NativeH = 1080;
            // On a 1920x1080 screen, with these flags, the list stops at 150%.
            Assert.Equal(new[] { 100, 125, 150 }, GameDisplay.Steps(false, false).Select(s => s.Percent));

            string sys = SyvoTixHome.NewDir();
            string option = Path.Combine(sys, "Option.ini");
            // S30DOFBOX and RefreshRate start at True and 60 so the state file can be checked to
            // hold exactly these lines.
            File.WriteAllText(option, "[Video]\r\nS30DOFBOX=True\r\nRefreshRate=60\r\nStartupFullScreen=True\r\n");
            // Apply reads the static native fields for the wrapper config, so they are set back to
            // 3840x2160 after the 1920x1080 check.
            GameDisplay.NativeW = 3840; GameDisplay.NativeH = 2160;
            // steps[2] is the 150% step: the game viewport gets 2560x1440, while the wrapper
            // config gets the native 3840x2160 at 144 Hz.
            GameDisplay.Apply(sys, Path.Combine(sys, "L2.exe"), false, steps[2], true);
            string ini = File.ReadAllText(option);
            foreach (string line in new[] { "GamePlayViewportX=2560", "GamePlayViewportY=1440", "S30DOFBOX=False", "RefreshRate=144", "StartupFullScreen=False", "UseBorderlessWindow=True" })
                Assert.Contains(line + "\r\n", ini);
            Assert.Equal(File.ReadAllBytes(Path.Combine(sys, "D3D9.dll")), Resource("dgvoodoo-d3d9.dll"));
            Assert.Contains("Resolution = h:3840, v:2160, refrate:144", File.ReadAllText(Path.Combine(sys, "dgVoodoo.conf")));
            // Only the lines that Apply overwrote are saved, in their original text, so the 100%
            // step can put them back.
            Assert.Equal("S30DOFBOX=True\r\nRefreshRate=60\r\n", File.ReadAllText(Path.Combine(sys, "pelrorix-gfx.state")));

            GameDisplay.Apply(sys, Path.Combine(sys, "L2.exe"), false, steps[0], true);
            Assert.False(File.Exists(Path.Combine(sys, "D3D9.dll")) || File.Exists(Path.Combine(sys, "dgVoodoo.conf")) || File.Exists(Path.Combine(sys, "pelrorix-gfx.state")));
            ini = File.ReadAllText(option);
            // Back at 100%, the DLL, config and state file are gone, S30DOFBOX regains its saved
            // value, the viewport is the native width and RefreshRate stays at 144.
            Assert.Contains("S30DOFBOX=True\r\n", ini);
            Assert.Contains("RefreshRate=144\r\n", ini);
            Assert.Contains("GamePlayViewportX=3840\r\n", ini);
        }

        static byte[] Resource(string name)
        {
            using (Stream s = typeof(GameDisplay).Assembly.GetManifestResourceStream(name))
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }

        [Fact]
        public void InputStateGuard_KeepsTheFirstSnapshotAcrossAnOverlappingApply_AndRestoreRemovesIt()
        {
            string restore = Path.Combine(SyvoTixHome.Dir, "restore.ini");
            // Clears any snapshot left by an earlier test so the first Apply starts clean.
            File.Delete(restore);
            // Zero for both values changes nothing: Apply returns false and writes no snapshot.
            Assert.False(InputStateGuard.Apply(0, 0));
            Assert.False(File.Exists(restore));
            InputStateGuard.Apply(64, 0);
            string snapshot = File.ReadAllText(restore);
            Assert.Contains("orig_cursor=", snapshot);
            // Swaps in known values to see whether the next Apply overwrites them.
            File.WriteAllText(restore, "orig_cursor=40\r\norig_speed=7\r\n");
            InputStateGuard.Apply(96, 2);
            // The existing snapshot survives a second Apply, so the settings from before the first
            // Apply stay the ones to restore.
            Assert.Equal("orig_cursor=40\r\norig_speed=7\r\n", File.ReadAllText(restore));
            // Restores from the snapshot so the machine does not keep the test values; the file is
            // then deleted either way.
            InputStateGuard.RestoreIfOrphaned();
            File.Delete(restore);
        }

        [Fact]
        public void JalleNex_IssuesATicketForTheClientHash_AndReportsRefusals()
        {
            string root = SyvoTixHome.NewDir();
            Directory.CreateDirectory(Path.Combine(root, "system"));
            File.WriteAllText(Path.Combine(root, "system", "L2.exe"), "client");
            // The client file holds exactly this text, so this is the hash the ticket request must
            // carry.
            string hash = News.Hash("client");
            using (var server = new TestServer())
            {
                server.Set("jallenex/ticket", "TICKET-1");
                string error;
                // With an empty second argument and a web address third, the request goes to that
                // address and the response body is stored as system/jallenex.ticket.
                Assert.True(JalleNexClient.CheckAndIssueTicket(root, "", server.Url, "1.2", out error));
                Assert.Null(error);
                Assert.Equal("TICKET-1", File.ReadAllText(Path.Combine(root, "system", "jallenex.ticket")));
                Assert.Contains("jallenex/ticket?sha256=" + hash + "&version=1.2", server.Requests);

                server.Routes.Clear();
                // Here the address comes second and the third argument is not an address, yet the
                // request still reaches the server; the refusal message carries the 404 status.
                Assert.False(JalleNexClient.CheckAndIssueTicket(root, server.Url, "не адрес", "1.2", out error));
                Assert.StartsWith("Защита не разрешила запуск (код 404)", error);
            }
            string err2;
            // A port just found free has nothing listening, so the connection fails and the
            // unreachable-server message comes back.
            Assert.False(JalleNexClient.CheckAndIssueTicket(root, "http://127.0.0.1:" + TestServer.FreePort() + "/", "", "1.2", out err2));
            Assert.StartsWith("Сервер защиты недоступен", err2);
            // With no address at all the check is skipped and the launch is allowed.
            Assert.True(JalleNexClient.CheckAndIssueTicket(root, "", "", "1.2", out err2));
            // A root without system/L2.exe fails with the missing-file message even though an
            // address is given.
            Assert.False(JalleNexClient.CheckAndIssueTicket(SyvoTixHome.NewDir(), "", "http://127.0.0.1:1/", "1.2", out err2));
            Assert.StartsWith("Не найден файл клиента", err2);
        }
    }
}
