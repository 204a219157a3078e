/*
 * Runs a WPF game launcher. It binds named XAML elements, fills in the brand, links and news, and
 * probes the login and game ports every 10 seconds. It checks for and downloads client files on a
 * worker task, then verifies the client folder. Finally it starts the game with display-scale,
 * wrapper and input overrides, which are undone once no game process from that folder is left.
 * Instance fields hold all shared state and are changed on the dispatcher thread; worker tasks
 * capture locals and post results back through UI. The flags gate each other: Launch refuses to
 * run while updating, StartUpdateCheck refuses while launching, and FinishUpdate feeds
 * RunFileVerification, whose ShowFileResults drives ShowFileState.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace SyvoTix
{
    /// <summary>
    /// Owns one launcher window for its whole life. The constructor wires everything, and all later
    /// work is driven by window events, dispatcher timers and posted callbacks.
    /// </summary>
    internal class Launcher
    {
        /// <summary>
        /// Third and last candidate tried by ResolveInitialClientDir. It is used only when
        /// NormalizeClientDir finds a client executable there.
        /// </summary>
        private const string DevClientDir = "D:\\clients\\L2Classic_Protocol166\\PlayableClassic166";
        /// <summary>
        /// Win32 message sent after the screen mode changes. WndProc reacts to it by re-reading
        /// display metrics and rebuilding the scale steps.
        /// </summary>
        private const int WM_DISPLAYCHANGE = 0x007E;
        /// <summary>
        /// Win32 message sent when the window's DPI changes. It is handled exactly like
        /// WM_DISPLAYCHANGE.
        /// </summary>
        private const int WM_DPICHANGED = 0x02E0;

        /// <summary>
        /// One converter shared by every Br call, so brush strings are parsed without a new
        /// converter each time.
        /// </summary>
        private static readonly BrushConverter brushConverter = new BrushConverter();

        /// <summary>
        /// Chooses the icon colour, the icon background and the progress bar colour in SetState.
        /// </summary>
        private enum Tone { Neutral, Good, Warn, Bad, Busy }

        /// <summary>
        /// The window whose named elements F looks up. Every UI change made here goes through it or
        /// its dispatcher.
        /// </summary>
        private readonly Window w;
        private readonly string exeDir;
        /// <summary>
        /// Location of the running launcher assembly. It is used to delete the leftover ".old"
        /// copy, to start the launcher again after an update, and as the self-path that the
        /// manifest parsing and downloads receive.
        /// </summary>
        private readonly string exePath;
        /// <summary>
        /// Both config objects are loaded from the same launcher.cfg file. This one supplies the
        /// server name, host, ports, patch and news URLs, and the brand texts.
        /// </summary>
        private readonly LauncherConfig cfg;
        /// <summary>
        /// Supplies the full-client URL, the mirror URLs and the web URL used by the ticket check.
        /// </summary>
        private readonly LauncherExtraConfig extraCfg;
        /// <summary>
        /// Per-user settings. They are written back through settings.Save, either at once or
        /// through the debounced ScheduleSettingsSave.
        /// </summary>
        private readonly UserSettings settings;

        /* ---------- элементы интерфейса ---------- */
        private Grid shell, topBar, pageHome, pageNews, pageSettings, dialogLayer, scaleTicks;
        /// <summary>
        /// Every element field is assigned in Bind and stays null until the constructor has called
        /// it.
        /// </summary>
        private Rectangle pageDim, linkSeparator;
        private RadioButton navHome, navNews, navSettings, modeWindow, modeFull;
        private RadioButton setModeWindow, setModeFull;
        private RadioButton curAuto, cur150, cur200, cur250, cur300;
        private RadioButton spdAuto, spdSlow, spdFast, spdFaster;
        private Ellipse newsDot, statusDot;
        private Border statusPill, stateIconBg;
        private TextBlock statusText, heroKicker, heroTitleA, heroTitleB, heroTagline;
        private TextBlock logoLetter, logoName, logoRate;
        private TextBlock stateIcon, stateTitle, stateSub, playText, playIcon;
        private TextBlock scaleChipText, scaleValue, scaleInfo, scaleNote;
        private TextBlock clientPath, filesSummary, versionText, dialogTitle, dialogText;
        private StackPanel rateTiles, homeNews, newsList, filesList, linkButtons, dialogButtons;
        private ProgressBar stateProgress;
        private Slider scaleSlider;
        private CheckBox toggleClose, toggleSwitchDisplay;
        private Grid switchRow;
        private TextBlock switchHint;
        private Button btnPlay, btnCancelUpdate;
        private Image bgImage;

        /// <summary>
        /// Parses a colour string into a new brush on each call and freezes it, so it is read-only
        /// and can be shared by several elements.
        /// </summary>
        private static Brush Br(string hex)
        {
            Brush b = (Brush)brushConverter.ConvertFromString(hex);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Theme brushes read from the window resources in Bind. They are reused for every dynamic
        /// element instead of literal colours.
        /// </summary>
        private Brush teal, danger, warn, textPrimary, textSecondary, textMuted, accent, accentSolid;

        /// <summary>
        /// Looks up a named XAML element. A missing name or a wrong type gives null through "as",
        /// which is turned into an exception, so a renamed element stops the constructor at once
        /// instead of causing null errors later.
        /// </summary>
        private T F<T>(string name) where T : class
        {
            T result = w.FindName(name) as T;
            if (result == null) throw new InvalidOperationException("Элемент интерфейса не найден: " + name);
            return result;
        }

        /* ---------- состояние игры ---------- */
        private string clientDir = "";
        /// <summary>
        /// Current launch mode; true means windowed. Only SetMode changes it, and the scale steps
        /// and texts are rebuilt from it.
        /// </summary>
        private bool windowed = true;
        /// <summary>
        /// Scale choices for the current mode, rebuilt by SetMode. The slider value is an index
        /// into this list.
        /// </summary>
        private List<ScaleStep> steps = new List<ScaleStep>();
        /// <summary>
        /// Index of the chosen step in steps. It is clamped again by CurrentStep, because steps may
        /// shrink after a rebuild.
        /// </summary>
        private int stepIndex;
        /// <summary>
        /// Set while code changes checked states or the slider value, so the change handlers ignore
        /// the events this raises. Without it, SetMode would re-enter itself through the Checked
        /// handlers and save settings it only meant to show.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Shown page: 0 home, 1 news, 2 settings. It starts at 0, so the first ShowPage(0) only
        /// syncs the nav buttons.
        /// </summary>
        private int page;
        /// <summary>
        /// True from the start of Launch until the launch either fails in its finally block or
        /// WaitForClientWindow posts back. It blocks StartUpdateCheck and CheckGameEnded, and it
        /// stops file results from overwriting the launch status.
        /// </summary>
        private bool launching;
        /// <summary>
        /// Count of missing required files. -1 means no check has finished yet or the last check
        /// threw, and ShowFileState shows that as a check error.
        /// </summary>
        private int missingFiles = -1;
        /// <summary>
        /// Keeps file checks from overlapping; a call that arrives while a check runs is dropped.
        /// </summary>
        private bool verifyBusy;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so that only one pair of port probes runs at a time.
        /// </summary>
        private int statusBusy;
        private int totalFiles;
        /// <summary>
        /// Hash of the shown news. It is empty when there are no items, and then ShowPage never
        /// marks news as read.
        /// </summary>
        private string newsHash = "";
        /// <summary>
        /// Non-null only while Ask runs its nested frame. Closing uses it to end that frame so the
        /// dialog call can return.
        /// </summary>
        private DispatcherFrame dialogFrame;
        /// <summary>
        /// gameWatch is null whenever no game launch is being watched; Launch's cleanup checks this
        /// before restoring input settings.
        /// </summary>
        private DispatcherTimer statusTimer, gameWatch;
        /* много быстрых щелчков в настройках = одна запись настроек, не десятки */
        private DispatcherTimer settingsSaveTimer;
        /// <summary>
        /// True when a setting changed after the last save. FlushSettingsSave writes only when it
        /// is set.
        /// </summary>
        private bool settingsDirty;
        /// <summary>
        /// Each flag marks an override applied for a running game. CheckGameEnded, or Launch's
        /// failure path, undoes them and clears the flag.
        /// </summary>
        private bool inputApplied, desktopSwitched, wrapperApplied;
        /// <summary>
        /// The step used when the desktop mode was switched. It is reused by later launches until
        /// the mode is restored.
        /// </summary>
        private ScaleStep activeStep;
        /// <summary>
        /// Exe and system folder of the most recent launch. The watch timer polls for processes of
        /// that exe and cleans up the wrapper in that folder.
        /// </summary>
        private string watchedExe, watchedSysDir;
        /// <summary>
        /// quitWhenGameEnds makes CheckGameEnded close the hidden launcher once the game ends.
        /// forceExit lets Closing go ahead even while overrides are active.
        /// </summary>
        private bool quitWhenGameEnds, forceExit;

        /* автообновление */
        private bool updating, updateFailed;
        // --autostart-game waits for the start-up update check and is dropped once that ends.
        private bool autostart;
        /// <summary>
        /// Set by the cancel button on the UI thread and read by the update worker's cancel
        /// predicates, hence volatile.
        /// </summary>
        private volatile bool cancelUpdate;
        /// <summary>
        /// Outcome text of the last update check. ShowFileState uses it only when it is non-null
        /// and the files are complete.
        /// </summary>
        private string updateNote;
        /// <summary>
        /// Set once the window really closes. Worker loops stop through their cancel predicates,
        /// and late callbacks skip UI work.
        /// </summary>
        private volatile bool closing;

        /// <summary>
        /// Both paths are empty strings while no client folder is chosen, never a relative
        /// "system".
        /// </summary>
        private string SystemDir { get { return string.IsNullOrEmpty(clientDir) ? "" : Path.Combine(clientDir, "system"); } }
        private string ClientExe { get { return string.IsNullOrEmpty(clientDir) ? "" : Path.Combine(clientDir, "system", "L2.exe"); } }
        /// <summary>
        /// True while any display or input change made for a game is still in force.
        /// </summary>
        private bool HasSessionOverrides { get { return desktopSwitched || inputApplied || wrapperApplied; } }

        public Launcher(Window window, string[] args)
        {
            w = window;
            exePath = Assembly.GetExecutingAssembly().Location;
            exeDir = Path.GetDirectoryName(exePath);
            // A leftover copy of the launcher with the ".old" suffix is removed at start; any
            // failure is ignored so startup goes on.
            try { if (File.Exists(exePath + ".old")) File.Delete(exePath + ".old"); } catch { }
            // если прошлый раз лаунчер упал с переназначенной мышью — вернуть пользователю curves и курсор
            InputStateGuard.RestoreIfOrphaned();
            // Runs before UserSettings.Load, whose argument reads GameDisplay.Is4K.
            GameDisplay.Init();
            cfg = LauncherConfig.Load(Path.Combine(exeDir, "launcher.cfg"));
            extraCfg = LauncherExtraConfig.Load(Path.Combine(exeDir, "launcher.cfg"));
            settings = UserSettings.Load(!GameDisplay.Is4K);

            // Must come before every step below that touches an element field.
            Bind();
            w.Title = cfg.ServerName;
            LoadBackground();
            BuildBrand();
            BuildLinks();

            string webHint = "не настроены";
            Uri purl;
            // The version line names the patch host only for a web URL that parses as absolute;
            // otherwise it shows the placeholder text.
            if (LauncherConfig.IsWebUrl(cfg.PatchUrl) && Uri.TryCreate(cfg.PatchUrl, UriKind.Absolute, out purl))
                webHint = purl.Host;
            versionText.Text = "Лаунчер " + Assembly.GetExecutingAssembly().GetName().Version.ToString(2)
                + "  ·  обновления: " + webHint + "  ·  журнал ошибок: " + CrashLog.FilePath;
            versionText.TextTrimming = TextTrimming.CharacterEllipsis;
            versionText.ToolTip = CrashLog.FilePath;

            // Finds a client folder, or an install target, and saves it to the settings when it
            // differs.
            clientDir = ResolveInitialClientDir();
            UpdateClientPath();

            toggleClose.IsChecked = settings.CloseOnLaunch;
            // Sets the cursor and mouse-speed buttons from the settings under syncing, so no
            // setting is written back.
            SyncMouseControls();

            string startMode = ArgValue(args, "--mode");
            // "--mode fullscreen" forces fullscreen, "--mode windowed" forces windowed, and
            // anything else falls back to the saved mode. Passing false means the command line
            // never overwrites the saved mode.
            SetMode(startMode == "fullscreen" ? false : (startMode == "windowed" || settings.Windowed), false);

            // Handlers are attached only after the controls hold their starting values.
            Wire();
            string startPage = ArgValue(args, "--page");
            // Any "--autostart-game" argument enables the automatic launch; its position does not
            // matter.
            autostart = args != null && Array.IndexOf(args, "--autostart-game") >= 0;

            // The window handle exists only from this event on. Here the message hook is added and
            // the display is re-read for this window, and SetMode runs again so the steps match
            // what Refresh found.
            w.SourceInitialized += delegate
            {
                IntPtr hwnd = new WindowInteropHelper(w).Handle;
                HwndSource src = HwndSource.FromHwnd(hwnd);
                if (src != null) src.AddHook(WndProc);
                Native.ApplyNativeWindowEffects(hwnd);
                GameDisplay.Refresh(hwnd);
                SetMode(windowed, false);
                // Passing true always centres the window on the first show.
                EnsureWindowCleanOnScreen(true);
            };
            // Settings saves are debounced by 260 ms. The timer is created after Wire, so any save
            // asked for earlier goes through ScheduleSettingsSave's direct path.
            settingsSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
            settingsSaveTimer.Tick += delegate { FlushSettingsSave(); };
            w.Loaded += delegate
            {
                shell.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
                // Local news shows at once; remote news, if configured, replaces it later.
                LoadNews();
                // Starts the update check or, when there is nothing to download, only the file
                // verification.
                StartUpdateCheck();
                // One probe runs now, and the timer repeats it every 10 seconds; a tick is skipped
                // while a probe is still running.
                RefreshLiveStatus();
                statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
                statusTimer.Tick += delegate { RefreshLiveStatus(); };
                statusTimer.Start();
                if (startPage == "news") ShowPage(1);
                else if (startPage == "settings") ShowPage(2);
                // Launches here only if no update check started. Otherwise FinishUpdate launches
                // when the check succeeds. ApplicationIdle lets the first layout and render finish
                // before Launch may open a dialog.
                if (autostart && !updating) { autostart = false; w.Dispatcher.BeginInvoke((Action)Launch, DispatcherPriority.ApplicationIdle); }
            };
            w.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                // Pending debounced settings are written before anything else, even when the close
                // ends up cancelled.
                FlushSettingsSave();
                // an open Ask dialog keeps its own DispatcherFrame running; release it so it returns
                if (dialogFrame != null) dialogFrame.Continue = false;
                // forceExit comes from RestartSelf or from CheckGameEnded, and both need a real
                // close even while overrides are set.
                if (HasSessionOverrides && !forceExit)
                {
                    // the game still runs with changed display/input settings: stay hidden until it ends
                    e.Cancel = true;
                    quitWhenGameEnds = true;
                    w.Hide();
                }
                else
                {
                    // From here the close really happens. Timers stop, and workers see closing
                    // through their cancel predicates.
                    closing = true;
                    if (statusTimer != null) statusTimer.Stop();
                    if (gameWatch != null) { gameWatch.Stop(); gameWatch = null; }
                }
            };
        }

        /// <summary>
        /// Always returns zero and never sets handled, so WPF still processes both messages.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DISPLAYCHANGE || msg == WM_DPICHANGED)
            {
                // While the launcher itself has switched the desktop mode, these messages are
                // ignored. CheckGameEnded refreshes everything after the mode is restored.
                if (desktopSwitched || closing) return IntPtr.Zero;
                UI(delegate
                {
                    // Checked again inside the posted delegate, because a switch or close can
                    // happen between posting and running.
                    if (desktopSwitched || closing) return;
                    IntPtr h = new WindowInteropHelper(w).Handle;
                    GameDisplay.Refresh(h);
                    SetMode(windowed, false);
                    EnsureWindowCleanOnScreen(false);
                });
            }
            return IntPtr.Zero;
        }

        // The launcher opens 1200x720 windowed, centred on the work area, unless the user
        // already dragged it somewhere on-screen.
        private void EnsureWindowCleanOnScreen(bool centerOnWorkArea)
        {
            // Every failure in resizing or moving is swallowed, since a misplaced window must not
            // break startup or a display change.
            try
            {
                w.Width = 1200;
                w.Height = 720;
                Rect wa = SystemParameters.WorkArea;
                // The window counts as off-screen when less than 60 px of it lies inside the work
                // area on any side. Example: with a work area from 0 to 1920, Left = 1880 is
                // greater than 1860, so the window is off-screen and is centred at Left = (1920 -
                // 1200) / 2 = 360.
                bool offscreen = w.Left + w.Width < wa.Left + 60 || w.Left > wa.Right - 60
                              || w.Top + w.Height < wa.Top + 60 || w.Top > wa.Bottom - 60;
                if (centerOnWorkArea || offscreen)
                {
                    // Math.Max keeps the left or top edge on the work area when the work area is
                    // smaller than 1200x720.
                    w.Left = wa.Left + Math.Max(0, (wa.Width - w.Width) / 2);
                    w.Top = wa.Top + Math.Max(0, (wa.Height - w.Height) / 2);
                }
                else
                {
                    // A window that is still mostly visible is only pushed back inside, right and
                    // bottom first, and then left and top win if it does not fit.
                    if (w.Left + w.Width > wa.Right) w.Left = Math.Max(wa.Left, wa.Right - w.Width);
                    if (w.Top + w.Height > wa.Bottom) w.Top = Math.Max(wa.Top, wa.Bottom - w.Height);
                    if (w.Left < wa.Left) w.Left = wa.Left;
                    if (w.Top < wa.Top) w.Top = wa.Top;
                }
                // Forces layout so that scaleTicks.ActualWidth is current before LayoutTicks
                // spreads the labels.
                w.UpdateLayout();
                if (shell != null) shell.InvalidateVisual();
                LayoutTicks();
            }
            catch { }
        }

        /// <summary>
        /// Goes through UI, so a caller on another thread is marshalled to the dispatcher. Clearing
        /// quitWhenGameEnds keeps a launcher that was hidden until game end open once it is shown
        /// again.
        /// </summary>
        public void BringToFront()
        {
            UI(delegate
            {
                quitWhenGameEnds = false;
                w.Show();
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                w.Activate();
            });
        }

        /// <summary>
        /// Returns the lower-cased value after a flag that matches without regard to case. The loop
        /// stops one short of the end, so a flag given as the last argument yields null. Example:
        /// {"--page", "News"} gives "news".
        /// </summary>
        private static string ArgValue(string[] args, string name)
        {
            if (args == null) return null;
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1].ToLowerInvariant();
            return null;
        }

        /// <summary>
        /// A single missing or mistyped name throws from F and stops the constructor.
        /// </summary>
        private void Bind()
        {
            shell = F<Grid>("Shell");
            topBar = F<Grid>("TopBar");
            pageHome = F<Grid>("PageHome");
            pageNews = F<Grid>("PageNews");
            pageSettings = F<Grid>("PageSettings");
            dialogLayer = F<Grid>("DialogLayer");
            scaleTicks = F<Grid>("ScaleTicks");
            pageDim = F<Rectangle>("PageDim");
            linkSeparator = F<Rectangle>("LinkSeparator");
            navHome = F<RadioButton>("NavHome");
            navNews = F<RadioButton>("NavNews");
            navSettings = F<RadioButton>("NavSettings");
            modeWindow = F<RadioButton>("ModeWindow");
            modeFull = F<RadioButton>("ModeFull");
            setModeWindow = F<RadioButton>("SetModeWindow");
            setModeFull = F<RadioButton>("SetModeFull");
            newsDot = F<Ellipse>("NewsDot");
            statusDot = F<Ellipse>("StatusDot");
            statusPill = F<Border>("StatusPill");
            stateIconBg = F<Border>("StateIconBg");
            statusText = F<TextBlock>("StatusText");
            heroKicker = F<TextBlock>("HeroKicker");
            heroTitleA = F<TextBlock>("HeroTitleA");
            heroTitleB = F<TextBlock>("HeroTitleB");
            heroTagline = F<TextBlock>("HeroTagline");
            logoLetter = F<TextBlock>("LogoLetter");
            logoName = F<TextBlock>("LogoName");
            logoRate = F<TextBlock>("LogoRate");
            stateIcon = F<TextBlock>("StateIcon");
            stateTitle = F<TextBlock>("StateTitle");
            stateSub = F<TextBlock>("StateSub");
            playText = F<TextBlock>("PlayText");
            playIcon = F<TextBlock>("PlayIcon");
            scaleChipText = F<TextBlock>("ScaleChipText");
            scaleValue = F<TextBlock>("ScaleValue");
            scaleInfo = F<TextBlock>("ScaleInfo");
            scaleNote = F<TextBlock>("ScaleNote");
            clientPath = F<TextBlock>("ClientPath");
            filesSummary = F<TextBlock>("FilesSummary");
            versionText = F<TextBlock>("VersionText");
            dialogTitle = F<TextBlock>("DialogTitle");
            dialogText = F<TextBlock>("DialogText");
            rateTiles = F<StackPanel>("RateTiles");
            homeNews = F<StackPanel>("HomeNews");
            newsList = F<StackPanel>("NewsList");
            filesList = F<StackPanel>("FilesList");
            linkButtons = F<StackPanel>("LinkButtons");
            dialogButtons = F<StackPanel>("DialogButtons");
            stateProgress = F<ProgressBar>("StateProgress");
            scaleSlider = F<Slider>("ScaleSlider");
            toggleClose = F<CheckBox>("ToggleClose");
            btnPlay = F<Button>("BtnPlay");
            btnCancelUpdate = F<Button>("BtnCancelUpdate");
            bgImage = F<Image>("BgImage");
            toggleSwitchDisplay = F<CheckBox>("ToggleSwitchDisplay");
            switchRow = F<Grid>("SwitchRow");
            switchHint = F<TextBlock>("SwitchHint");
            curAuto = F<RadioButton>("CurAuto");
            cur150 = F<RadioButton>("Cur150");
            cur200 = F<RadioButton>("Cur200");
            cur250 = F<RadioButton>("Cur250");
            cur300 = F<RadioButton>("Cur300");
            spdAuto = F<RadioButton>("SpdAuto");
            spdSlow = F<RadioButton>("SpdSlow");
            spdFast = F<RadioButton>("SpdFast");
            spdFaster = F<RadioButton>("SpdFaster");
            teal = (Brush)w.FindResource("Teal");
            danger = (Brush)w.FindResource("Danger");
            warn = (Brush)w.FindResource("Warn");
            textPrimary = (Brush)w.FindResource("TextPrimary");
            textSecondary = (Brush)w.FindResource("TextSecondary");
            textMuted = (Brush)w.FindResource("TextMuted");
            accent = (Brush)w.FindResource("Accent");
            accentSolid = (Brush)w.FindResource("AccentSolid");
        }

        private void Wire()
        {
            // Pressing the left button on the top bar drags the borderless window. DragMove
            // errors, such as a call when the button is no longer down, are swallowed.
            topBar.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
            {
                if (e.ButtonState == MouseButtonState.Pressed) { try { w.DragMove(); } catch { } }
            };
            F<Button>("BtnMinimize").Click += delegate { w.WindowState = WindowState.Minimized; };
            F<Button>("BtnClose").Click += delegate { w.Close(); };
            // ShowPage sets these buttons itself under syncing, so the handlers here only react to
            // user clicks.
            navHome.Checked += delegate { if (!syncing) ShowPage(0); };
            navNews.Checked += delegate { if (!syncing) ShowPage(1); };
            navSettings.Checked += delegate { if (!syncing) ShowPage(2); };
            F<Button>("BtnAllNews").Click += delegate { ShowPage(1); };
            F<Button>("BtnScaleChip").Click += delegate { ShowPage(2); };
            // Both pairs of mode buttons lead to SetMode, which saves the mode and mirrors the
            // choice onto the other pair.
            modeWindow.Checked += delegate { if (!syncing) SetMode(true, true); };
            modeFull.Checked += delegate { if (!syncing) SetMode(false, true); };
            setModeWindow.Checked += delegate { if (!syncing) SetMode(true, true); };
            setModeFull.Checked += delegate { if (!syncing) SetMode(false, true); };
            scaleSlider.ValueChanged += delegate
            {
                if (syncing || steps.Count == 0) return;
                // Rounds the slider value to a step index and clamps it. Example: a value of 2.4
                // selects index 2, and nothing happens if that is already the chosen index.
                int idx = Math.Max(0, Math.Min(steps.Count - 1, (int)Math.Round(scaleSlider.Value)));
                if (idx == stepIndex) return;
                stepIndex = idx;
                // The chosen percent is stored per mode, so windowed and fullscreen each remember
                // their own scale.
                if (windowed) settings.ScaleWindowed = steps[idx].Percent;
                else settings.ScaleFullscreen = steps[idx].Percent;
                UpdateScaleTexts();
                // Slider drags save through the debounce instead of once per step.
                ScheduleSettingsSave();
            };
            scaleTicks.SizeChanged += delegate { LayoutTicks(); };
            toggleClose.Click += delegate { settings.CloseOnLaunch = toggleClose.IsChecked == true; settings.Save(); };
            toggleSwitchDisplay.Click += delegate
            {
                if (syncing) return;
                settings.AllowDesktopSwitch = toggleSwitchDisplay.IsChecked == true;
                settings.Save();
                // The step list depends on whether desktop switching is allowed, so it is rebuilt
                // right away.
                SetMode(windowed, false);
            };
            // Each cursor button stores its own size value, with 0 for the Auto button.
            // SetCursorSetting ignores the events raised by SyncMouseControls.
            curAuto.Checked += delegate { SetCursorSetting(0); };
            cur150.Checked += delegate { SetCursorSetting(48); };
            cur200.Checked += delegate { SetCursorSetting(64); };
            cur250.Checked += delegate { SetCursorSetting(80); };
            cur300.Checked += delegate { SetCursorSetting(96); };
            // Speed modes: -1 slow, 0 automatic, 1 fast, 2 faster.
            spdAuto.Checked += delegate { SetMouseSpeedSetting(0); };
            spdSlow.Checked += delegate { SetMouseSpeedSetting(-1); };
            spdFast.Checked += delegate { SetMouseSpeedSetting(1); };
            spdFaster.Checked += delegate { SetMouseSpeedSetting(2); };
            F<Button>("BtnChooseFolder").Click += delegate
            {
                // After a new folder is chosen, the steps are rebuilt and the update check runs
                // for that folder.
                if (AskClientFolder()) { SetMode(windowed, false); StartUpdateCheck(); }
            };
            F<Button>("BtnVerify").Click += delegate { StartUpdateCheck(); };
            // Only raises the flag; the worker notices it between files or inside Patcher's cancel
            // callbacks.
            btnCancelUpdate.Click += delegate { cancelUpdate = true; };
            btnPlay.Click += delegate { Launch(); };
        }

        /* ползунок масштаба меняет настройку на каждом шаге — запись откладывается до паузы */
        private void ScheduleSettingsSave()
        {
            settingsDirty = true;
            if (settingsSaveTimer != null)
            {
                settingsSaveTimer.Stop();
                settingsSaveTimer.Start();
            }
            else
            {
                settingsDirty = false;
                settings.Save();
            }
        }

        /// <summary>
        /// Called on each timer tick, on window close and at the start of Launch. Errors are
        /// swallowed, so a failed write cannot stop a close or a launch.
        /// </summary>
        private void FlushSettingsSave()
        {
            if (settingsSaveTimer != null) settingsSaveTimer.Stop();
            if (!settingsDirty) return;
            settingsDirty = false;
            try { settings.Save(); } catch { }
        }

        /* ---------- общие утилиты ---------- */

        private void UI(Action a) { try { w.Dispatcher.BeginInvoke(a); } catch { } }

        /* Фоновая работа с сетью/диском, чтобы окно не зависало на сотни миллисекунд,
           но любая её ошибка идёт в журнал, а не терялась в голом Task.Run. */
        private static void Background(string what, Action a)
        {
            Task.Run(delegate
            {
                try { a(); }
                catch (Exception ex) { CrashLog.Write(what, ex); }
            });
        }

        /// <summary>
        /// A launcher-bg.jpg file next to the launcher wins over the embedded resource. The file is
        /// read fully into memory, so it is not held open. When neither source exists, the default
        /// background stays.
        /// </summary>
        private void LoadBackground()
        {
            try
            {
                Stream src = null;
                string onDisk = Path.Combine(exeDir, "launcher-bg.jpg");
                if (File.Exists(onDisk)) src = new MemoryStream(File.ReadAllBytes(onDisk));
                else src = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-bg.jpg");
                using (src)
                {
                    if (src == null) return;
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad decodes the image during EndInit, so the stream can be disposed at
                    // the end of the using block. Decoding at 1200 px matches the window width,
                    // and freezing lets the image be shared.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.DecodePixelWidth = 1200;
                    img.StreamSource = src;
                    img.EndInit();
                    img.Freeze();
                    bgImage.Source = img;
                }
            }
            catch (Exception ex) { CrashLog.Write("background", ex); }
        }

        /* letter-spacing для XAML не сущ.: тонкий пробел после каждой буквы */
        private static string Track(string s)
        {
            StringBuilder sb = new StringBuilder();
            string src = (s ?? "").ToUpper();
            for (int i = 0; i < src.Length; i++)
            {
                char c = src[i];
                if (c == ' ') sb.Append("  ");
                else sb.Append(c).Append('\u200A');
            }
            return sb.ToString().TrimEnd();
        }

        /* «Имя x100» → «ИМЯ» + «x100»: множитель живёт в градиенте заголовка. */
        private void BuildBrand()
        {
            string name = cfg.ServerName.Trim();
            string word = name, mult = "";
            int sp = name.LastIndexOf(' ');
            if (sp > 0 && Regex.IsMatch(name.Substring(sp + 1), @"^[xXхХ]\d+$"))
            {
                word = name.Substring(0, sp).Trim();
                mult = name.Substring(sp + 1);
            }
            heroTitleA.Text = word.ToUpper();
            heroTitleB.Text = mult;
            heroTitleB.Visibility = mult.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            logoName.Text = word.ToUpper();
            logoRate.Text = mult;
            // An empty name part gives "F" as the logo letter.
            logoLetter.Text = word.Length > 0 ? word.Substring(0, 1).ToUpper() : "F";
            // Font size shrinks with the length of the whole name, capped at 98. Example: a
            // 9-character name gives 640 / (9 * 0.66) ≈ 107.7, so 98 is used. A 20-character name
            // gives 640 / 13.2 ≈ 48.5. Names shorter than 4 characters count as 4.
            double size = Math.Min(98, 640 / (Math.Max(4, name.Length) * 0.66));
            heroTitleA.FontSize = size; heroTitleB.FontSize = size;
            heroTitleA.LineHeight = size * 1.14; heroTitleB.LineHeight = size * 1.14;
            heroKicker.Text = Track(cfg.Kicker);
            heroTagline.Text = cfg.Tagline;
            rateTiles.Children.Clear();
            // Each chip whose last word looks like an optional x, digits and an optional % becomes
            // a tile with that word large and the rest small. Example: "EXP x50" shows "x50" above
            // "EXP". A chip without such a word shows only the small label.
            foreach (string chip in cfg.Chips)
            {
                string value = chip, unit = "";
                int lastSpace = chip.LastIndexOf(' ');
                if (lastSpace > 0 && Regex.IsMatch(chip.Substring(lastSpace + 1), @"^[xXхХ]?\d+[%]?$"))
                { unit = chip.Substring(lastSpace + 1); value = chip.Substring(0, lastSpace).Trim(); }
                Border tile = new Border { CornerRadius = new CornerRadius(14), Background = Br("#17FFFFFF"), BorderBrush = Br("#1FFFFFFF"),
                    BorderThickness = new Thickness(1), Padding = new Thickness(16, 10, 18, 12), Margin = new Thickness(0, 0, 10, 0), MinWidth = 104 };
                StackPanel stack = new StackPanel();
                if (unit.Length > 0) stack.Children.Add(new TextBlock { Text = unit, FontSize = 25, FontWeight = FontWeights.Bold, Foreground = textPrimary });
                stack.Children.Add(new TextBlock { Text = value.ToUpper(), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = textSecondary, Margin = new Thickness(0, 1, 0, 0) });
                tile.Child = stack;
                rateTiles.Children.Add(tile);
            }
        }

        /// <summary>
        /// The site button and the three sub-page buttons exist only for a web URL. Trimming the
        /// trailing slash keeps each suffix from doubling it. The separator shows only when at
        /// least one button was added.
        /// </summary>
        private void BuildLinks()
        {
            linkButtons.Children.Clear();
            AddLink(cfg.Website, "\uE774", "Сайт сервера");
            if (LauncherConfig.IsWebUrl(cfg.Website))
            {
                string baseUrl = cfg.Website.TrimEnd('/');
                AddLink(baseUrl + "/cabinet", "\uE77B", "Личный кабинет");
                AddLink(baseUrl + "/kb", "\uE8F1", "База знаний и Гайды");
                AddLink(baseUrl + "/forum", "\uE90A", "Форум игроков");
            }
            AddLink(cfg.Discord, "\uE8BD", "Discord");
            AddLink(cfg.Telegram, "\uE724", "Telegram");
            linkSeparator.Visibility = linkButtons.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Any value that is not a web URL is skipped silently. Open errors are logged, not shown.
        /// </summary>
        private void AddLink(string url, string glyph, string tip)
        {
            if (!LauncherConfig.IsWebUrl(url)) return;
            Button b = new Button { Content = glyph, ToolTip = tip, Style = (Style)w.FindResource("IconButton") };
            b.Click += delegate { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception ex) { CrashLog.Write("open url", ex); } };
            linkButtons.Children.Add(b);
        }

        /// <summary>
        /// The nav buttons are synced under syncing even when the page does not change, so a click
        /// cannot leave two buttons checked. idx must be 0, 1 or 2, since it indexes the three
        /// pages.
        /// </summary>
        private void ShowPage(int idx)
        {
            syncing = true;
            navHome.IsChecked = (idx == 0);
            navNews.IsChecked = (idx == 1);
            navSettings.IsChecked = (idx == 2);
            syncing = false;
            if (page == idx) return;
            page = idx;
            FrameworkElement[] list = new FrameworkElement[] { pageHome, pageNews, pageSettings };
            for (int i = 0; i < list.Length; i++)
                list[i].Visibility = (i == idx) ? Visibility.Visible : Visibility.Collapsed;
            FrameworkElement show = list[idx];
            // The new page fades in while sliding up 10 px. The dim layer is shown on every page
            // except home.
            TranslateTransform tt = new TranslateTransform(0, 10);
            show.RenderTransform = tt;
            show.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
            tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            pageDim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(idx == 0 ? 0 : 1, TimeSpan.FromMilliseconds(220)));
            // Opening the news page marks the current news as read and hides the dot. An empty
            // hash means no news, so nothing is stored.
            if (idx == 1 && newsHash.Length > 0 && settings.LastNews != newsHash)
            {
                settings.LastNews = newsHash;
                settings.Save();
                newsDot.Visibility = Visibility.Collapsed;
            }
        }

        /* ---------- диалоги из интерфейса приложения ---------- */

        /* Возвращает индекс выбранной кнопки; при закрытии окна — последнюю, «отмена». */
        private int Ask(string title, string text, params string[] buttons)
        {
            // The dialog uses the in-window overlay and a nested dispatcher frame, so the caller
            // waits at PushFrame while the window keeps handling input and rendering.
            dialogTitle.Text = title;
            dialogText.Text = text;
            dialogButtons.Children.Clear();
            // Defaults to the last button, which is what Ask returns when Closing ends the frame
            // without a click.
            int result = buttons.Length - 1;
            DispatcherFrame frame = new DispatcherFrame();
            // Buttons are added from last to first, so the first button, the one with the accent
            // style, is the last child of dialogButtons.
            for (int i = buttons.Length - 1; i >= 0; i--)
            {
                int idx = i;
                Button b = new Button
                {
                    Content = buttons[i], Style = (Style)w.FindResource(i == 0 ? "AccentButton" : "GhostButton"),
                    Margin = new Thickness(10, 0, 0, 0), MinWidth = 104
                };
                b.Click += delegate { result = idx; frame.Continue = false; };
                dialogButtons.Children.Add(b);
            }
            // Published so that Closing can end this frame. Only one dialog is tracked at a time.
            dialogFrame = frame;
            dialogLayer.Visibility = Visibility.Visible;
            dialogLayer.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            // Blocks here until a button click or Closing sets Continue to false.
            Dispatcher.PushFrame(frame);
            dialogFrame = null;
            dialogLayer.Visibility = Visibility.Collapsed;
            return result;
        }

        /// <summary>
        /// Updates the status card on the home page. A null or empty sub hides the second line. A
        /// negative progress hides the bar; any other value animates the bar to that value over 350
        /// ms.
        /// </summary>
        private void SetState(Tone tone, string glyph, string title, string sub, double progress)
        {
            Brush toneColor;
            switch (tone)
            {
                case Tone.Good: toneColor = teal; break;
                case Tone.Warn: toneColor = warn; break;
                case Tone.Bad: toneColor = danger; break;
                case Tone.Busy: toneColor = accentSolid; break;
                default: toneColor = textSecondary; break;
            }
            stateIcon.Text = glyph;
            stateIcon.Foreground = toneColor;
            stateIconBg.Background = Br(tone == Tone.Good ? "#243FE0C5" : (tone == Tone.Warn ? "#24FFC24B" : (tone == Tone.Bad ? "#24FF6B78" : (tone == Tone.Busy ? "#24FFB259" : "#1FFFFFFF"))));
            stateTitle.Text = title;
            stateSub.Text = sub ?? "";
            stateSub.ToolTip = string.IsNullOrEmpty(sub) ? null : sub;
            stateSub.Visibility = string.IsNullOrEmpty(sub) ? Visibility.Collapsed : Visibility.Visible;
            if (progress < 0)
            {
                stateProgress.Visibility = Visibility.Collapsed;
            }
            else
            {
                stateProgress.Visibility = Visibility.Visible;
                // The bar turns to the danger colour only for the Bad tone; every other tone uses
                // the accent.
                stateProgress.Foreground = (tone == Tone.Bad) ? danger : accent;
                stateProgress.BeginAnimation(RangeBase.ValueProperty,
                    new DoubleAnimation(progress, TimeSpan.FromMilliseconds(350)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        /// <summary>
        /// Turns an icon code into a one-character string for the icon font.
        /// </summary>
        private static string Glyph(int code) { return ((char)code).ToString(); }

        private void ShowFileState()
        {
            // An update outcome is shown only when a folder is set, no files are missing and
            // updateNote is set. A failed update then shows as a warning. Missing files always
            // fall through to the checks below.
            if (!string.IsNullOrEmpty(clientDir) && missingFiles == 0 && updateNote != null)
            {
                if (updateFailed)
                {
                    SetState(Tone.Warn, Glyph(59322), "Не удалось проверить обновления", updateNote, -1);
                    return;
                }
                SetState(Tone.Good, Glyph(59198), "Клиент готов к игре", updateNote, -1);
                return;
            }
            // No folder: the hint depends on whether a full client URL is configured, since then
            // choosing an empty folder installs the client.
            if (string.IsNullOrEmpty(clientDir))
            {
                SetState(Tone.Warn, Glyph(59319), "Укажите папку с клиентом игры",
                    LauncherConfig.IsWebUrl(extraCfg.FullUrl)
                        ? "Нажмите «Играть» и выберите папку — клиент установится сам, или укажите готовый Classic 2.9"
                        : "Нажмите «Играть» или откройте «Настройки» → «Клиент игры»", -1);
                return;
            }
            if (missingFiles < 0)
            {
                SetState(Tone.Bad, Glyph(59322), "Не удалось проверить файлы клиента", "Подробности — в журнале ошибок (см. «Настройки»)", -1);
                return;
            }
            if (missingFiles == 0)
            {
                SetState(Tone.Good, Glyph(59198), "Клиент готов к игре", "Все обязательные файлы на месте (" + totalFiles + " из " + totalFiles + ")  ·  " + clientDir, -1);
                return;
            }
            // The bar shows the share of present files. Example: 4 missing of 40 gives 36 * 100 /
            // 40 = 90. Math.Max avoids dividing by zero.
            SetState(Tone.Bad, Glyph(59322), "Не хватает файлов клиента: " + missingFiles + " из " + totalFiles,
                "Список — в «Настройках». Переустановите клиент или выберите другую папку.", (totalFiles - missingFiles) * 100.0 / Math.Max(1, totalFiles));
        }

        /// <summary>
        /// Disables the play button while busy; the launch text and icon are restored when not
        /// busy.
        /// </summary>
        private void SetPlayBusy(bool busy)
        {
            btnPlay.IsEnabled = !busy;
            playText.Text = busy ? "ЗАПУСК…" : "ИГРАТЬ";
            playIcon.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Same as the one-argument form, but shows a custom label while busy.
        /// </summary>
        private void SetPlayBusy(bool busy, string text)
        {
            SetPlayBusy(busy);
            if (busy) playText.Text = text;
        }

        /// <summary>
        /// Bytes to mebibytes in Russian number format, with one decimal below 100 MiB and none
        /// from 100 MiB on. Example: 52,428,800 bytes gives "50,0", and 209,715,200 gives "200".
        /// </summary>
        private static string Mb(long bytes) { return (bytes / 1048576.0).ToString(bytes >= 100L * 1024 * 1024 ? "0" : "0.0", CultureInfo.GetCultureInfo("ru-RU")); }

        /// <summary>
        /// A marker written when a full install starts and deleted only when the install finishes
        /// without cancel. While it exists, the folder counts as not fully installed.
        /// </summary>
        private static string InstallMarkerPath(string root)
        {
            return Path.Combine(root, ".fenmeria-installing");
        }

        /// <summary>
        /// A full download is needed when an install was left unfinished or when any core file is
        /// missing; an empty root never needs one.
        /// </summary>
        private static bool NeedFullClientDownload(string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            return File.Exists(InstallMarkerPath(root)) || ClientFiles.HasMissingCore(root);
        }

        /* ---------- автообновление ---------- */

        private void StartUpdateCheck()
        {
            // At most one update check runs, and none while a launch is in progress. The note, the
            // failed flag and the cancel flag are reset for the new run.
            if (updating || launching) return;
            updateNote = null;
            updateFailed = false;
            cancelUpdate = false;
            bool hasPatch = LauncherConfig.IsWebUrl(cfg.PatchUrl) || extraCfg.MirrorUrls.Length > 0;
            bool needFull = !string.IsNullOrEmpty(clientDir) && LauncherConfig.IsWebUrl(extraCfg.FullUrl) && NeedFullClientDownload(clientDir);
            // Without any download source, or without a folder, only the local file check runs.
            if ((!hasPatch && !needFull) || string.IsNullOrEmpty(clientDir))
            {
                RunFileVerification();
                return;
            }
            if (hasPatch && LauncherConfig.IsWebUrl(cfg.PatchUrl))
            {
                string urlProblem = Patcher.UrlProblem(cfg.PatchUrl);
                // A bad primary URL ends the check only when there are no mirrors to fall back on.
                // The problem text then becomes the failure note.
                if (urlProblem != null && extraCfg.MirrorUrls.Length == 0)
                {
                    updateNote = urlProblem;
                    updateFailed = true;
                    RunFileVerification();
                    return;
                }
            }
            updating = true;
            btnCancelUpdate.Visibility = Visibility.Visible;
            SetPlayBusy(true, "ОБНОВЛЕНИЕ");
            string download = Glyph(59542);
            // Progress starts at 3, and each phase fills its own range: full install up to 80, the
            // patch check 3 to 20, and patch downloads 20 to 100.
            SetState(Tone.Busy, download, "Проверяем обновления", hasPatch ? cfg.PatchUrl : extraCfg.FullUrl, 3);
            // Fields are copied into locals, so the worker uses the values from the start of the
            // check even if the UI changes them.
            string primaryUrl = cfg.PatchUrl;
            string root = clientDir;
            string exe = exePath;
            string launcherDir = exeDir;
            string fullUrl = extraCfg.FullUrl;
            string[] mirrors = extraCfg.MirrorUrls;
            Task.Run(delegate
            {
                string error = null;
                bool restart = false;
                bool gameRunning = false;
                int updated = 0;
                try
                {
                    // Checked again on the worker, because the folder may have changed on disk
                    // since the UI thread looked.
                    if (LauncherConfig.IsWebUrl(fullUrl) && NeedFullClientDownload(root))
                    {
                        Directory.CreateDirectory(root);
                        // The marker goes in before any download, so an interrupted install is
                        // found and resumed on the next start.
                        try { File.WriteAllText(InstallMarkerPath(root), DateTime.UtcNow.ToString("o")); } catch { }
                        // The query string is dropped only to test the extension and build the
                        // base; the zip download still gets the full URL.
                        string fullPath = fullUrl.Split('?')[0];
                        if (fullPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            string zipProblem = Patcher.UrlProblem(fullUrl);
                            if (zipProblem != null) throw new InvalidOperationException(zipProblem);
                            UI(delegate { SetState(Tone.Busy, download, "Скачиваем полный клиент NOVA x50…", fullUrl, 5); });
                            Patcher.DownloadFullClientArchive(fullUrl, root, delegate(long doneB, long totB)
                            {
                                // With a known total, the bar moves from 5 to 80. Example: 5 GB of
                                // 20 GB gives 5 + 75 * 0.25 = 23.75. With an unknown total it
                                // stays at 25, and the text shows only the amount received.
                                double pct = totB > 0 ? 5 + 75.0 * doneB / totB : 25;
                                string sub = totB > 0 ? Mb(doneB) + " / " + Mb(totB) + " МБ (докачка поддерживается)" : Mb(doneB) + " МБ";
                                UI(delegate { SetState(Tone.Busy, download, "Скачиваем полный клиент NOVA x50…", sub, pct); });
                            }, () => closing || cancelUpdate);
                        }
                        else
                        {
                            // Accepts either the manifest file URL or its folder. Example:
                            // ".../client/manifest.txt" and ".../client/" both give the base
                            // ".../client".
                            string fullBase = fullPath.EndsWith("/manifest.txt", StringComparison.OrdinalIgnoreCase)
                                ? fullPath.Substring(0, fullPath.Length - "/manifest.txt".Length)
                                : fullPath.TrimEnd('/');
                            string baseProblem = Patcher.UrlProblem(fullBase);
                            if (baseProblem != null) throw new InvalidOperationException(baseProblem);
                            UI(delegate { SetState(Tone.Busy, download, "Загружаем список файлов полного клиента…", fullBase, 4); });
                            string fullManifest = Patcher.FetchManifest(fullBase);
                            List<PatchEntry> fullEntries = Patcher.ParseManifest(fullManifest, root, launcherDir, Path.GetFileName(exe));
                            // Comparing files takes the range 4 to 14 and downloading takes 14 to
                            // 80, so together they match the zip path's range.
                            List<PatchEntry> fullChanged = FindChangedWithUi(fullEntries, root, download, 4, 10);
                            if (!closing && !cancelUpdate && fullChanged.Count > 0)
                                RunPatchDownloadBatch(fullBase, fullChanged, exe, download, "Скачиваем клиент NOVA x50", 14, 66, ref updated, ref restart);
                        }
                        // The marker is kept after a cancel or close, so the partial install is
                        // found and continued next time.
                        if (!closing && !cancelUpdate)
                        {
                            try { File.Delete(InstallMarkerPath(root)); } catch { }
                        }
                    }
                    // Cancelling during the full install stops here, before the patch phase
                    // starts.
                    if (closing || cancelUpdate) throw new OperationCanceledException("Обновление отменено.");
                    if (hasPatch)
                    {
                        string workingUrl;
                        // workingUrl receives the base that actually served the manifest, and
                        // later downloads use that same base.
                        string manifest = Patcher.FetchWorkingManifest(primaryUrl, mirrors, out workingUrl);
                        // Deletes listed in the manifest are applied before the changed files are
                        // looked for.
                        Patcher.ApplyDeletes(manifest, root);
                        List<PatchEntry> entries = Patcher.ParseManifest(manifest, root, launcherDir, Path.GetFileName(exe));
                        List<PatchEntry> changed = FindChangedWithUi(entries, root, download, 3, 17);
                        Patcher.SaveCache();
                        if (closing || cancelUpdate) throw new OperationCanceledException("Обновление отменено.");
                        bool clientChanged = false;
                        foreach (PatchEntry pe in changed)
                            if (!pe.LauncherFile) clientChanged = true;
                        // If a changed file belongs to the client and a game from this folder is
                        // running, nothing is downloaded, not even launcher files. FinishUpdate
                        // then asks the user to close the game.
                        if (clientChanged && FindClientProcesses(Path.Combine(root, "system", "L2.exe")).Count > 0)
                            gameRunning = true;
                        else if (changed.Count > 0)
                        {
                            RunPatchDownloadBatch(workingUrl, changed, exe, download, "Обновляем клиент", 20, 80, ref updated, ref restart);
                            Patcher.SaveCache();
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // After a window close, nothing is posted back, because the window is going
                    // away.
                    if (closing) return;
                    error = "Обновление отменено.";
                }
                catch (WebException ex)
                {
                    CrashLog.Write("update (network)", ex);
                    // Network errors are logged and replaced with a message saying the game can
                    // still be started.
                    error = "Сервер обновлений недоступен. Игру можно запустить, но файлы могли устареть.";
                }
                catch (Exception ex)
                {
                    CrashLog.Write("update", ex);
                    error = ex.Message;
                }
                finally
                {
                    // The cache is saved even after errors, so files already checked are not
                    // hashed again next time.
                    Patcher.SaveCache();
                }
                UI(delegate { FinishUpdate(error, updated, restart, gameRunning); });
            });
        }

        /// <summary>
        /// Reports comparison progress at most every 150 ms, but always on the final callback.
        /// Example: with barStart 3 and barSpan 17, 500 of 1000 files done gives 3 + 17 * 0.5 =
        /// 11.5.
        /// </summary>
        private List<PatchEntry> FindChangedWithUi(List<PatchEntry> entries, string root, string downloadGlyph, double barStart, double barSpan)
        {
            DateTime lastUi = DateTime.MinValue;
            return Patcher.FindChanged(entries, delegate(int done, int total)
            {
                if ((DateTime.UtcNow - lastUi).TotalMilliseconds < 150 && done != total) return;
                lastUi = DateTime.UtcNow;
                double pct = barStart + barSpan * done / Math.Max(1, total);
                UI(delegate { SetState(Tone.Busy, downloadGlyph, "Сверяем файлы клиента: " + done + " из " + total, root, pct); });
            }, () => closing || cancelUpdate);
        }

        /// <summary>
        /// Downloads the changed entries in order and adds to the caller's updated and restart
        /// values through ref. The totals come from the manifest sizes.
        /// </summary>
        private void RunPatchDownloadBatch(string baseUrl, List<PatchEntry> changed, string exe, string downloadGlyph, string titlePrefix, double barStart, double barSpan, ref int updated, ref bool restart)
        {
            PatchProgress pr = new PatchProgress { FilesTotal = changed.Count };
            foreach (PatchEntry e in changed) pr.BytesTotal += e.Size;
            Stopwatch sw = Stopwatch.StartNew();
            long speedBytes = 0, speedTick = 0;
            double speed = 0;
            DateTime lastUi = DateTime.MinValue;
            // Called for each received chunk. Bytes are always added, but the UI is updated at
            // most every 200 ms.
            Action<long> onBytes = delegate(long n)
            {
                pr.BytesDone += n;
                if ((DateTime.UtcNow - lastUi).TotalMilliseconds < 200) return;
                lastUi = DateTime.UtcNow;
                long ms = sw.ElapsedMilliseconds;
                // Speed is measured over windows of at least one second. Example: 3 MB received
                // over 1500 ms gives 3 * 1000 / 1500 = 2 MB/s.
                if (ms - speedTick >= 1000)
                {
                    speed = (pr.BytesDone - speedBytes) * 1000.0 / (ms - speedTick);
                    speedBytes = pr.BytesDone;
                    speedTick = ms;
                }
                // The progress values are copied into locals so that the posted delegate shows one
                // consistent snapshot.
                int fd = pr.FilesDone, ft = pr.FilesTotal;
                long bd = pr.BytesDone, bt = pr.BytesTotal;
                string cur = pr.Current;
                double sp = speed;
                UI(delegate
                {
                    // The file number shown is the one being downloaded, capped at the total.
                    // Example: with 3 of 10 done, it shows "file 4 of 10".
                    SetState(Tone.Busy, downloadGlyph, titlePrefix + ": файл " + Math.Min(ft, fd + 1) + " из " + ft,
                        Mb(bd) + " из " + Mb(bt) + " МБ" + (sp > 0 ? "  ·  " + Mb((long)sp) + " МБ/с" : "") + "  ·  " + cur,
                        barStart + barSpan * bd / Math.Max(1L, bt));
                });
            };
            Func<bool> cancelled = () => closing || cancelUpdate;
            foreach (PatchEntry entry in changed)
            {
                // A cancel ends the loop between files; files already written stay in place.
                if (closing || cancelUpdate) break;
                pr.Current = entry.Path;
                bool selfReplaced = Patcher.Download(baseUrl, entry, exe, onBytes, cancelled);
                pr.FilesDone++;
                updated++;
                // A restart is needed when Download reports that the launcher itself was replaced,
                // or when any launcher file other than news.txt changed. news.txt is re-read by
                // LoadNews after the update instead.
                if (selfReplaced || (entry.LauncherFile && !entry.Path.EndsWith("news.txt", StringComparison.OrdinalIgnoreCase)))
                    restart = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread after every check that started the worker. The autostart request
        /// is used up here whatever the outcome.
        /// </summary>
        private void FinishUpdate(string error, int updated, bool restart, bool gameRunning)
        {
            updating = false;
            // An automatic launch runs only after a clean check that does not restart the
            // launcher.
            bool startGame = autostart && error == null && !restart;
            autostart = false;
            btnCancelUpdate.Visibility = Visibility.Collapsed;
            SetPlayBusy(false);
            // After files changed, the steps are rebuilt for the current mode.
            if (updated > 0 && !restart) SetMode(windowed, false);
            // A restart skips the file check and the note, because the window is about to close.
            if (restart && error == null)
            {
                RestartSelf();
                return;
            }
            // Which note wins, in order: an error, an update blocked by a running game, installed
            // files, then a plain "up to date".
            updateFailed = error != null;
            if (error != null)
                updateNote = error;
            else if (gameRunning)
                updateNote = "Есть обновление. Закройте игру и нажмите «Проверить заново» в настройках.";
            else if (updated > 0)
                updateNote = "Обновление установлено, файлов: " + updated + "  ·  " + clientDir;
            else
                updateNote = "Обновлений нет, все файлы на месте  ·  " + clientDir;
            if (updated > 0) LoadNews();
            // The file check always follows, and its results bring the state card up to date with
            // the note set above.
            RunFileVerification();
            if (startGame) w.Dispatcher.BeginInvoke((Action)Launch, DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Releases the single-instance hold, then starts the executable again from its own folder.
        /// A start failure is only logged, and the window still closes. forceExit keeps Closing
        /// from merely hiding the window.
        /// </summary>
        private void RestartSelf()
        {
            try
            {
                Program.ReleaseSingleInstance();
                Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = false, WorkingDirectory = exeDir });
            }
            catch (Exception ex) { CrashLog.Write("restart after update", ex); }
            forceExit = true;
            w.Close();
        }

        /* ---------- папка клиента ---------- */

        private static string NormalizeClientDir(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return null;
            try
            {
                p = Path.GetFullPath(p.Trim().Trim('"')).TrimEnd('\\');
                if (File.Exists(Path.Combine(p, "system", "L2.exe"))) return p;
                if (string.Equals(Path.GetFileName(p), "system", StringComparison.OrdinalIgnoreCase) && File.Exists(Path.Combine(p, "L2.exe")))
                    return Path.GetDirectoryName(p);
            }
            catch { }
            return null;
        }

        /* Корень диска и системные/пользовательские папки не годятся для установки клиента. */
        private static bool IsUnsafeDropDir(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return true;
            try
            {
                string full = Path.GetFullPath(p.Trim().Trim('"')).TrimEnd('\\');
                string driveRoot = (Path.GetPathRoot(full) ?? "").TrimEnd('\\');
                if (string.Equals(full, driveRoot, StringComparison.OrdinalIgnoreCase)) return true;
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string[] reserved = new string[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    profile,
                    string.IsNullOrEmpty(profile) ? "" : Path.Combine(profile, "Downloads"),
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Path.GetTempPath()
                };
                foreach (string r in reserved)
                {
                    if (string.IsNullOrEmpty(r)) continue;
                    if (string.Equals(full, Path.GetFullPath(r).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
                }
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// True when the folder has at least one file or subfolder. Only the first entry is read;
        /// errors and empty folders give false.
        /// </summary>
        private static bool HasInstallableEntries(string dir)
        {
            try
            {
                using (IEnumerator<string> e = Directory.EnumerateFileSystemEntries(dir).GetEnumerator())
                    return e.MoveNext();
            }
            catch { return false; }
        }

        /// <summary>
        /// Candidates are tried in order: the saved folder, the launcher folder, then DevClientDir.
        /// The first one that holds a client is saved and returned.
        /// </summary>
        private string ResolveInitialClientDir()
        {
            foreach (string candidate in new string[] { settings.ClientDir, exeDir, DevClientDir })
            {
                string dir = NormalizeClientDir(candidate);
                if (dir == null) continue;
                if (settings.ClientDir != dir)
                {
                    settings.ClientDir = dir;
                    settings.Save();
                }
                return dir;
            }
            // With no client found but a full install URL configured, a saved folder that exists
            // and is not reserved is kept, so an unfinished install continues. Otherwise the
            // launcher folder becomes the target if it is not reserved. Without the URL, the
            // result is an empty string.
            if (LauncherConfig.IsWebUrl(extraCfg.FullUrl))
            {
                if (!string.IsNullOrWhiteSpace(settings.ClientDir) && !IsUnsafeDropDir(settings.ClientDir))
                {
                    try
                    {
                        string saved = Path.GetFullPath(settings.ClientDir.Trim()).TrimEnd('\\');
                        if (Directory.Exists(saved)) return saved;
                    }
                    catch { }
                }
                if (!IsUnsafeDropDir(exeDir))
                {
                    string here = Path.GetFullPath(exeDir).TrimEnd('\\');
                    if (settings.ClientDir != here)
                    {
                        settings.ClientDir = here;
                        settings.Save();
                    }
                    return here;
                }
            }
            return "";
        }

        /// <summary>
        /// An empty folder shows a warning text in the warning colour and has no tooltip.
        /// </summary>
        private void UpdateClientPath()
        {
            bool none = string.IsNullOrEmpty(clientDir);
            clientPath.Text = none ? "Папка не выбрана" : clientDir;
            clientPath.Foreground = none ? warn : textPrimary;
            clientPath.ToolTip = none ? null : clientDir;
        }

        /// <summary>
        /// Loops until a client folder or an install target is accepted (true) or the user cancels
        /// (false). The folder is saved and the path text updated only on success.
        /// </summary>
        private bool AskClientFolder()
        {
            IntPtr owner = new WindowInteropHelper(w).Handle;
            bool canInstall = LauncherConfig.IsWebUrl(extraCfg.FullUrl);
            string prompt = canInstall
                ? "Выберите папку клиента (или пустую папку для установки игры)"
                : "Выберите папку клиента (в ней должна быть папка system с файлом L2.exe)";
            while (true)
            {
                string picked;
                // A failure to open the picker is logged and shown, and ends the choice with
                // false.
                try { picked = FolderPicker.Show(owner, prompt, clientDir); }
                catch (Exception ex)
                {
                    CrashLog.Write("folder picker", ex);
                    Ask("Не удалось открыть выбор папки", ex.Message, "Понятно");
                    return false;
                }
                // null means the picker was cancelled.
                if (picked == null) return false;
                string dir = NormalizeClientDir(picked);
                if (dir != null)
                {
                    clientDir = dir;
                    settings.ClientDir = dir;
                    settings.Save();
                    UpdateClientPath();
                    return true;
                }
                // With a full install URL, a folder without a client can become the install
                // target.
                if (canInstall)
                {
                    string target = Path.GetFullPath(picked.Trim().Trim('"')).TrimEnd('\\');
                    if (IsUnsafeDropDir(target))
                    {
                        if (Ask("Выберите отдельную папку", "Не стоит устанавливать клиент прямо в\n" + target
                            + "\n\nСоздайте отдельную папку (например, C:\\Games\\FenmeRia) и выберите её.", "Выбрать другую", "Отмена") == 0)
                            continue;
                        return false;
                    }
                    // A non-empty folder without the install marker needs a confirmation. "Choose
                    // another" loops, and Cancel or a window close ends the choice. An empty or
                    // new folder, or one still marked as installing, is accepted at once.
                    if (Directory.Exists(target) && HasInstallableEntries(target) && !File.Exists(InstallMarkerPath(target)))
                    {
                        int c = Ask("Установить клиент сюда?", "В папке\n" + target
                            + "\nпока нет клиента Classic 2.9 (system\\L2.exe).\n\nСкачать и установить туда полный клиент NOVA x50 (~21.7 ГБ)?",
                            "Установить сюда", "Выбрать другую", "Отмена");
                        if (c == 1) continue;
                        if (c != 0) return false;
                    }
                    clientDir = target;
                    settings.ClientDir = target;
                    settings.Save();
                    UpdateClientPath();
                    return true;
                }
                // Without an install URL, only a real client folder is accepted; the user can pick
                // again or cancel.
                if (Ask("Это не папка клиента", "В папке\n" + picked + "\nнет файла system\\L2.exe. Выберите корневую папку клиента игры.", "Выбрать другую", "Отмена") != 0)
                    return false;
            }
        }

        /* ---------- проверка файлов клиента ---------- */

        private void RunFileVerification()
        {
            // A call made while a check runs is dropped; the folder comparison below covers a
            // folder change made during that check.
            if (verifyBusy) return;
            verifyBusy = true;
            string root = clientDir;
            // The busy state is not shown during a launch, so the launch status stays visible.
            if (!launching)
                SetState(Tone.Busy, "\uE72C", "Проверяем файлы клиента…", string.IsNullOrEmpty(root) ? null : root, 15);
            Task.Run(delegate
            {
                List<FileCheck> res = null;
                try { res = ClientFiles.Check(root); }
                catch (Exception ex) { CrashLog.Write("file-check", ex); }
                UI(delegate
                {
                    verifyBusy = false;
                    // If the folder changed while this check ran, the old result is thrown away
                    // and a new check starts for the new folder.
                    if (root != clientDir) { RunFileVerification(); return; }   /* папку выбрали во время проверки */
                    ShowFileResults(res);
                });
            });
        }

        /// <summary>
        /// Rebuilds the file list with missing files first, counts them, and sets missingFiles to
        /// -1 when the check threw.
        /// </summary>
        private void ShowFileResults(List<FileCheck> res)
        {
            if (btnCancelUpdate != null) btnCancelUpdate.Visibility = Visibility.Collapsed;
            filesList.Children.Clear();
            int missing = 0, count = 0;
            if (res != null)
            {
                count = res.Count;
                // Two passes over the results: the first adds the missing files, the second the
                // present ones.
                foreach (bool wantMissing in new bool[] { true, false })
                    foreach (FileCheck fc in res)
                        if (fc.Ok == !wantMissing)
                        {
                            if (!fc.Ok) missing++;
                            filesList.Children.Add(FileRow(fc));
                        }
            }
            totalFiles = count;
            missingFiles = res == null ? -1 : missing;
            if (string.IsNullOrEmpty(clientDir))
            {
                filesSummary.Text = "ФАЙЛЫ";
                filesList.Children.Add(new TextBlock { Text = "Сначала выберите папку клиента.", Foreground = textMuted, FontSize = 13, Margin = new Thickness(0, 6, 0, 0) });
            }
            else
                filesSummary.Text = res == null ? "ФАЙЛЫ  ·  ОШИБКА ПРОВЕРКИ" : "ФАЙЛЫ  ·  " + (count - missing) + " ИЗ " + count + " НА МЕСТЕ";
            // The summary turns to the danger colour when files are missing or the check failed.
            filesSummary.Foreground = (missing <= 0 && res != null) ? textMuted : danger;
            // During a launch the list and counters update, but the launch status card is left
            // alone.
            if (!launching) ShowFileState();
        }

        /// <summary>
        /// A row with three columns: a 26 px status icon, the name and purpose filling the rest,
        /// and the size at its natural width. Missing files are drawn in the danger colour.
        /// </summary>
        private UIElement FileRow(FileCheck fc)
        {
            Grid g = new Grid { Margin = new Thickness(0, 0, 0, 2) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock icon = new TextBlock { Text = (fc.Ok ? "\uE73E" : "\uE711"), FontFamily = (FontFamily)w.FindResource("Icons"),
                FontSize = 12, Foreground = (fc.Ok ? teal : danger), VerticalAlignment = VerticalAlignment.Center };
            StackPanel mid = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            mid.Children.Add(new TextBlock { Text = fc.Name, FontSize = 13, Foreground = (fc.Ok ? textPrimary : danger) });
            mid.Children.Add(new TextBlock { Text = "  ·  " + fc.Purpose, FontSize = 12, Foreground = textMuted, VerticalAlignment = VerticalAlignment.Center });
            TextBlock sz = new TextBlock { Text = fc.Size, FontSize = 12, Foreground = (fc.Ok ? textSecondary : danger), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(mid, 1); Grid.SetColumn(sz, 2);
            g.Children.Add(icon); g.Children.Add(mid); g.Children.Add(sz);
            return new Border { Padding = new Thickness(4, 5, 2, 5), Child = g };
        }

        /* ---------- статус сервера ---------- */

        private static int ProbeTcp(string host, int port, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            TcpClient c = new TcpClient();
            try
            {
                IAsyncResult ar = c.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) return -1;
                c.EndConnect(ar);
                return Math.Max(1, (int)sw.ElapsedMilliseconds);
            }
            catch { return -1; }
            finally { try { c.Close(); } catch { } }
        }

        private void RefreshLiveStatus()
        {
            // If a probe round is still running, this call is skipped.
            if (Interlocked.CompareExchange(ref statusBusy, 1, 0) != 0) return;
            string host = cfg.Host;
            int lp = cfg.LoginPort, gp = cfg.GamePort;
            Task.Run(delegate
            {
                try
                {
                    // Both ports are probed in parallel, so one round takes about 2.5 seconds at
                    // most.
                    Task<int> tl = Task.Run(() => ProbeTcp(host, lp, 2500));
                    Task<int> tg = Task.Run(() => ProbeTcp(host, gp, 2500));
                    int lMs = tl.Result, gMs = tg.Result;
                    UI(delegate { ApplyLiveStatus(lMs, gMs); });
                }
                catch (Exception ex) { CrashLog.Write("status", ex); }
                finally { Interlocked.Exchange(ref statusBusy, 0); }
            });
        }

        /// <summary>
        /// Both ports up gives the online text with the game port latency. One port up names the
        /// one that is down. Neither gives the offline text.
        /// </summary>
        private void ApplyLiveStatus(int lMs, int gMs)
        {
            bool lOk = lMs >= 0, gOk = gMs >= 0;
            Brush tone; string pill, label;
            if (lOk && gOk) { tone = teal; pill = "#263FE0C5"; label = "Сервер онлайн  ·  " + gMs + " мс"; }
            else if (lOk || gOk) { tone = warn; pill = "#26FFC24B"; label = lOk ? "Игровой сервер недоступен" : "Сервер входа недоступен"; }
            else { tone = danger; pill = "#26FF6B78"; label = "Сервер недоступен"; }
            statusDot.Fill = tone; statusText.Foreground = tone;
            statusText.Text = label; statusPill.Background = Br(pill);
        }

        /* ---------- новости ---------- */

        private void LoadNews()
        {
            string raw = "";
            try
            {
                string p = Path.Combine(exeDir, "news.txt");
                if (File.Exists(p)) raw = File.ReadAllText(p, Encoding.UTF8);
            }
            catch (Exception ex) { CrashLog.Write("news file", ex); }
            ShowNews(raw);
            if (LauncherConfig.IsWebUrl(cfg.NewsUrl))
            {
                string u = cfg.NewsUrl;
                Background("news url", delegate
                {
                    string remote = News.Fetch(u, 5000);
                    if (!string.IsNullOrEmpty(remote) && remote.Trim().Length > 0)
                        UI(delegate { ShowNews(remote); });
                });
            }
        }

        /// <summary>
        /// Rebuilds both news lists from the raw text and decides whether the unread dot shows.
        /// </summary>
        private void ShowNews(string raw)
        {
            List<NewsItem> items = News.Parse(raw);
            homeNews.Children.Clear();
            newsList.Children.Clear();
            // With no items, the hash is cleared, so nothing is marked as read and the dot stays
            // hidden.
            if (items.Count == 0)
            {
                homeNews.Children.Add(new TextBlock { Text = "Новостей пока нет.", Foreground = textMuted, FontSize = 13, Margin = new Thickness(0, 8, 0, 8) });
                newsList.Children.Add(new TextBlock { Text = "Новостей пока нет.", Foreground = textMuted, FontSize = 14 });
                newsHash = "";
                newsDot.Visibility = Visibility.Collapsed;
                return;
            }
            int homeCount = 0;
            foreach (NewsItem n in items)
            {
                // The home page shows the first three items, with a divider above the second and
                // third. The news page shows all items.
                if (homeCount < 3) { homeNews.Children.Add(HomeNewsRow(n, homeCount > 0)); homeCount++; }
                newsList.Children.Add(NewsCard(n));
            }
            StringBuilder sb = new StringBuilder();
            // The hash covers tag, title and body of each item, so any change to these shows the
            // dot again.
            foreach (NewsItem n in items) sb.Append(n.Tag).Append('|').Append(n.Title).Append('|').Append(n.Body).Append('\n');
            newsHash = News.Hash(sb.ToString());
            // If the news page is already open, new content counts as read at once.
            if (page == 1)
            {
                if (settings.LastNews != newsHash) { settings.LastNews = newsHash; settings.Save(); }
                newsDot.Visibility = Visibility.Collapsed;
            }
            else newsDot.Visibility = (settings.LastNews != newsHash) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A rounded chip with the tag upper-cased in the accent colour.
        /// </summary>
        private UIElement TagChip(string tag)
        {
            /* мягко закруглённый, а не полный стадион */
            return new Border
            {
                CornerRadius = new CornerRadius(6), Background = Br("#29FFB259"), Padding = new Thickness(7, 2, 7, 3), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = tag.ToUpper(), FontSize = 10, FontWeight = FontWeights.Bold, Foreground = accentSolid }
            };
        }

        /// <summary>
        /// Joins lines into one, with each newline and its surrounding whitespace becoming a single
        /// space, and shortens bullet marks. Text longer than 150 characters is cut to 147,
        /// trailing spaces removed, and an ellipsis added.
        /// </summary>
        private static string Excerpt(string body)
        {
            string s = Regex.Replace(body ?? "", @"\s*\n\s*", " ").Replace("• ", "· ").Trim();
            return s.Length <= 150 ? s : s.Substring(0, 147).TrimEnd() + "…";
        }

        /// <summary>
        /// The divider flag draws a thin line above the row. Clicking a row opens the full news
        /// page.
        /// </summary>
        private UIElement HomeNewsRow(NewsItem n, bool divider)
        {
            StackPanel wrap = new StackPanel();
            if (divider) wrap.Children.Add(new Rectangle { Height = 1, Fill = Br("#14FFFFFF"), Margin = new Thickness(10, 0, 10, 0) });
            Border row = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 10, 10, 11), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            StackPanel inner = new StackPanel();
            StackPanel head = new StackPanel { Orientation = Orientation.Horizontal };
            if (n.Tag.Length > 0) head.Children.Add(TagChip(n.Tag));
            // The title gets less room when a tag chip takes part of the line.
            head.Children.Add(new TextBlock { Text = n.Title, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = textPrimary, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = (n.Tag.Length > 0 ? 250 : 320) });
            inner.Children.Add(head);
            string snip = Excerpt(n.Body);
            // A MaxHeight of 34 with a LineHeight of 17 limits the snippet to two lines.
            if (snip.Length > 0) inner.Children.Add(new TextBlock { Text = snip, FontSize = 12, LineHeight = 17, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap, MaxHeight = 34, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });
            row.Child = inner;
            row.MouseEnter += delegate { row.Background = Br("#12FFFFFF"); };
            row.MouseLeave += delegate { row.Background = Brushes.Transparent; };
            row.MouseLeftButtonUp += delegate { ShowPage(1); };
            wrap.Children.Add(row);
            return wrap;
        }

        /// <summary>
        /// A full card shows the whole body with no excerpt; an empty body shows the title only.
        /// </summary>
        private UIElement NewsCard(NewsItem n)
        {
            StackPanel inner = new StackPanel();
            StackPanel head = new StackPanel { Orientation = Orientation.Horizontal };
            if (n.Tag.Length > 0) head.Children.Add(TagChip(n.Tag));
            head.Children.Add(new TextBlock { Text = n.Title, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = textPrimary });
            inner.Children.Add(head);
            if (n.Body.Length > 0)
                inner.Children.Add(new TextBlock { Text = n.Body, FontSize = 14, LineHeight = 22, Foreground = textSecondary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
            return new Border { Style = (Style)w.FindResource("Card"), Margin = new Thickness(0, 0, 0, 12), Child = inner };
        }

        /* ---------- режим и масштаб ---------- */

        private void SetMode(bool win, bool save)
        {
            windowed = win;
            syncing = true;
            modeWindow.IsChecked = win; modeFull.IsChecked = !win;
            setModeWindow.IsChecked = win; setModeFull.IsChecked = !win;
            syncing = false;
            if (save) { settings.Windowed = win; settings.Save(); }
            // Desktop switching only applies in fullscreen.
            bool switchEnabled = !win && settings.AllowDesktopSwitch;
            steps = GameDisplay.Steps(win, switchEnabled);
            int target = win ? settings.ScaleWindowed : settings.ScaleFullscreen;
            if (target <= 0) target = GameDisplay.Recommended(win, switchEnabled);
            // The nearest step wins, and a tie goes to the later one because of "<=". Example: for
            // steps 100, 125, 150, 175 and a target of 140, 150 (off by 10) beats 125 (off by 15).
            // For steps 100 and 150 and a target of 125, 150 is chosen.
            int best = 0;
            for (int i = 1; i < steps.Count; i++)
                if (Math.Abs(steps[i].Percent - target) <= Math.Abs(steps[best].Percent - target)) best = i;
            stepIndex = best;
            syncing = true;
            // The slider maximum is at least 1, so a single-step list still has a valid range.
            // Such a slider is disabled and faded.
            scaleSlider.Maximum = Math.Max(1, steps.Count - 1);
            scaleSlider.Value = best;
            scaleSlider.IsEnabled = steps.Count > 1;
            scaleSlider.Opacity = steps.Count > 1 ? 1 : 0.35;
            syncing = false;
            LayoutTicks();
            UpdateScaleTexts();
        }

        /// <summary>
        /// An empty list gives a plain 100% step; otherwise the index is clamped into range.
        /// </summary>
        private ScaleStep CurrentStep()
        {
            if (steps.Count == 0) return new ScaleStep { Percent = 100 };
            return steps[Math.Max(0, Math.Min(steps.Count - 1, stepIndex))];
        }

        /// <summary>
        /// Places one clickable percent label per step under the slider, rebuilt on every size
        /// change. Nothing is drawn before the panel has a width.
        /// </summary>
        private void LayoutTicks()
        {
            scaleTicks.Children.Clear();
            double width = scaleTicks.ActualWidth;
            if (width <= 0 || steps.Count == 0) return;
            for (int i = 0; i < steps.Count; i++)
            {
                int idx = i;
                TextBlock tb = new TextBlock
                {
                    Text = steps[i].Percent + "%", FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = (i == stepIndex) ? textPrimary : textMuted, HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand
                };
                tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Label centres run from 12 px inside each edge, evenly spaced. Example: width 424
                // with 5 steps gives centres at 12, 112, 212, 312 and 412. A 30 px label at 12
                // would start at -3, so it is clamped to 0.
                double x = steps.Count == 1 ? 12 : 12 + i * (width - 24) / (steps.Count - 1);
                double left = Math.Max(0, Math.Min(width - tb.DesiredSize.Width, x - tb.DesiredSize.Width / 2));
                tb.Margin = new Thickness(left, 0, 0, 0);
                // Clicking a label sets the slider value, so the choice goes through the slider's
                // ValueChanged handler.
                tb.MouseLeftButtonUp += delegate { if (scaleSlider.IsEnabled) scaleSlider.Value = idx; };
                scaleTicks.Children.Add(tb);
            }
        }

        /// <summary>
        /// A percent as a factor, with up to two decimals in Russian format. Example: 125 gives
        /// "1,25" and 200 gives "2".
        /// </summary>
        private static string Times(int percent) { return (percent / 100.0).ToString("0.##", CultureInfo.GetCultureInfo("ru-RU")); }

        /// <summary>
        /// A negative stored size means no choice was made yet: 4K screens then get 48 and others
        /// 0. Picking the Auto button stores 0, which stays 0 on any screen.
        /// </summary>
        private int EffectiveCursorSize()
        {
            if (settings.CursorSize >= 0) return settings.CursorSize;
            return GameDisplay.Is4K ? 48 : 0;
        }

        /// <summary>
        /// Ignores the Checked events raised while SyncMouseControls sets the buttons.
        /// </summary>
        private void SetCursorSetting(int size)
        {
            if (syncing) return;
            settings.CursorSize = size;
            settings.Save();
        }

        private void SetMouseSpeedSetting(int mode)
        {
            if (syncing) return;
            settings.MouseSpeedMode = mode;
            settings.Save();
        }

        /// <summary>
        /// Sizes of 96 and up check the largest button. Speeds below 0 count as slow, and 2 and up
        /// as faster. A stored value between the listed ones leaves its group unchecked.
        /// </summary>
        private void SyncMouseControls()
        {
            syncing = true;
            int eff = EffectiveCursorSize();
            curAuto.IsChecked = (eff == 0);
            cur150.IsChecked = (eff == 48);
            cur200.IsChecked = (eff == 64);
            cur250.IsChecked = (eff == 80);
            cur300.IsChecked = (eff >= 96);
            spdAuto.IsChecked = (settings.MouseSpeedMode == 0);
            spdSlow.IsChecked = (settings.MouseSpeedMode < 0);
            spdFast.IsChecked = (settings.MouseSpeedMode == 1);
            spdFaster.IsChecked = (settings.MouseSpeedMode >= 2);
            syncing = false;
        }

        /// <summary>
        /// The switch row is faded in windowed mode, where switching never applies. Its hint text
        /// describes the current mode and setting.
        /// </summary>
        private void UpdateSwitchRow()
        {
            syncing = true;
            toggleSwitchDisplay.IsChecked = settings.AllowDesktopSwitch;
            syncing = false;
            switchRow.Opacity = windowed ? 0.55 : 1;
            if (windowed)
                switchHint.Text = "В окне всегда работает чёткое сглаживание Lanczos-3 (100%–250%) без смены режима экрана.";
            else if (!settings.AllowDesktopSwitch)
                switchHint.Text = "Выключено (рекомендуется): экран остаётся в родном " + GameDisplay.NativeW + "×" + GameDisplay.NativeH
                    + " @ " + GameDisplay.NativeHz + " Гц, масштаб до 250% через Lanczos-3 без моргания.";
            else
                switchHint.Text = "Включено: при выборе 125%–150% физически меняет режим экрана вместо Lanczos-3 и возвращает его при выходе.";
        }

        /// <summary>
        /// Updates the value texts, highlights the current tick and picks one of four descriptions.
        /// The cases are: 100% in a window, 100% fullscreen, a step that switches the desktop mode,
        /// and a resampled step in either mode.
        /// </summary>
        private void UpdateScaleTexts()
        {
            ScaleStep step = CurrentStep();
            string native = GameDisplay.NativeW + "×" + GameDisplay.NativeH;
            scaleValue.Text = step.Percent + "%";
            scaleChipText.Text = "Масштаб " + step.Percent + "%";
            for (int i = 0; i < scaleTicks.Children.Count; i++)
                if (scaleTicks.Children[i] is TextBlock t) t.Foreground = (i == stepIndex) ? textPrimary : textMuted;
            if (step.Percent == 100 && windowed)
                scaleInfo.Text = "Обычное окно игры без смены разрешения экрана " + native + ". Все системные панели и интерфейс максимальной чёткости 1:1.";
            else if (step.Percent == 100)
                scaleInfo.Text = "Игра открывается в родном разрешении экрана " + native + " (без рамки, HIGHDPIAWARE): максимальная чёткость, самые мелкие окна и текст.";
            else if (step.DirectSwitch)
                scaleInfo.Text = "На время игры экран переключится на разрешение " + step.Width + "×" + step.Height + " (" + step.Refresh + " Гц) и вернётся обратно при выходе. Окна, текст и значки крупнее в " + Times(step.Percent) + " раза.";
            else
                scaleInfo.Text = (windowed
                    ? "Чёткое окно с рамкой: рендер " + step.Width + "×" + step.Height + " → Lanczos-3 масштабирование без 2×2 зернистости Windows и без смены частоты " + GameDisplay.NativeHz + " Гц. Окна, текст и значки крупнее в "
                    : "Полный экран " + native + " (" + GameDisplay.NativeHz + " Гц) через Lanczos-3 из " + step.Width + "×" + step.Height
                      + " без смены режима экрана и без мыла/зернистости. Окна, текст и значки крупнее в ")
                    + Times(step.Percent) + " раза.";
            bool switchEnabled = !windowed && settings.AllowDesktopSwitch;
            int rec = GameDisplay.Recommended(windowed, switchEnabled);
            string info = "Монитор: " + native + " (" + GameDisplay.NativeHz + " Гц), масштаб Windows: " + GameDisplay.SystemPercent + "%.";
            if (!step.DirectSwitch)
                info += " Режим HIGHDPIAWARE + фильтр Lanczos-3 убирают грубую 2×2 пикселизацию и падение герцовки при Alt+Tab.";
            else
                info += " Используется прямое переключение режима экрана (без Lanczos-3).";
            // A recommendation is added only when it is not 100% and differs from the chosen step.
            if (rec != 100 && step.Percent != rec)
                info += " Советуем " + rec + "%.";
            scaleNote.Text = info;
            UpdateSwitchRow();
        }

        /* ---------- запуск клиента ---------- */

        private static List<int> FindClientProcesses(string exePath)
        {
            List<int> result = new List<int>();
            if (string.IsNullOrEmpty(exePath)) return result;
            string wanted;
            try { wanted = Path.GetFullPath(exePath); }
            catch { return result; }
            Process[] procs;
            try { procs = Process.GetProcessesByName("L2"); }
            catch { return result; }
            foreach (Process p in procs)
            {
                try
                {
                    string path = Native.GetProcessPath(p.Id);
                    if (path != null && string.Equals(Path.GetFullPath(path), wanted, StringComparison.OrdinalIgnoreCase))
                        result.Add(p.Id);
                }
                catch { }
                finally { p.Dispose(); }
            }
            return result;
        }

        /// <summary>
        /// Returns the first top-level window of the process whose class name contains
        /// "ViewportWindow". Returning false from the callback ends the enumeration early. Zero
        /// means no such window.
        /// </summary>
        private static IntPtr FindGameWindow(uint pid)
        {
            IntPtr found = IntPtr.Zero;
            Native.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
            {
                uint wpid;
                Native.GetWindowThreadProcessId(hWnd, out wpid);
                if (wpid != pid) return true;
                StringBuilder cls = new StringBuilder(256);
                Native.GetClassName(hWnd, cls, 256);
                if (cls.ToString().IndexOf("ViewportWindow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    found = hWnd;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /* Не открывать второй клиент, когда старый уже на экране. */
        private bool BringClientToFront(List<int> pids)
        {
            foreach (int pid in pids)
            {
                IntPtr h = FindGameWindow((uint)pid);
                if (h == IntPtr.Zero) continue;
                if (Native.IsIconic(h)) Native.ShowWindow(h, Native.SW_RESTORE);
                Native.SetForegroundWindow(h);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs on the UI thread. Every early return still goes through the finally block, which
        /// undoes any overrides applied when the game did not start and resets the busy state.
        /// </summary>
        private void Launch()
        {
            if (launching || updating) return;
            // Pending scale changes are written before the launch reads them.
            FlushSettingsSave();
            launching = true;
            SetPlayBusy(true);
            bool started = false;
            bool switched = false;
            bool goCheckUpdates = false;
            try
            {
                if (string.IsNullOrEmpty(clientDir))
                {
                    // Without a folder, the user picks one first. A folder that still needs the
                    // full client hands over to the update check, which starts from the finally
                    // block.
                    if (!AskClientFolder()) return;
                    if (LauncherConfig.IsWebUrl(extraCfg.FullUrl) && NeedFullClientDownload(clientDir))
                    {
                        goCheckUpdates = true;
                        return;
                    }
                    RunFileVerification();
                }
                string systemDir = SystemDir;
                string exe = ClientExe;
                // With a full install URL, a missing exe starts the install; otherwise the user is
                // asked to choose the folder again.
                if (!File.Exists(exe))
                {
                    if (LauncherConfig.IsWebUrl(extraCfg.FullUrl))
                    {
                        goCheckUpdates = true;
                        return;
                    }
                    if (Ask("Клиент не найден", "Не найден файл\n" + exe + "\n\nВыберите папку, в которую установлен клиент игры.", "Выбрать папку", "Отмена") == 0)
                        if (AskClientFolder()) RunFileVerification();
                    return;
                }
                // Missing files need a confirmation, and anything but the first button cancels.
                if (missingFiles > 0)
                {
                    if (Ask("Не хватает файлов клиента", "Не найдено файлов: " + missingFiles + " из " + totalFiles
                        + ". Игра может не запуститься или вылететь.\n\nСписок файлов — в «Настройках».", "Всё равно запустить", "Отмена") != 0) return;
                }
                string guardErr;
                // The launch stops unless CheckAndIssueTicket succeeds; its error text is shown as
                // it is.
                if (!JalleNexClient.CheckAndIssueTicket(clientDir, cfg.PatchUrl, extraCfg.WebUrl,
                    Assembly.GetExecutingAssembly().GetName().Version.ToString(2), out guardErr))
                {
                    Ask("JalleNex Защита", guardErr, "Понятно");
                    return;
                }
                // Only games started from this same exe count. The user can open another window,
                // bring the running one to the front, or cancel.
                List<int> existing = FindClientProcesses(exe);
                if (existing.Count > 0)
                {
                    int c = Ask("Игра уже запущена",
                        "Клиент из этой папки уже работает (окон: " + existing.Count + "). Открыть ещё одно окно игры?",
                        "Ещё одно окно", "Показать запущенное", "Отмена");
                    if (c == 1) { BringClientToFront(existing); return; }
                    if (c != 0) return;
                }
                ClientFiles.EnsureFixed(systemDir);
                // The wrapper is cleaned up only when no game from this folder is running.
                if (existing.Count == 0)
                    GameDisplay.CleanupWrapper(systemDir);

                // While the desktop is still switched for an earlier game, its step is reused, so
                // a second window uses the same resolution.
                ScaleStep step = (desktopSwitched && activeStep != null) ? activeStep : CurrentStep();
                bool wrapping = !windowed || desktopSwitched;
                // The desktop mode is switched only for a fullscreen or already-switched launch,
                // on a direct-switch step, when switching is allowed, when no switch is active,
                // and for a scale other than 100%.
                if (wrapping && step.DirectSwitch && !desktopSwitched && settings.AllowDesktopSwitch && step.Percent != 100)
                {
                    try
                    {
                        if (GameDisplay.SwitchDesktop(step))
                        {
                            desktopSwitched = true;
                            switched = true;
                            activeStep = step;
                        }
                    }
                    catch (Exception ex)
                    {
                        CrashLog.Write("switch display", ex);
                        int c = Ask("Не удалось увеличить масштаб", ex.Message + "\n\nЗапустить игру без смены разрешения экрана?", "Запустить", "Отмена");
                        if (c != 0) return;
                        // After a failed switch, the user may go on at the native resolution with
                        // a plain 100% step.
                        step = new ScaleStep { Percent = 100, Width = GameDisplay.NativeW, Height = GameDisplay.NativeH, Refresh = GameDisplay.NativeHz };
                    }
                }
                // The last argument tells Apply whether this is the only game from this folder.
                GameDisplay.Apply(systemDir, exe, !wrapping, step, existing.Count == 0);
                if (step.UsesWrapper) wrapperApplied = true;
                // A windowed launch that uses the wrapper gets its frame fitted later by
                // WaitForClientWindow, using the box computed now.
                bool frameWindow = !wrapping && step.UsesWrapper;
                GameDisplay.WindowBox frameBox = frameWindow ? GameDisplay.CalcWindowedBox() : default(GameDisplay.WindowBox);
                // The input change counts as applied only when Apply reports that it changed
                // something.
                if (InputStateGuard.Apply(EffectiveCursorSize(), settings.MouseSpeedMode))
                    inputApplied = true;
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = systemDir,
                    Arguments = "-windowed",
                    UseShellExecute = false
                };
                // The compatibility layer is set only in the child's environment, not for the
                // launcher.
                psi.EnvironmentVariables["__COMPAT_LAYER"] = "RunAsInvoker HIGHDPIAWARE";
                SetState(Tone.Busy, "\uE768", "Запускаем игру…", (wrapping ? "Полный экран" : "В окне") + "  ·  масштаб " + step.Percent + "%", 60);
                Process proc = Process.Start(psi);
                if (proc == null) throw new InvalidOperationException("процесс не создан");
                started = true;
                // Each launch points the watch at this exe; the timer itself is created only once.
                StartGameWatch(exe, systemDir);
                // After a desktop switch the launcher is minimized, and CheckGameEnded restores
                // it.
                if (desktopSwitched) w.WindowState = WindowState.Minimized;
                // Waiting for the game window runs on a worker; launching stays true until that
                // worker posts back.
                Task.Run(delegate { WaitForClientWindow(proc, frameWindow, frameBox); });
            }
            catch (Exception ex)
            {
                CrashLog.Write("launch", ex);
                Ask("Не удалось запустить игру", ex.Message, "Понятно");
            }
            finally
            {
                if (!started)
                {
                    // On any failure before the game started, a desktop switch made by this call
                    // is undone.
                    if (switched) { GameDisplay.RestoreDesktop(); desktopSwitched = false; activeStep = null; }
                    // While an earlier game is still watched, its overrides stay; CheckGameEnded
                    // restores them when it ends.
                    if (inputApplied && gameWatch == null) { InputStateGuard.Restore(); inputApplied = false; }
                    // The wrapper is removed only if no game from this folder is running.
                    if (wrapperApplied && FindClientProcesses(ClientExe).Count == 0) { GameDisplay.CleanupWrapper(SystemDir); wrapperApplied = false; }
                    launching = false;
                    SetPlayBusy(false);
                    ShowFileState();
                    // This runs after launching is cleared on purpose, because StartUpdateCheck
                    // refuses to start while launching is still true. It sits in the finally
                    // block, since both requests for it return from the try block.
                    if (goCheckUpdates)
                        StartUpdateCheck();
                }
            }
        }

        /* Смена частоты держится, пока запущен клиент. */
        private void StartGameWatch(string exe, string sysDir)
        {
            watchedExe = exe;
            watchedSysDir = sysDir;
            if (gameWatch != null) return;
            gameWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            gameWatch.Tick += delegate { CheckGameEnded(); };
            gameWatch.Start();
        }

        private void CheckGameEnded()
        {
            // While a launch waits for its window, the check is skipped, so a new game is not
            // mistaken for an ended one.
            if (launching) return;   /* идёт ожидание окна клиента — пусть сам отработает */
            if (!string.IsNullOrEmpty(watchedExe) && FindClientProcesses(watchedExe).Count > 0) return;
            if (gameWatch != null) { gameWatch.Stop(); gameWatch = null; }
            bool wasSwitched = desktopSwitched;
            // Once the game ends, the input changes, the desktop mode and the wrapper are all
            // undone.
            if (inputApplied) { InputStateGuard.Restore(); inputApplied = false; }
            if (desktopSwitched)
            {
                GameDisplay.RestoreDesktop();
                desktopSwitched = false;
                activeStep = null;
            }
            if (wrapperApplied && !string.IsNullOrEmpty(watchedSysDir)) { GameDisplay.CleanupWrapper(watchedSysDir); wrapperApplied = false; }
            // Without a desktop switch, the launcher either finishes a close that was postponed or
            // refreshes the status card.
            if (!wasSwitched)
            {
                if (quitWhenGameEnds) { forceExit = true; w.Close(); return; }
                if (!closing) ShowFileState();
                return;
            }
            /* рабочий стол меняли — увести и восстановить лаунчер только когда смена действительно вернулась,
            а не раньше, чем ChangeDisplaySettings успел завершиться (иначе он снова перехватит экран). */
            Task.Delay(120).ContinueWith(delegate
            {
                // The 120 ms delay is followed by a post back to the UI thread, since ContinueWith
                // runs on a pool thread.
                UI(delegate
            {
                if (quitWhenGameEnds) { forceExit = true; w.Close(); return; }
                if (closing) return;
                // The window is restored, re-centred and re-measured for the restored mode, and
                // the steps are rebuilt.
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                IntPtr h = new WindowInteropHelper(w).Handle;
                GameDisplay.Refresh(h);
                EnsureWindowCleanOnScreen(true);
                SetMode(windowed, false);
                ShowFileState();
            });
            });
        }

        /* Ждём первого показа окна клиента, затем выводим его на передний план. */
        private void WaitForClientWindow(Process proc, bool frameWindow, GameDisplay.WindowBox frameBox)
        {
            bool started = false;
            int exitCode = 0;
            bool exited = false;
            try
            {
                for (int i = 0; i < 60 && !started; i++)
                {
                    System.Threading.Thread.Sleep(400);
                    if (proc.HasExited) { exited = true; exitCode = proc.ExitCode; break; }
                    IntPtr h;
                    // The window must exist and be visible before the launcher touches it.
                    if ((h = FindGameWindow((uint)proc.Id)) == IntPtr.Zero || !Native.IsWindowVisible(h)) continue;
                    if (frameWindow)
                    {
                        System.Threading.Thread.Sleep(250);   /* пусть клиент закончит свои SetWindowPos */
                        GameDisplay.ApplyWindowedFrame(h, frameBox);
                    }
                    Native.SetForegroundWindow(h);
                    started = true;
                }
            }
            catch (Exception ex)
            {
                CrashLog.Write("launch-wait", ex);
            }
            finally
            {
                try { proc.Dispose(); } catch { }
            }
            UI(delegate
            {
                // launching is cleared before CheckGameEnded, which would otherwise return at once
                // and leave the overrides in place.
                launching = false;
                SetPlayBusy(false);
                if (exited)
                {
                    // A game that exited during the wait has its overrides undone first; the exit
                    // code is then shown.
                    CheckGameEnded();
                    SetState(Tone.Bad, Glyph(59322), "Игра закрылась сразу после запуска (код " + exitCode + ")",
                        "Проверьте файлы клиента в «Настройках» и попробуйте ещё раз.", -1);
                }
                else if (started && settings.CloseOnLaunch)
                    w.Close();
                else if (started)
                    SetState(Tone.Good, Glyph(59198), "Игра запущена", "Приятной игры на " + cfg.ServerName + "!", -1);
                else
                    ShowFileState();
            });
        }
    }
}
