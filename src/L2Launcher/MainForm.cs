/*
 * A borderless launcher window shows localized news and server status and lets the player pick a
 * language, a resolution and window mode before it syncs the game files and starts system\l2.exe.
 * The constructor places every control at fixed pixel positions through Lbl and Btn, loads the
 * saved settings and leaves all network work to Startup, which runs on Shown. Startup loads the
 * Updater manifest, may self-update and restart, fetches news.json and polls status.php every 30
 * seconds. Play and Repair share Run, which syncs files, saves the settings and can launch the
 * game. The current language lives in the static Strings.Lang, which ApplyTexts, ShowNews and Run
 * all read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace L2Launcher
{
    class MainForm : Form
    {
        public const string Version = "1.0.0";

        // Palette
        static readonly Color Bg = Color.FromArgb(14, 11, 20);
        static readonly Color Panel2 = Color.FromArgb(24, 19, 30);
        static readonly Color Gold = Color.FromArgb(217, 178, 95);
        static readonly Color Gold2 = Color.FromArgb(243, 217, 142);
        static readonly Color Ink = Color.FromArgb(239, 231, 214);
        static readonly Color Mute = Color.FromArgb(169, 159, 142);
        static readonly Color Ok = Color.FromArgb(79, 191, 122);
        static readonly Color Bad = Color.FromArgb(217, 88, 79);

        /// <summary>
        /// Every path the launcher uses is built from this directory, so the launcher only works
        /// when it sits next to the game's system folder.
        /// </summary>
        readonly string root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        readonly Updater upd;
        string Cfg { get { return Path.Combine(root, "L2Launcher.ini"); } }
        string OptionIni { get { return Path.Combine(root, "system", "Option.ini"); } }

        readonly Label title = new Label(), newsHead = new Label(), statusHead = new Label();
        readonly Label statusLogin = new Label(), statusGame = new Label(), statusOnline = new Label();
        readonly Label langLabel = new Label(), resLabel = new Label(), info = new Label();
        readonly RichTextBox news = new RichTextBox();
        readonly ComboBox lang = new ComboBox(), res = new ComboBox();
        readonly CheckBox windowed = new CheckBox();
        readonly Button play = new Button(), repair = new Button(), register = new Button(), close = new Button(), minimize = new Button();
        readonly ProgressBar bar = new ProgressBar();

        /// <summary>
        /// Holds the last parsed news.json and stays null until Startup fetches it. ShowNews checks
        /// for null, so a language change before then leaves the news box untouched.
        /// </summary>
        Dictionary<string, object> newsJson;
        /// <summary>
        /// Stops Run from starting again while a sync is running. It is only touched on the UI
        /// thread, so it needs no lock.
        /// </summary>
        bool busy;
        Point drag;

        public MainForm()
        {
            upd = new Updater(root);
            Text = "L2 Interlude";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(920, 560);
            BackColor = Bg;
            ForeColor = Ink;
            Font = new Font("Segoe UI", 9.5f);
            DoubleBuffered = true;
            // The icon comes from the game executable. When that file is missing the call throws,
            // the error is swallowed and the default icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Path.Combine(root, "system", "l2.exe")); } catch { }

            MouseDown += (s, e) => { drag = e.Location; };
            // The form has no title bar, so dragging with the left button moves it by the
            // pointer's offset from the press point. For example, a press at (100,50) followed by
            // a pointer at (110,45) moves the form by +10,-5.
            MouseMove += (s, e) => { if (e.Button == MouseButtons.Left) Location = new Point(Location.X + e.X - drag.X, Location.Y + e.Y - drag.Y); };

            Lbl(title, "L2  INTERLUDE", 28, 20, 500, 44, new Font("Georgia", 22f, FontStyle.Bold), Gold2);
            Btn(close, "X", 876, 10, 32, 28, (s, e) => Close(), true);
            Btn(minimize, "–", 842, 10, 32, 28, (s, e) => WindowState = FormWindowState.Minimized, true);

            // News panel
            Lbl(newsHead, "", 28, 84, 540, 24, new Font("Georgia", 12f, FontStyle.Bold), Gold);
            news.SetBounds(28, 112, 540, 330);
            news.ReadOnly = true; news.BorderStyle = BorderStyle.None;
            news.BackColor = Panel2; news.ForeColor = Ink; news.Font = new Font("Segoe UI", 10f);
            news.DetectUrls = true; news.LinkClicked += (s, e) => Open(e.LinkText);
            Controls.Add(news);

            // Right panel
            int rx = 596, rw = 296;
            Lbl(statusHead, "", rx, 84, rw, 24, new Font("Georgia", 12f, FontStyle.Bold), Gold);
            Lbl(statusLogin, "Login: …", rx, 114, rw, 20, null, Mute);
            Lbl(statusGame, "Game: …", rx, 136, rw, 20, null, Mute);
            Lbl(statusOnline, "", rx, 158, rw, 20, null, Mute);

            Lbl(langLabel, "", rx, 196, rw, 20, null, Mute);
            lang.SetBounds(rx, 218, rw, 28); lang.DropDownStyle = ComboBoxStyle.DropDownList;
            lang.FlatStyle = FlatStyle.Flat; lang.BackColor = Panel2; lang.ForeColor = Ink;
            foreach (string l in Strings.Langs) lang.Items.Add(Strings.LangNames[l]);
            Controls.Add(lang);

            Lbl(resLabel, "", rx, 258, rw, 20, null, Mute);
            res.SetBounds(rx, 280, 180, 28); res.DropDownStyle = ComboBoxStyle.DropDownList;
            res.FlatStyle = FlatStyle.Flat; res.BackColor = Panel2; res.ForeColor = Ink;
            foreach (string r in new[] { "1024x768", "1280x720", "1280x800", "1366x768", "1440x900", "1600x900", "1680x1050", "1920x1080", "2560x1440" })
                res.Items.Add(r);
            Controls.Add(res);
            windowed.SetBounds(rx + 190, 282, 110, 24); windowed.ForeColor = Ink; windowed.FlatStyle = FlatStyle.Flat;
            Controls.Add(windowed);

            Btn(register, "", rx, 330, rw, 34, (s, e) => Open("https://l2.server.example/?lang=" + Strings.Lang));
            // Repair forces a full check without launching, while Play does a normal sync and then
            // launches the game.
            Btn(repair, "", rx, 372, rw, 34, async (s, e) => await Run(true, false));
            Btn(play, "", rx, 414, rw, 56, async (s, e) => await Run(false, true));
            play.Font = new Font("Georgia", 16f, FontStyle.Bold);
            play.BackColor = Gold; play.ForeColor = Color.FromArgb(26, 18, 8);
            play.FlatAppearance.MouseOverBackColor = Gold2;

            // Progress + info
            bar.SetBounds(28, 492, 864, 10); bar.Style = ProgressBarStyle.Continuous;
            Controls.Add(bar);
            Lbl(info, "", 28, 508, 864, 22, null, Mute);
            var ver = new Label { Text = "v" + Version, ForeColor = Color.FromArgb(90, 84, 74), AutoSize = true, Location = new Point(28, 534), BackColor = Color.Transparent };
            Controls.Add(ver);

            // LoadSettings sets lang.SelectedIndex before the change handler is attached, so
            // loading does not trigger ApplyTexts, ShowNews or a save of the ini file.
            LoadSettings();
            lang.SelectedIndexChanged += (s, e) => { Strings.Lang = Strings.Langs[lang.SelectedIndex]; ApplyTexts(); ShowNews(); SaveSettings(); };
            ApplyTexts();
            // Network work waits until the window has been shown, so the form appears at once
            // instead of after the manifest and news requests.
            Shown += async (s, e) => await Startup();
        }

        void Lbl(Label l, string text, int x, int y, int w, int h, Font f, Color c)
        {
            l.Text = text; l.SetBounds(x, y, w, h); l.ForeColor = c; l.BackColor = Color.Transparent;
            if (f != null) l.Font = f;
            Controls.Add(l);
            // The label's point is turned into form coordinates by adding the label's position. A
            // press at (5,3) in the title label at (28,20) gives a drag point of (33,23).
            l.MouseDown += (s, e) => { drag = new Point(e.X + l.Left, e.Y + l.Top); };
            // The label captures the mouse after the press, so its moves are passed on to the
            // form's MouseMove in form coordinates.
            l.MouseMove += (s, e) => OnMouseMove(new MouseEventArgs(e.Button, e.Clicks, e.X + l.Left, e.Y + l.Top, e.Delta));
        }

        /// <summary>
        /// With flat set, as for the close and minimize buttons, the background and border match
        /// the form, so only the glyph shows.
        /// </summary>
        void Btn(Button b, string text, int x, int y, int w, int h, EventHandler click, bool flat = false)
        {
            b.Text = text; b.UseMnemonic = false; b.SetBounds(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat; b.Cursor = Cursors.Hand; b.Click += click;
            b.BackColor = flat ? Bg : Panel2; b.ForeColor = flat ? Mute : Ink;
            b.FlatAppearance.BorderColor = flat ? Bg : Color.FromArgb(90, 74, 44);
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(44, 36, 52);
            Controls.Add(b);
        }

        /// <summary>
        /// Draws a reddish tint over the top 200 pixels that fades to transparent, a thin gold
        /// frame and a divider under the title at y=72. Child controls paint over their own areas.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics; g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var lb = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, Width, 200), Color.FromArgb(70, 143, 45, 45), Color.FromArgb(0, 14, 11, 20), 90f))
                g.FillRectangle(lb, 0, 0, Width, 200);
            using (var p = new Pen(Color.FromArgb(120, 217, 178, 95))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            using (var p = new Pen(Color.FromArgb(60, 217, 178, 95))) g.DrawLine(p, 28, 72, Width - 28, 72);
        }

        /// <summary>
        /// Indexes into the Strings table, where S(0) is "PLAY" in English. It must run again
        /// whenever Strings.Lang changes.
        /// </summary>
        void ApplyTexts()
        {
            newsHead.Text = Strings.S(5); statusHead.Text = Strings.S(6);
            langLabel.Text = Strings.S(2); resLabel.Text = Strings.S(4);
            windowed.Text = Strings.S(3); play.Text = Strings.S(0);
            repair.Text = Strings.S(1); register.Text = Strings.S(15);
        }

        /// <summary>
        /// If the language from L2Launcher.ini is missing or unsupported, the OS UI language is
        /// used when supported, otherwise English. With no ini file on a Russian system the result
        /// is "ru". The resolution is read from Option.ini with 1280x800 as the default, and an
        /// unlisted value such as 800x600 is added to the list so it can be selected. Windowed is
        /// checked unless StartupFullScreen is True, in any case.
        /// </summary>
        void LoadSettings()
        {
            string lang = "en";
            // A missing file is caught, and a later lang= line overrides an earlier one.
            try { foreach (string l in File.ReadAllLines(Cfg)) if (l.StartsWith("lang=")) lang = l.Substring(5).Trim(); } catch { }
            if (!Array.Exists(Strings.Langs, l => l == lang))
            {
                string sys = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                lang = Array.Exists(Strings.Langs, l => l == sys) ? sys : "en";
            }
            Strings.Lang = lang;
            this.lang.SelectedIndex = Array.IndexOf(Strings.Langs, lang);
            var opt = ReadOption();
            string rv = (opt.TryGetValue("GamePlayViewportX", out string rx) ? rx : "1280") + "x" + (opt.TryGetValue("GamePlayViewportY", out string ry) ? ry : "800");
            if (!res.Items.Contains(rv)) res.Items.Add(rv);
            res.SelectedItem = rv;
            windowed.Checked = !(opt.TryGetValue("StartupFullScreen", out string fs) && fs.Equals("True", StringComparison.OrdinalIgnoreCase));
        }

        void SaveSettings()
        {
            // Replaces the whole file with a single line, so any other content in it is lost.
            try { File.WriteAllText(Cfg, "lang=" + Strings.Lang + "\r\n"); } catch { }
        }

        /// <summary>
        /// Reads only the key=value lines of the [Video] section, splitting at the first '='
        /// without trimming. A repeated key keeps its last value, and a missing or unreadable file
        /// gives an empty dictionary.
        /// </summary>
        Dictionary<string, string> ReadOption()
        {
            var d = new Dictionary<string, string>();
            try
            {
                bool inVideo = false;
                foreach (string line in File.ReadAllLines(OptionIni))
                {
                    if (line.StartsWith("[")) { inVideo = line.Trim() == "[Video]"; continue; }
                    if (!inVideo || !line.Contains("=")) continue;
                    int i = line.IndexOf('='); d[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            catch { }
            return d;
        }

        /// <summary>
        /// Nothing is written when Option.ini does not exist. Matching keys in [Video] are
        /// rewritten in place. Keys that are not found are inserted where the next section header
        /// starts, or at the end of the file if none follows. For example, if [Video] has only
        /// GamePlayViewportX, that line is replaced and the Y and fullscreen lines go just before
        /// the following header.
        /// </summary>
        void WriteOption()
        {
            if (!File.Exists(OptionIni)) return;
            // "1920x1080" splits into "1920" and "1080".
            string[] wh = ((string)(res.SelectedItem ?? "1280x800")).Split('x');
            var set = new Dictionary<string, string>
            {
                { "GamePlayViewportX", wh[0] }, { "GamePlayViewportY", wh[1] },
                { "StartupFullScreen", windowed.Checked ? "False" : "True" }
            };
            var lines = new List<string>(File.ReadAllLines(OptionIni));
            bool inV = false; var seen = new HashSet<string>(); int vEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i];
                if (t.StartsWith("["))
                {
                    if (inV) vEnd = i;
                    inV = t.Trim() == "[Video]";
                    continue;
                }
                if (!inV) continue;
                string k = t.Split('=')[0];
                if (set.ContainsKey(k)) { lines[i] = k + "=" + set[k]; seen.Add(k); }
            }
            var missing = new List<string>();
            foreach (var kv in set) if (!seen.Contains(kv.Key)) missing.Add(kv.Key + "=" + kv.Value);
            if (missing.Count > 0)
            {
                if (vEnd < 0) vEnd = lines.Count;
                lines.InsertRange(vEnd, missing);
            }
            // Saves the file as ASCII, so any non-ASCII characters in it are not kept.
            File.WriteAllLines(OptionIni, lines, System.Text.Encoding.ASCII);
        }

        /// <summary>
        /// A missing l2.exe disables Play and Repair, but news and status are still fetched. A
        /// failed manifest load only shows an error here, and Run loads the manifest again later if
        /// it is still null.
        /// </summary>
        async Task Startup()
        {
            if (!File.Exists(Path.Combine(root, "system", "l2.exe")))
            { info.Text = Strings.S(13); info.ForeColor = Bad; play.Enabled = repair.Enabled = false; }

            try
            {
                await upd.LoadManifest();
                if (await upd.SelfUpdate(Version))
                {
                    MessageBox.Show(Strings.S(16), Text);
                    // Starts a fresh copy of the launcher's own executable and closes this one, so
                    // the new instance starts from scratch.
                    Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    Close(); return;
                }
            }
            catch (Exception ex) { info.Text = Strings.S(14) + " (" + ex.Message + ")"; info.ForeColor = Bad; }

            try { newsJson = await Updater.GetJson("news.json"); ShowNews(); } catch { news.Text = Strings.S(14); }
            await RefreshStatus();
            // This is the Windows Forms timer, whose Tick runs on the UI thread, so RefreshStatus
            // can set labels directly. It keeps running for the life of the form.
            var t = new Timer { Interval = 30000 };
            t.Tick += async (s, e) => await RefreshStatus();
            t.Start();
        }

        /// <summary>
        /// status.php must supply boolean login and game fields, while online is optional. An
        /// online value of 57 shows as "57 players online" in English.
        /// </summary>
        async Task RefreshStatus()
        {
            try
            {
                var j = await Updater.GetJson("status.php");
                SetStatus(statusLogin, "Login", (bool)j["login"]);
                SetStatus(statusGame, "Game", (bool)j["game"]);
                statusOnline.Text = j.TryGetValue("online", out object online) && online != null ? Convert.ToInt32(online) + " " + Strings.S(9) : "";
            }
            // A failed refresh also drops the game state and count of the last one that worked.
            catch { statusLogin.Text = Strings.S(14); statusLogin.ForeColor = Bad; statusGame.Text = "Game: …"; statusGame.ForeColor = Mute; statusOnline.Text = ""; }
        }

        /// <summary>
        /// For example, "Login" with up=true shows "Login: Online" in green.
        /// </summary>
        internal static void SetStatus(Label l, string name, bool up)
        {
            l.Text = name + ": " + (up ? Strings.S(7) : Strings.S(8));
            l.ForeColor = up ? Ok : Bad;
        }

        /// <summary>
        /// Each item's title and body are maps of language codes that fall back to "en", and date
        /// is shown as it is. The box is cleared and rebuilt, so a language switch redraws the
        /// news. The font and colour are set before each AppendText so the appended text takes that
        /// style.
        /// </summary>
        void ShowNews()
        {
            if (newsJson == null) return;
            news.Clear();
            foreach (Dictionary<string, object> item in (System.Collections.ArrayList)newsJson["items"])
            {
                string Pick(string k)
                {
                    var m = (Dictionary<string, object>)item[k];
                    return (string)(m.ContainsKey(Strings.Lang) ? m[Strings.Lang] : m["en"]);
                }
                news.SelectionFont = new Font("Georgia", 11.5f, FontStyle.Bold); news.SelectionColor = Gold2;
                news.AppendText(Pick("title") + "\n");
                news.SelectionFont = new Font("Segoe UI", 8.5f); news.SelectionColor = Mute;
                news.AppendText((string)item["date"] + "\n");
                news.SelectionFont = new Font("Segoe UI", 10f); news.SelectionColor = Ink;
                news.AppendText(Pick("body") + "\n\n");
            }
        }

        /// <summary>
        /// Play, Repair and the language box stay disabled until the finally block. They are not
        /// re-enabled once a launch has closed and disposed the form.
        /// </summary>
        async Task Run(bool force, bool launch)
        {
            if (busy) return; busy = true; play.Enabled = repair.Enabled = lang.Enabled = false;
            info.ForeColor = Mute;
            try
            {
                if (upd.Manifest == null) await upd.LoadManifest();
                // Progress is passed to the UI thread with BeginInvoke and clamped to the bar's
                // 0–100 range, so a report of 130 shows as 100.
                await upd.Sync(Strings.Lang, force, (p, m) => this.BeginInvoke(new Action(() =>
                {
                    bar.Value = Math.Max(0, Math.Min(100, p));
                    info.Text = m;
                })));
                // Settings are written only after Sync returns, so a failed sync leaves both ini
                // files unchanged.
                SaveSettings(); WriteOption();
                if (launch)
                {
                    // The game starts with system as its working directory, and the launcher
                    // closes right after starting it.
                    Process.Start(new ProcessStartInfo(Path.Combine(root, "system", "l2.exe"))
                    { WorkingDirectory = Path.Combine(root, "system"), UseShellExecute = false });
                    Close();
                }
            }
            catch (Exception ex) { info.Text = Strings.S(14) + " (" + ex.Message + ")"; info.ForeColor = Bad; }
            finally { busy = false; if (!IsDisposed) play.Enabled = repair.Enabled = lang.Enabled = true; }
        }

        static void Open(string url)
        {
            // Shell execution opens the link in the default browser, and any failure is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }
    }
}
