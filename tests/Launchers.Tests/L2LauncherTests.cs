/*
 * Drives the L2Launcher program end to end against a local TestServer. It opens its MainForm on
 * one shared STA thread and reaches private controls and fields through reflection. The
 * constructor resets the output folder and serves news, status and a two-file manifest. The game
 * executable is a shell script that records its working directory, so tests can see where and
 * whether the game started. Helpers marshal every control access onto the form's thread with
 * Invoke and poll for results for up to 10 seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using L2Launcher;
using Xunit;

namespace Launchers.Tests
{
    /// <summary>
    /// MainForm's folder is the test output folder (AppDomain.BaseDirectory), as it is the
    /// launcher's own folder in the program; each test lays out that folder anew.
    /// </summary>
    [Collection("L2Launcher")]
    public class L2LauncherTests : IDisposable
    {
        /// <summary>
        /// Trailing separators are trimmed, so Path.Combine builds the same paths the launcher
        /// compares against.
        /// </summary>
        static readonly string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        static string Sys(string name) { return Path.Combine(Root, "system", name); }
        readonly TestServer server = new TestServer();

        public L2LauncherTests()
        {
            // Deleting saved settings and the cache makes each test start from the launcher's
            // defaults.
            foreach (string f in new[] { "L2Launcher.ini", "L2Launcher.cache", "launcher.ini" }) File.Delete(Path.Combine(Root, f));
            if (Directory.Exists(Path.Combine(Root, "system"))) Directory.Delete(Path.Combine(Root, "system"), true);
            Directory.CreateDirectory(Path.Combine(Root, "system"));
            // The script writes "$(pwd) $*" to started.txt in whatever folder it runs from. The
            // Play test uses this to prove the game started in system.
            File.WriteAllText(Sys("l2.exe"), "#!/bin/sh\necho \"$(pwd) $*\" > started.txt\n");
            Process.Start("chmod", "+x " + Sys("l2.exe")).WaitForExit();
            Settings.UpdateUrl = server.Url;
            Strings.Lang = "en";
            // The body has only an "en" text, which the Russian test relies on to check the
            // English fallback.
            server.Set("news.json", "{\"items\":[{\"title\":{\"en\":\"Opening\",\"ru\":\"Открытие\"},\"date\":\"2026-12-01\",\"body\":{\"en\":\"Friday\"}}]}");
            server.Set("status.php", "{\"login\":true,\"game\":false,\"online\":null}");
            Manifest(("system/a.dat", "alpha"), ("system/b.dat", "bravo"));
        }

        public void Dispose()
        {
            // Closing forms a failed test left open frees the single UI thread for the next test.
            foreach (MainForm f in Application.OpenForms.OfType<MainForm>().ToList()) Close(f);
            server.Dispose();
        }

        static string Sha(string s)
        {
            // The lowercase hex without dashes is the form the manifest's sha256 field carries.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
        }

        void Manifest(params (string path, string text)[] files)
        {
            foreach (var f in files) server.Set("patch/common/" + f.path, f.text);
            // size is the character count. It equals the byte count only because every test text
            // is ASCII.
            string list = string.Join(",", files.Select(f => "{\"path\":\"" + f.path + "\",\"url\":\"common/" + f.path + "\",\"sha256\":\"" + Sha(f.text) + "\",\"size\":" + f.text.Length + "}"));
            server.Set("patch/manifest.json", "{\"common\":[" + list + "],\"langs\":{\"en\":[]}}");
        }

        /// <summary>
        /// Reads a private instance field by name. A wrong name makes GetField return null, and
        /// GetValue then throws.
        /// </summary>
        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

        static void WaitFor(Func<bool> done)
        {
            // This waits at most 200 × 50 ms = 10 s. The final assert re-checks the condition so
            // that a timeout fails the test.
            for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(50);
            Assert.True(done());
        }

        /// <summary>
        /// Mono's Windows Forms runs one message loop at a time in a process, so every form of the
        /// tests runs its Application.Run on this one thread, one after the other.
        /// </summary>
        static readonly BlockingCollection<Action> UiJobs = StartUiThread();

        static BlockingCollection<Action> StartUiThread()
        {
            var jobs = new BlockingCollection<Action>();
            // Jobs run one after another. A job calling Application.Run blocks until its form
            // closes, so the next Open waits for the previous form. STA is required by Windows
            // Forms, and the background flag keeps the thread from holding the process open.
            var t = new Thread(() => { foreach (Action job in jobs.GetConsumingEnumerable()) job(); });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            return jobs;
        }

        MainForm Open()
        {
            var shown = new ManualResetEventSlim();
            MainForm form = null;
            // The form is created on the UI thread. Shown fires once its message loop is running,
            // and Open waits up to 20 s for it.
            UiJobs.Add(() => { form = new MainForm(); form.Shown += (s, e) => shown.Set(); Application.Run(form); });
            Assert.True(shown.Wait(20000));
            return form;
        }

        static T Ui<T>(Form f, Func<T> a) { return (T)f.Invoke(a); }
        static void Click(Form f, string button) { f.Invoke(new Action(() => Field<Button>(f, button).PerformClick())); }
        /// <summary>
        /// busy is a private field of MainForm; Repair waits until it reads false.
        /// </summary>
        static void Repair(Form f) { Click(f, "repair"); WaitFor(() => !Ui(f, () => Field<bool>(f, "busy"))); }
        static void Close(Form f)
        {
            // A form that already closed itself can throw from Invoke. Both exceptions are
            // ignored, and only disposal is awaited.
            try { f.Invoke(new Action(f.Close)); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
            WaitFor(() => f.IsDisposed);
        }
        static string Text(Form f, string control) { return Ui(f, () => Field<Control>(f, control).Text); }

        [Fact]
        public void Start_DeletesLeftoverOld_AndReadsServerFromLauncherIni()
        {
            // A stale ".old" beside the launcher assembly stands for a previous self-update.
            // Program.Main is expected to delete it.
            string old = Assembly.GetAssembly(typeof(MainForm)).Location + ".old";
            File.WriteAllText(old, "previous build");
            File.WriteAllText(Path.Combine(Root, "launcher.ini"), "updateurl=" + server.Url.TrimEnd('/') + "\r\n");
            // Settings.UpdateUrl points at an unreachable port, so news can only appear if Main
            // takes the address from launcher.ini.
            Settings.UpdateUrl = "http://127.0.0.1:1/";
            var main = typeof(MainForm).Assembly.GetType("L2Launcher.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var before = Application.OpenForms.OfType<MainForm>().ToList();
            bool returned = false;
            // returned turns true only after Main, and the Application.Run inside it, has
            // returned, which happens after Close.
            UiJobs.Add(() => { main.Invoke(null, null); returned = true; });
            WaitFor(() => Application.OpenForms.OfType<MainForm>().Except(before).Any());
            MainForm f = Application.OpenForms.OfType<MainForm>().Except(before).First();
            WaitFor(() => Text(f, "news").Contains("Opening"));
            Assert.False(File.Exists(old));
            Close(f);
            WaitFor(() => returned);
        }

        [Fact]
        public void News_ShowsSavedLanguage_WithEnglishFallback()
        {
            // The saved lang=ru should pick the Russian title and heading, while the body falls
            // back to the English "Friday".
            File.WriteAllText(Path.Combine(Root, "L2Launcher.ini"), "lang=ru\r\n");
            MainForm f = Open();
            WaitFor(() => Text(f, "news").Contains("Открытие"));
            Assert.Contains("Friday", Text(f, "news"));
            Assert.Equal("Новости", Text(f, "newsHead"));
            Close(f);
        }

        [Fact]
        public void Status_ShowsEachServer_AndUnreachable()
        {
            server.Set("status.php", "{\"login\":true,\"game\":true,\"online\":42}");
            MainForm f = Open();
            WaitFor(() => Text(f, "statusOnline") == "42 players online");
            Assert.Equal("Login: Online", Text(f, "statusLogin"));
            Assert.Equal("Game: Online", Text(f, "statusGame"));
            Close(f);

            server.Set("status.php", "{\"login\":true,\"game\":false,\"online\":null}");
            f = Open();
            WaitFor(() => Text(f, "statusGame") == "Game: Offline");
            // An online value of null is expected to leave the player count empty.
            Assert.Equal("", Text(f, "statusOnline"));
            Close(f);

            // With the status route gone, the launcher is expected to show its unreachable text.
            server.Routes.TryRemove("status.php", out _);
            f = Open();
            WaitFor(() => Text(f, "statusLogin") == "Could not reach the server.");
            Close(f);
        }

        [Fact]
        public void Language_SwitchIsSaved_AndRestoredAtNextStart()
        {
            MainForm f = Open();
            WaitFor(() => Text(f, "news").Contains("Opening"));
            // Switching to Polish relabels the play button at once. The news stays English because
            // the item has no Polish text. Closing saves the choice as "lang=pl".
            f.Invoke(new Action(() => Field<ComboBox>(f, "lang").SelectedIndex = Array.IndexOf(Strings.Langs, "pl")));
            Assert.Equal("GRAJ", Text(f, "play"));
            Assert.Contains("Opening", Text(f, "news"));
            Close(f);
            Assert.Equal("lang=pl", File.ReadAllText(Path.Combine(Root, "L2Launcher.ini")).Trim());

            f = Open();
            Assert.Equal("Polski", Ui(f, () => (string)Field<ComboBox>(f, "lang").SelectedItem));
            Close(f);
        }

        [Fact]
        public void Resolution_IsReadFromOptionIni_AndWrittenBackInItsSection()
        {
            // windowed starts checked because no StartupFullScreen key exists. After the change,
            // the expected file keeps the viewport keys in place, adds StartupFullScreen=True at
            // the end of [Video] before [Sound], and leaves [Sound] untouched.
            File.WriteAllText(Sys("Option.ini"), "[Video]\r\nGamePlayViewportX=1600\r\nGamePlayViewportY=900\r\n[Sound]\r\nSoundVolume=5\r\n");
            MainForm f = Open();
            Assert.Equal("1600x900", Ui(f, () => (string)Field<ComboBox>(f, "res").SelectedItem));
            Assert.True(Ui(f, () => Field<CheckBox>(f, "windowed").Checked));
            f.Invoke(new Action(() => { Field<ComboBox>(f, "res").SelectedItem = "1920x1080"; Field<CheckBox>(f, "windowed").Checked = false; }));
            Repair(f);
            Close(f);
            Assert.Equal(new[] { "[Video]", "GamePlayViewportX=1920", "GamePlayViewportY=1080", "StartupFullScreen=True", "[Sound]", "SoundVolume=5" },
                File.ReadAllLines(Sys("Option.ini")));
        }

        [Fact]
        public void Repair_DownloadsOnlyChangedFiles_AndABadHashLeavesTheLiveFile()
        {
            // a.dat already matches the manifest and b.dat does not, so only b.dat should be
            // requested, and only once.
            File.WriteAllText(Sys("a.dat"), "alpha");
            File.WriteAllText(Sys("b.dat"), "old bravo");
            MainForm f = Open();
            Repair(f);
            Assert.Equal("bravo", File.ReadAllText(Sys("b.dat")));
            Assert.DoesNotContain(server.Requests, r => r.Contains("a.dat"));
            Assert.Single(server.Requests, r => r.Contains("b.dat"));

            // The manifest still carries the hash of "alpha", so the "tampered" download must be
            // rejected. The live "local" file stays, and no .part file remains.
            server.Set("patch/common/system/a.dat", "tampered");
            File.WriteAllText(Sys("a.dat"), "local");
            Repair(f);
            Assert.Equal("local", File.ReadAllText(Sys("a.dat")));
            Assert.False(File.Exists(Sys("a.dat.part")));
            Close(f);
        }

        [Fact]
        public void Sync_RejectsAManifestPathOutsideTheGameFolder()
        {
            // The sync fails on a path leaving the game folder. Task.Wait wraps the error in an
            // AggregateException, which is why the test reads InnerException.
            server.Set("patch/manifest.json", "{\"common\":[{\"path\":\"../evil.dat\",\"url\":\"common/x\",\"sha256\":\"00\",\"size\":1}],\"langs\":{\"en\":[]}}");
            var upd = new Updater(Root);
            upd.LoadManifest().Wait();
            var ex = Assert.Throws<AggregateException>(() => upd.Sync("en", false, (p, m) => { }).Wait());
            Assert.Equal("Invalid path: ../evil.dat", ex.InnerException.Message);
        }

        [Fact]
        public void Play_Syncs_WritesOptionIni_AndStartsTheGameInSystem()
        {
            // The existing Option.ini has no viewport keys, so Play must write the 1280 default.
            // The form then disposes itself, so no Close follows.
            File.WriteAllText(Sys("Option.ini"), "[Video]\r\nStartupFullScreen=True\r\n");
            MainForm f = Open();
            Click(f, "play");
            WaitFor(() => File.Exists(Sys("started.txt")));
            Assert.Equal(Path.Combine(Root, "system"), File.ReadAllText(Sys("started.txt")).Trim());
            Assert.Equal("alpha", File.ReadAllText(Sys("a.dat")));
            Assert.Contains("GamePlayViewportX=1280", File.ReadAllText(Sys("Option.ini")));
            WaitFor(() => f.IsDisposed);
        }

        [Fact]
        public void SelfUpdate_SwapsInANewerVerifiedBuild_AndKeepsTheOldOne()
        {
            string exe = Assembly.GetAssembly(typeof(MainForm)).Location;
            byte[] original = File.ReadAllBytes(exe);
            server.Set("patch/launcher/L2Launcher.exe", "new build");
            // The manifest offers launcher version 1.0.1 with the hash of "new build".
            server.Set("patch/manifest.json", "{\"common\":[],\"langs\":{},\"launcher\":{\"version\":\"1.0.1\",\"url\":\"launcher/L2Launcher.exe\",\"sha256\":\"" + Sha("new build") + "\"}}");
            var upd = new Updater(Root);
            try
            {
                upd.LoadManifest().Wait();
                // Offering the same version is expected to change nothing. With MainForm.Version,
                // the new build is swapped in, and the old bytes move to ".old".
                Assert.False(upd.SelfUpdate("1.0.1").Result);
                Assert.True(upd.SelfUpdate(MainForm.Version).Result);
                Assert.Equal("new build", File.ReadAllText(exe));
                Assert.Equal(original, File.ReadAllBytes(exe + ".old"));
            }
            finally
            {
                // The real assembly file is restored even when an assert fails, so later tests
                // still load it.
                File.Delete(exe + ".old");
                File.WriteAllBytes(exe, original);
            }
        }
    }
}
