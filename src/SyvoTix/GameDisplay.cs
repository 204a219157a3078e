/*
 * Chooses how the game picture is sized on the current monitor and writes the files that make the
 * game use that size. Refresh fills the shared static fields that Steps, Recommended,
 * CalcWindowedBox and Apply all read, so it must run before them; Init does this for the primary
 * monitor. These fields are the native mode, the work area, the system scale percent and the table
 * of 32-bit display modes. Apply either installs the embedded D3D9 wrapper with its config and
 * points Option.ini at the chosen step, or removes a wrapper it recognises as its own and writes
 * plain fullscreen or windowed values. SwitchDesktop and RestoreDesktop change the desktop mode
 * for steps marked DirectSwitch, and every Apply ends by setting the HIGHDPIAWARE compatibility
 * layer for the game exe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace SyvoTix
{
    /// <summary>
    /// Масштабирование изображения игры: перечисление режимов экрана, шаги масштаба,
    /// размеры окна, настройка Option.ini и встроенной обёртки DirectX (dgVoodoo),
    /// которая растягивает картинку низкого разрешения на весь экран или окно.
    /// </summary>
    static class GameDisplay
    {
        /// <summary>
        /// Name of the manifest resource holding the wrapper DLL; EnsureWrapperFiles copies it to
        /// D3D9.dll in the game's system folder.
        /// </summary>
        const string WrapperDllResource  = "dgvoodoo-d3d9.dll";
        /// <summary>
        /// Its presence in the system folder marks the wrapper as installed by this class, and it
        /// holds the Option.ini values that CleanupWrapper puts back.
        /// </summary>
        const string WrapperStateFile    = "pelrorix-gfx.state";
        /// <summary>
        /// First line of the written config. CleanupWrapper treats a config that starts with it
        /// as its own, so it must stay the first line.
        /// </summary>
        const string WrapperConfBanner   = "; Front x100 crisp display scaling profile";
        /// <summary>
        /// WsOverlappedWindow is both the style measured in CalcWindowedBox and the style
        /// ApplyWindowedFrame sets in place of WsPopup, so the computed frame size matches the
        /// frame the window actually gets.
        /// </summary>
        const int WsOverlappedWindow     = 0x00CF0000;
        const int WsPopup                = unchecked((int)0x80000000);
        /// <summary>
        /// SetWindowPos flags: keep the Z order, make a changed style take effect, and show the
        /// window.
        /// </summary>
        const uint SwpNoZOrder           = 0x0004;
        const uint SwpFrameChanged       = 0x0020;
        const uint SwpShowWindow         = 0x0040;
        /// <summary>
        /// Smallest client size that any computed or corrected windowed size is clamped to.
        /// </summary>
        public const int MinGameWidth    = 960;
        public const int MinGameHeight   = 540;
        /// <summary>
        /// Defaults used until Refresh succeeds; SystemPercent is the monitor scale where 96 DPI
        /// counts as 100.
        /// </summary>
        public static int NativeW = 1920, NativeH = 1080, NativeHz = 60, SystemPercent = 100;
        /// <summary>
        /// Work area of the monitor (screen minus taskbar); windows are sized and centred inside
        /// it.
        /// </summary>
        public static int WorkLeft = 0, WorkTop = 0, WorkW = 1920, WorkH = 1040;

        /// <summary>
        /// Display modes at 32 bits per pixel: the key packs width into the high 32 bits and height
        /// into the low 32, and the value holds every refresh rate reported for that size in
        /// ascending order.
        /// </summary>
        static readonly Dictionary<long, SortedSet<int>> modes =
            new Dictionary<long, SortedSet<int>>();

        /// <summary>
        /// Counts as 4K from 3200×1800 upward, so a 3200×1800 panel already takes the scaled paths
        /// in Recommended.
        /// </summary>
        public static bool Is4K { get { return NativeW >= 3200 && NativeH >= 1800; } }

        public static void Init() { Refresh(IntPtr.Zero); }

        /// <summary>
        /// Re-reads display state for the monitor nearest hwnd, or for the primary monitor when
        /// hwnd is zero. Any exception is passed to CrashLog.Write, and the fields keep whatever
        /// was set before it.
        /// </summary>
        public static void Refresh(IntPtr hwnd)
        {
            try
            {
                modes.Clear();
                Native.DEVMODE rec = Native.NewDevMode();
                // Registry settings come first: a temporary CDS_FULLSCREEN switch made by
                // SwitchDesktop does not change them, so the native size is still found while a
                // lower mode is active. Modes under 640×480 are ignored; if neither query works,
                // the earlier Native values stay.
                bool haveReg = Native.EnumDisplaySettings(null, Native.ENUM_REGISTRY_SETTINGS, ref rec)
                               && rec.dmPelsWidth >= 640 && rec.dmPelsHeight >= 480;
                Native.DEVMODE cur = Native.NewDevMode();
                bool haveCur = Native.EnumDisplaySettings(null, Native.ENUM_CURRENT_SETTINGS, ref cur)
                               && cur.dmPelsWidth >= 640 && cur.dmPelsHeight >= 480;
                if (haveReg) {
                    NativeW = rec.dmPelsWidth; NativeH = rec.dmPelsHeight;
                    NativeHz = Math.Max(1, rec.dmDisplayFrequency);
                } else if (haveCur) {
                    NativeW = cur.dmPelsWidth; NativeH = cur.dmPelsHeight;
                    NativeHz = Math.Max(1, cur.dmDisplayFrequency);
                }
                Native.DEVMODE m = Native.NewDevMode();
                // Enumerating from index 0 until the call fails lists every mode the driver
                // offers; the same width and height appear once per refresh rate and bit depth.
                for (int i = 0; Native.EnumDisplaySettings(null, i, ref m); i++) {
                    if (m.dmBitsPerPel != 32) continue;
                    // Example: 2560×1440 gives key (2560 << 32) | 1440, and Steps unpacks it with
                    // a shift and a mask.
                    long key = ((long)m.dmPelsWidth << 32) | (uint)m.dmPelsHeight;
                    SortedSet<int> hz;
                    if (!modes.TryGetValue(key, out hz)) { hz = new SortedSet<int>(); modes[key] = hz; }
                    hz.Add(m.dmDisplayFrequency);
                }
                IntPtr mon = hwnd != IntPtr.Zero
                    ? Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST)
                    : Native.MonitorFromPoint(new Native.POINT(), Native.MONITOR_DEFAULTTOPRIMARY);
                // Fallback work area: the full native width and the native height minus 48 pixels
                // for a taskbar, never under 480.
                WorkLeft = 0; WorkTop = 0; WorkW = NativeW; WorkH = Math.Max(480, NativeH - 48);
                if (mon != IntPtr.Zero) {
                    Native.MONITORINFO mi = Native.NewMonitorInfo();
                    if (Native.GetMonitorInfo(mon, ref mi)) {
                        int mw = mi.rcMonitor.Right - mi.rcMonitor.Left, mh = mi.rcMonitor.Bottom - mi.rcMonitor.Top;
                        int ww = mi.rcWork.Right - mi.rcWork.Left, wh = mi.rcWork.Bottom - mi.rcWork.Top;
                        // The monitor's work area is used only when the monitor size equals the
                        // native mode; while a switched mode is active, the reported rectangle
                        // would be in the smaller mode's pixels.
                        if (mw == NativeW && mh == NativeH && ww > 0 && wh > 0) {
                            WorkLeft = mi.rcWork.Left; WorkTop = mi.rcWork.Top; WorkW = ww; WorkH = wh;
                        }
                    }
                    // Any exception from GetDpiForMonitor falls through to the device-context DPI
                    // below. Example: 144 DPI gives 144 × 100 / 96 = 150 percent. A successful
                    // read returns at once and skips the fallback.
                    try {
                        uint dpiX, dpiY;
                        if (Native.GetDpiForMonitor(mon, Native.MDT_EFFECTIVE_DPI, out dpiX, out dpiY) == 0 && dpiX >= 96) {
                            SystemPercent = (int)Math.Round(dpiX * 100.0 / 96.0);
                            return;
                        }
                    } catch { }
                }
                // System-wide DPI of the screen device context; a value under 96 leaves
                // SystemPercent unchanged.
                IntPtr dc = Native.GetDC(IntPtr.Zero);
                if (dc != IntPtr.Zero) {
                    int devicePerInch = Native.GetDeviceCaps(dc, Native.LOGPIXELSX);
                    Native.ReleaseDC(IntPtr.Zero, dc);
                    if (devicePerInch >= 96)
                        SystemPercent = (int)Math.Round(devicePerInch * 100.0 / 96.0);
                }
            }
            catch (Exception ex) { CrashLog.Write("display init", ex); }
        }

        /// <summary>
        /// Rounds to the nearest even number, at least 2: 1789.76 becomes round(894.88) × 2 = 1790.
        /// </summary>
        static int Even(double v) { return Math.Max(2, (int)Math.Round(v / 2.0) * 2); }

        /// <summary>
        /// The scale percentages offered in windowed or non-switching mode; Steps also favours them
        /// when it merges close fullscreen modes.
        /// </summary>
        static readonly int[] PreferredPercents = { 100, 125, 150, 175, 200, 250 };

        static bool IsPreferredPercent(int p)
        {
            for (int i = 0; i < PreferredPercents.Length; i++)
                if (PreferredPercents[i] == p) return true;
            return false;
        }

        /// <summary>
        /// Builds the scale choices, always including 100 percent at native size. Fullscreen with
        /// mode switching offers real display modes; otherwise it offers fixed percentages rendered
        /// at a reduced size.
        /// </summary>
        public static List<ScaleStep> Steps(bool windowed, bool allowSwitch)
        {
            List<ScaleStep> list = new List<ScaleStep>();
            // A real mode qualifies when it fits inside the native size, is at least 1920×1080,
            // matches the native aspect within 0.015 and scales by no more than 155 percent.
            // Example on 3840×2160: 2560×1440 gives 150, 3200×1800 gives 120, and 1920×1080 gives
            // 200 and is skipped. Entries are keyed by percent, so only one of two modes with the
            // same rounded percent survives.
            if (!windowed && allowSwitch) {
                double ar = (double)NativeW / NativeH;
                SortedDictionary<int, ScaleStep> done = new SortedDictionary<int, ScaleStep>();
                foreach (KeyValuePair<long, SortedSet<int>> e in modes) {
                    int w = (int)(e.Key >> 32), h = (int)(e.Key & 0xffffffff);
                    if (w > NativeW || h > NativeH) continue;
                    if (w < 1920 || h < 1080) continue;
                    if (Math.Abs(w / (double)h - ar) > 0.015) continue;
                    int p = (int)Math.Round(NativeW * 100.0 / w);
                    if (p > 155) continue;
                    ScaleStep st = new ScaleStep { Percent = p, Width = w, Height = h,
                                                   DirectSwitch = p > 100 };
                    // Rates arrive in ascending order, so the result is the highest rate not above
                    // NativeHz, or the lowest rate when all of them exceed it.
                    foreach (int hz in e.Value) if (st.Refresh == 0 || hz <= NativeHz) st.Refresh = hz;
                    done[p] = st;
                }
                // The native size always fills the 100 slot, replacing any mode that rounded to
                // 100.
                done[100] = new ScaleStep { Percent = 100, Width = NativeW, Height = NativeH, Refresh = NativeHz };
                foreach (ScaleStep st in done.Values) {
                    // Percents closer than 8 collapse into one step: the earlier one stays unless
                    // only the newer one is in PreferredPercents. Example: 120 then 125 keeps 125;
                    // 125 then 130 keeps 125.
                    if (list.Count > 0 && st.Percent - list[list.Count - 1].Percent < 8) {
                        ScaleStep have = list[list.Count - 1];
                        if (!IsPreferredPercent(have.Percent) && IsPreferredPercent(st.Percent))
                            list[list.Count - 1] = st;
                        continue;
                    }
                    list.Add(st);
                }
                return list;
            }
            // Sizes here are native divided by the percent, rounded even; a size under 1280×720,
            // or within 16 pixels of the native width, is dropped. On 3840×2160: 125 gives
            // 3072×1728, 175 gives 2194×1234 and 250 gives 1536×864. On 1920×1080, 175 gives 1098
            // wide and is dropped.
            list.Add(new ScaleStep { Percent = 100, Width = NativeW, Height = NativeH, Refresh = NativeHz });
            for (int i = 1; i < PreferredPercents.Length; i++) {
                int p = PreferredPercents[i];
                int w = Even(NativeW * 100.0 / p), h = Even(NativeH * 100.0 / p);
                if (w < 1280 || h < 720 || w >= NativeW - 16) continue;
                list.Add(new ScaleStep { Percent = p, Width = w, Height = h, Refresh = NativeHz });
            }
            return list;
        }

        /// <summary>
        /// Default percent is 100 below 4K. At 4K, a switching fullscreen uses 125 when the system
        /// scale is 125, else 150. Otherwise it is 200 from a 175 percent system scale upward, 125
        /// at exactly 125, else 150.
        /// </summary>
        public static int Recommended(bool windowed, bool allowSwitch)
        {
            if (!Is4K) return 100;
            if (!windowed && allowSwitch) return SystemPercent == 125 ? 125 : 150;
            if (SystemPercent >= 175) return 200;
            if (SystemPercent == 125) return 125;
            return 150;
        }

        // ---------------------------------------------------------------- окно

        public struct WindowBox { public int Left, Top, OuterW, OuterH, ClientW, ClientH; }

        /// <summary>
        /// Finds the largest window with the native aspect ratio that fits 94 percent of the work
        /// width and 92 percent of the work height after the frame, centred in the work area.
        /// Example with a 1920×1040 work area, a 16×39 frame and 16:9: the limits are 1790×920. The
        /// height derived from the width would be 1006, so the height becomes 920 and the width
        /// 1636. The outer size is 1652×959, placed at 134, 40 from the work area corner.
        /// </summary>
        public static WindowBox CalcWindowedBox()
        {
            // The frame thickness is measured by growing an 800×600 client rectangle; the floors
            // of 8 and 28 apply if the call leaves the rectangle unchanged.
            Native.RECT f = new Native.RECT { Left = 0, Top = 0, Right = 800, Bottom = 600 };
            Native.AdjustWindowRectEx(ref f, WsOverlappedWindow, false, 0);
            int frameW = Math.Max(8, (f.Right - f.Left) - 800);
            int frameH = Math.Max(28, (f.Bottom - f.Top) - 600);
            double ar = NativeW > 0 && NativeH > 0 ? (double)NativeW / NativeH : (16.0 / 9.0);
            int maxClientW = Math.Max(MinGameWidth,  Even((WorkW - frameW) * 0.94));
            int maxClientH = Math.Max(MinGameHeight, Even((WorkH - frameH) * 0.92));
            int targetW = maxClientW;
            int targetH = Even(targetW / ar);
            if (targetH > maxClientH) { targetH = maxClientH; targetW = Even(targetH * ar); }
            int outerW = targetW + frameW, outerH = targetH + frameH;
            WindowBox box = new WindowBox();
            box.Left = WorkLeft + Math.Max(0, (WorkW - outerW) / 2);
            box.Top  = WorkTop  + Math.Max(0, (WorkH - outerH) / 2);
            box.OuterW = outerW; box.OuterH = outerH;
            box.ClientW = targetW; box.ClientH = targetH;
            return box;
        }

        /// <summary>
        /// Gives an existing window a normal frame with the box's position and size, then corrects
        /// for a frame thickness different from the one CalcWindowedBox measured. A zero handle or
        /// an empty client size does nothing; failures are logged.
        /// </summary>
        public static void ApplyWindowedFrame(IntPtr hwnd, WindowBox box)
        {
            if (hwnd == IntPtr.Zero || box.ClientW <= 0 || box.ClientH <= 0) return;
            try {
                int st = Native.GetWindowLong(hwnd, Native.GWL_STYLE);
                // Clears the popup bit and sets the overlapped-window bits; SetWindowLong is
                // skipped when the style already matches.
                int want = (st & ~WsPopup) | WsOverlappedWindow;
                if (want != st) Native.SetWindowLong(hwnd, Native.GWL_STYLE, want);
                Native.SetWindowPos(hwnd, IntPtr.Zero, box.Left, box.Top, box.OuterW, box.OuterH,
                    SwpNoZOrder | SwpFrameChanged | SwpShowWindow);
                Native.RECT cl;
                Native.RECT wr;
                if (Native.GetClientRect(hwnd, out cl) && Native.GetWindowRect(hwnd, out wr)) {
                    // When the client area came out wrong, the outer size changes by the
                    // difference, is clamped between the minimum game size and the work area, and
                    // the window is centred again. Example: a client 1620 wide instead of 1636
                    // makes the outer width 16 larger.
                    if (cl.Right != box.ClientW || cl.Bottom != box.ClientH) {
                        int outerW = wr.Right - wr.Left;
                        int outerH = wr.Bottom - wr.Top;
                        int nw = Math.Min(WorkW, Math.Max(MinGameWidth, outerW + (box.ClientW - cl.Right)));
                        int nh = Math.Min(WorkH, Math.Max(MinGameHeight, outerH + (box.ClientH - cl.Bottom)));
                        int nl = WorkLeft + Math.Max(0, (WorkW - nw) / 2);
                        int nt = WorkTop  + Math.Max(0, (WorkH - nh) / 2);
                        Native.SetWindowPos(hwnd, IntPtr.Zero, nl, nt, nw, nh,
                            SwpNoZOrder | SwpFrameChanged | SwpShowWindow);
                    }
                }
            }
            catch (Exception ex) { CrashLog.Write("apply windowed frame", ex); }
        }

        // -------------------------------------------------------- wrapper files

        static bool BytesEqual(byte[] a, byte[] b)
        {
            // Null arrays, or arrays of different lengths, compare unequal.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Copies the embedded wrapper DLL and writes its config into sysDir, writing each file
        /// only when its content differs, so repeated calls leave the files untouched. Throws when
        /// the resource is missing.
        /// </summary>
        static void EnsureWrapperFiles(string sysDir, int targetW, int targetH, int targetHz)
        {
            byte[] dll;
            using (Stream rs = Assembly.GetExecutingAssembly().GetManifestResourceStream(WrapperDllResource)) {
                if (rs == null) throw new InvalidOperationException("Встроенный модуль масштабирования не найден.");
                dll = new byte[rs.Length];
                int off = 0;
                // Stream.Read may return fewer bytes than asked, so reading repeats until the
                // buffer is full or the stream ends.
                while (off < dll.Length) {
                    int n = rs.Read(dll, off, dll.Length - off);
                    if (n <= 0) break;
                    off += n;
                }
            }
            string dllPath = Path.Combine(sysDir, "D3D9.dll");
            bool need = true;
            // An unreadable existing DLL counts as different; its attributes are reset first so a
            // read-only copy can be overwritten.
            if (File.Exists(dllPath)) {
                try { need = !BytesEqual(File.ReadAllBytes(dllPath), dll); } catch { need = true; }
            }
            if (need) {
                if (File.Exists(dllPath)) File.SetAttributes(dllPath, FileAttributes.Normal);
                File.WriteAllBytes(dllPath, dll);
            }
            string confPath = Path.Combine(sysDir, "dgVoodoo.conf");
            // The Resolution line carries the output size passed in by Apply (the window client
            // size or the native size) and the refresh rate, at least 1. The rest is fixed text,
            // so the comparison below differs only when those values change.
            string conf = WrapperConfBanner + "\r\n"
                + "[General]\r\n"
                + "OutputAPI = bestavailable\r\n"
                + "Adapters = all\r\n"
                + "ScalingMode = stretched_ar\r\n"
                + "EnumerateRefreshRates = true\r\n"
                + "KeepWindowAspectRatio = true\r\n"
                + "CaptureMouse = false\r\n"
                + "\r\n"
                + "[GeneralExt]\r\n"
                + "Resampling = lanczos-3\r\n"
                + "\r\n"
                + "[DirectX]\r\n"
                + "Filtering = 16\r\n"
                + "Resolution = h:" + targetW + ", v:" + targetH + ", refrate:" + Math.Max(1, targetHz) + "\r\n"
                + "Antialiasing = appdriven\r\n"
                + "AppControlledScreenMode = true\r\n"
                + "DisableAltEnterToToggleScreenMode = true\r\n"
                + "dgVoodooWatermark = false\r\n"
                + "\r\n"
                + "[DirectXExt]\r\n"
                + "RTTexturesForceScaleAndMSAA = true\r\n"
                + "SmoothedDepthSampling = true\r\n";
            // Written as UTF-8 without a BOM and read back the same way, so identical text
            // compares equal.
            if (!File.Exists(confPath)
                || File.ReadAllText(confPath, new System.Text.UTF8Encoding(false)) != conf)
                File.WriteAllText(confPath, conf, new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Returns the value of the first line that starts exactly with key and '=', trimmed, or
        /// null when there is none. The key is escaped, the match is case-sensitive and sections
        /// are ignored, so a key in any section matches.
        /// </summary>
        static string GetIni(string txt, string key)
        {
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                txt, @"(?m)^" + System.Text.RegularExpressions.Regex.Escape(key) + @"=([^\r\n]*)");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Replaces the first line for key. Otherwise it adds one after the first [Video] header
        /// found anywhere (case-insensitive), or puts a new [Video] section at the top. A header
        /// with no newline after it gets the line appended after a newline.
        /// </summary>
        static string SetIni(string txt, string key, string value)
        {
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(
                @"(?m)^" + System.Text.RegularExpressions.Regex.Escape(key) + @"=[^\r\n]*");
            string line = key + "=" + value;
            if (rx.IsMatch(txt))
                return rx.Replace(txt, m => line, 1);
            int secPos = txt.IndexOf("[Video]", StringComparison.OrdinalIgnoreCase);
            if (secPos >= 0) {
                int nl = txt.IndexOf('\n', secPos);
                if (nl < 0) return txt + "\r\n" + line + "\r\n";
                return txt.Insert(nl + 1, line + "\r\n");
            }
            return "[Video]\r\n" + line + "\r\n" + txt;
        }

        /// <summary>
        /// Null, empty or non-numeric text gives 0, which the callers treat as missing.
        /// </summary>
        static int ParseInt(string s) { int v; return s != null && Int32.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0; }

        /// <summary>
        /// Option.ini text kept with its original byte-order mark and encoding, so saving writes
        /// the same kind of file back.
        /// </summary>
        class OptionFile
        {
            string path;
            byte[] raw;
            System.Text.Encoding enc;
            int skip;
            string before;
            public string Text;

            public static OptionFile Load(string path)
            {
                if (!File.Exists(path)) return null;
                OptionFile f = new OptionFile();
                f.path = path; f.raw = File.ReadAllBytes(path);
                f.enc = System.Text.Encoding.Default;
                // A UTF-16 little-endian mark (FF FE) or a UTF-8 mark (EF BB BF) selects the
                // encoding and is skipped; otherwise the bytes are decoded with Encoding.Default
                // and skip stays 0.
                if (f.raw.Length >= 2 && f.raw[0] == 0xFF && f.raw[1] == 0xFE) { f.enc = System.Text.Encoding.Unicode; f.skip = 2; }
                else if (f.raw.Length >= 3 && f.raw[0] == 0xEF && f.raw[1] == 0xBB && f.raw[2] == 0xBF) { f.enc = new System.Text.UTF8Encoding(false); f.skip = 3; }
                f.before = f.enc.GetString(f.raw, f.skip, f.raw.Length - f.skip);
                f.Text = f.before;
                return f;
            }
            /// <summary>
            /// Writes the mark bytes from the loaded file, followed by the new text in the same
            /// encoding.
            /// </summary>
            public void Save()
            {
                if (Text == before) return;   // нечего сохранять — не трогаем файл
                byte[] body = enc.GetBytes(Text);
                byte[] outBytes = new byte[skip + body.Length];
                Array.Copy(raw, 0, outBytes, 0, skip);
                Array.Copy(body, 0, outBytes, skip, body.Length);
                File.WriteAllBytes(path, outBytes);
                before = Text;
            }
        }

        /// <summary>
        /// Writes the chosen scale into the game's files. With a wrapper step, the game renders at
        /// the step's size in a borderless viewport and the wrapper outputs at the box size;
        /// otherwise any wrapper of ours is removed and plain values are written. The DPI layer is
        /// set last in both cases, and its registry errors propagate to the caller.
        /// </summary>
        public static void Apply(string sysDir, string exePath, bool windowed, ScaleStep step, bool canCleanWrapper)
        {
            bool wantWrapper = step != null && step.UsesWrapper;

            OptionFile opt = OptionFile.Load(Path.Combine(sysDir, "Option.ini"));
            string statePath = Path.Combine(sysDir, WrapperStateFile);
            if (wantWrapper) {
                // The original S30DOFBOX and RefreshRate are saved only when no state file exists
                // yet, so repeated applies keep the values from before the first wrapper install.
                // The file is written even when both are empty, because its existence is what
                // CleanupWrapper checks.
                if (!File.Exists(statePath) && opt != null) {
                    string dofBox = GetIni(opt.Text, "S30DOFBOX"), refreshRate = GetIni(opt.Text, "RefreshRate");
                    string stateTxt = "";
                    if (!String.IsNullOrEmpty(dofBox)) stateTxt += "S30DOFBOX=" + dofBox + "\r\n";
                    if (!String.IsNullOrEmpty(refreshRate)) stateTxt += "RefreshRate=" + refreshRate + "\r\n";
                    File.WriteAllText(statePath, stateTxt, new System.Text.UTF8Encoding(false));
                }
                // Windowed output fills the box from CalcWindowedBox; fullscreen output is the
                // whole native screen at 0,0.
                WindowBox box = windowed ? CalcWindowedBox()
                                         : new WindowBox { Left = 0, Top = 0, ClientW = NativeW, ClientH = NativeH };
                EnsureWrapperFiles(sysDir, box.ClientW, box.ClientH, NativeHz);
                if (opt != null) {
                    // The game is given the step size and the box position, while the wrapper's
                    // own resolution is the box client size.
                    opt.Text = SetIni(opt.Text, "StartupFullScreen", "False");
                    opt.Text = SetIni(opt.Text, "GamePlayViewportX", step.Width.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    opt.Text = SetIni(opt.Text, "GamePlayViewportY", step.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    opt.Text = SetIni(opt.Text, "GamePlayViewportStartX", box.Left.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    opt.Text = SetIni(opt.Text, "GamePlayViewportStartY", box.Top.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    opt.Text = SetIni(opt.Text, "UseBorderlessWindow", "True");
                    opt.Text = SetIni(opt.Text, "S30DOFBOX", "False");
                    opt.Text = SetIni(opt.Text, "RefreshRate", NativeHz.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    opt.Save();
                }
            } else {
                if (canCleanWrapper) CleanupWrapper(sysDir);
                // Reloaded after CleanupWrapper, which may have restored saved values into
                // Option.ini; saving the earlier copy would overwrite them.
                opt = OptionFile.Load(Path.Combine(sysDir, "Option.ini"));
                if (opt != null) {
                    opt.Text = SetIni(opt.Text, "StartupFullScreen", "False");
                    if (!windowed) {
                        // A missing step, or zero fields in it, falls back to the native size and
                        // rate.
                        int gw = step != null && step.Width > 0 ? step.Width : NativeW;
                        int gh = step != null && step.Height > 0 ? step.Height : NativeH;
                        int gr = step != null && step.Refresh > 0 ? step.Refresh : NativeHz;
                        opt.Text = SetIni(opt.Text, "GamePlayViewportX", gw.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        opt.Text = SetIni(opt.Text, "GamePlayViewportY", gh.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        opt.Text = SetIni(opt.Text, "GamePlayViewportStartX", "0");
                        opt.Text = SetIni(opt.Text, "GamePlayViewportStartY", "0");
                        opt.Text = SetIni(opt.Text, "UseBorderlessWindow", "True");
                        opt.Text = SetIni(opt.Text, "RefreshRate", gr.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    } else {
                        // Windowed size limits are the work area minus 16 by 44. The stored size
                        // is kept unless it is missing, too large, still marked borderless, or the
                        // exe has a DPIUNAWARE layer; then it becomes 94 by 92 percent of the
                        // limits. Example for a 1920×1040 work area: limits 1904×996, new size
                        // 1790×916.
                        int maxW = Math.Max(MinGameWidth,  Even(WorkW - 16));
                        int maxH = Math.Max(MinGameHeight, Even(WorkH - 44));
                        int curW = ParseInt(GetIni(opt.Text, "GamePlayViewportX"));
                        int curH = ParseInt(GetIni(opt.Text, "GamePlayViewportY"));
                        bool looksBorderless = String.Equals(GetIni(opt.Text, "UseBorderlessWindow"), "True", StringComparison.OrdinalIgnoreCase);
                        bool dpiUnaware = IsDpiUnawareLayer(exePath);
                        if (looksBorderless || dpiUnaware || curW <= 0 || curH <= 0 || curW > maxW || curH > maxH) {
                            int w = Math.Max(MinGameWidth,  Even(maxW * 0.94));
                            int h = Math.Max(MinGameHeight, Even(maxH * 0.92));
                            opt.Text = SetIni(opt.Text, "GamePlayViewportX", w.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            opt.Text = SetIni(opt.Text, "GamePlayViewportY", h.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                        opt.Text = SetIni(opt.Text, "UseBorderlessWindow", "False");
                    }
                    opt.Save();
                }
            }

            SetDpiLayer(exePath, "HIGHDPIAWARE");
        }

        /// <summary>
        /// Removes the wrapper files only when they are recognised as installed here, restoring the
        /// Option.ini values saved in the state file. A DLL and config without the state file or
        /// the banner belong to something else and are left in place.
        /// </summary>
        public static void CleanupWrapper(string sysDir)
        {
            try {
                // Clears a legacy pelrorix-gfx folder next to sysDir: only its three known files
                // are deleted, and the folder only when nothing else remains. Errors here are
                // logged and the rest still runs.
                string root = Path.GetDirectoryName(Path.GetFullPath(sysDir));
                if (!String.IsNullOrEmpty(root)) {
                    string oldDir = Path.Combine(root, "pelrorix-gfx");
                    if (Directory.Exists(oldDir)) {
                        string[] oldFiles = { "D3D9.dll", "dgVoodoo.conf", "about.txt" };
                        foreach (string name in oldFiles) {
                            string p = Path.Combine(oldDir, name);
                            if (File.Exists(p)) { File.SetAttributes(p, FileAttributes.Normal); File.Delete(p); }
                        }
                        if (Directory.GetFileSystemEntries(oldDir).Length == 0)
                            Directory.Delete(oldDir, false);
                    }
                }
            } catch (Exception ex) { CrashLog.Write("cleanup legacy pelrorix-gfx", ex); }

            string statePath = Path.Combine(sysDir, WrapperStateFile);
            string dllPath = Path.Combine(sysDir, "D3D9.dll");
            string confPath = Path.Combine(sysDir, "dgVoodoo.conf");
            // The state file, or a config starting with the banner, marks the files as ours; an
            // unreadable config counts as not ours.
            bool ours = File.Exists(statePath);
            if (!ours && File.Exists(confPath)) {
                try {
                    string conf = File.ReadAllText(confPath, new System.Text.UTF8Encoding(false));
                    ours = conf.StartsWith(WrapperConfBanner, StringComparison.Ordinal);
                } catch {}
            }
            if (!ours) return;

            try {
                if (File.Exists(dllPath)) { File.SetAttributes(dllPath, FileAttributes.Normal); File.Delete(dllPath); }
                if (File.Exists(confPath)) { File.SetAttributes(confPath, FileAttributes.Normal); File.Delete(confPath); }
                // Saved values are put back only when the state file exists; a config recognised
                // by the banner alone is removed without touching Option.ini. The state file is
                // deleted last, after Option.ini is saved.
                if (File.Exists(statePath)) {
                    OptionFile opt = OptionFile.Load(Path.Combine(sysDir, "Option.ini"));
                    if (opt != null) {
                        var st = KeyValueFile.Read(statePath);
                        string v;
                        if (st.TryGetValue("S30DOFBOX", out v)) opt.Text = SetIni(opt.Text, "S30DOFBOX", v);
                        if (st.TryGetValue("RefreshRate", out v)) opt.Text = SetIni(opt.Text, "RefreshRate", v);
                        opt.Save();
                    }
                    File.Delete(statePath);
                }
            } catch (Exception ex) { CrashLog.Write("cleanup legacy gfx", ex); }
        }

        /// <summary>
        /// Switches the desktop to the step's exact mode (size, 32 bits, refresh). Returns false
        /// when the step needs no switch or already has the native size, and true after a
        /// successful change. Throws when no mode matches or the change fails.
        /// </summary>
        public static bool SwitchDesktop(ScaleStep step)
        {
            if (step == null || !step.DirectSwitch || step.Width <= 0 || step.Height <= 0) return false;
            if (step.Width == NativeW && step.Height == NativeH) return false;
            Native.DEVMODE dm = Native.NewDevMode();
            for (int i = 0; Native.EnumDisplaySettings(null, i, ref dm); i++) {
                if (dm.dmPelsWidth == step.Width && dm.dmPelsHeight == step.Height
                        && dm.dmBitsPerPel == 32 && dm.dmDisplayFrequency == step.Refresh) {
                    // CDS_FULLSCREEN makes the change temporary and keeps it out of the registry,
                    // which Refresh relies on to keep reading the native mode.
                    int r = Native.ChangeDisplaySettingsEx(null, ref dm, IntPtr.Zero, Native.CDS_FULLSCREEN, IntPtr.Zero);
                    if (r != Native.DISP_CHANGE_SUCCESSFUL)
                        throw new InvalidOperationException("Windows не переключила разрешение экрана (код " + r + ").");
                    return true;
                }
            }
            throw new InvalidOperationException("Режим " + step.Width + "×" + step.Height
                + " @ " + step.Refresh + " Гц недоступен на этом экране.");
        }

        /// <summary>
        /// Undoes a SwitchDesktop change; exceptions are logged and not rethrown.
        /// </summary>
        public static void RestoreDesktop()
        {
            try { Native.ResetDisplaySettings(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero); }
            catch (Exception ex) { CrashLog.Write("restore display", ex); }
        }

        /// <summary>
        /// True when the per-user compatibility layers for the exe's full path contain DPIUNAWARE
        /// anywhere; a missing key or value, or any error, gives false.
        /// </summary>
        static bool IsDpiUnawareLayer(string exePath)
        {
            try {
                string target = Path.GetFullPath(exePath);
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                           @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers")) {
                    if (k == null) return false;
                    string cur = k.GetValue(target) as string;
                    return cur != null && cur.IndexOf("DPIUNAWARE", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            } catch { return false; }
        }

        /// <summary>
        /// Sets the exe's per-user compatibility layer to the given DPI mode while keeping other
        /// flags. It removes '~' and the three DPI tokens in any case, appends layer and prefixes
        /// '~ '. Example: "~ RUNASADMIN DPIUNAWARE" becomes "~ RUNASADMIN HIGHDPIAWARE", and no
        /// value gives "~ HIGHDPIAWARE". Writes only when the text changes.
        /// </summary>
        static void SetDpiLayer(string exePath, string layer)
        {
            string target = Path.GetFullPath(exePath);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                       @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers")) {
                if (k == null) return;
                string cur = k.GetValue(target) as string;

                List<string> flags = new List<string>();
                foreach (string tok in (cur ?? "").Split(new char[] { ' ' })) {
                    string u = tok.Trim().ToUpperInvariant();
                    if (u.Length == 0 || u == "~" || u == "HIGHDPIAWARE" || u == "DPIUNAWARE"
                            || u == "GDIDPISCALING") continue;
                    flags.Add(tok.Trim());
                }
                flags.Add(layer);
                string want = "~ " + String.Join(" ", flags.ToArray());
                if (want != cur) k.SetValue(target, want, RegistryValueKind.String);
            }
        }
    }
}
