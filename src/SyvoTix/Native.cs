/*
 * Declares the Win32 constants, structures and P/Invoke signatures the launcher uses for display
 * modes, monitor DPI, window placement, window lookup and process paths. It also has three helpers
 * with logic of their own. NewDevMode and NewMonitorInfo fill in the size fields that Win32
 * requires before a structure is passed in. GetProcessPath opens a process handle, reads its image
 * path and always closes the handle. ApplyNativeWindowEffects asks DWM for rounded corners and
 * ignores any failure.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SyvoTix
{
    // Win32 calls used by the launcher.
    internal static class Native
    {
        /// <summary>
        /// These are passed as the mode number to EnumDisplaySettings: -1 reads the mode in use
        /// now, and -2 reads the mode saved in the registry.
        /// </summary>
        public const int ENUM_CURRENT_SETTINGS = -1;
        public const int ENUM_REGISTRY_SETTINGS = -2;
        /// <summary>
        /// With this flag, ChangeDisplaySettingsEx applies the mode temporarily without saving it
        /// to the registry.
        /// </summary>
        public const int CDS_FULLSCREEN = 0x00000004;
        /// <summary>
        /// ChangeDisplaySettingsEx and ResetDisplaySettings return this code when the change
        /// succeeded.
        /// </summary>
        public const int DISP_CHANGE_SUCCESSFUL = 0;
        /// <summary>
        /// These flags choose which monitor MonitorFromWindow and MonitorFromPoint return when the
        /// window or point is on none: the primary one, or the nearest.
        /// </summary>
        public const int MONITOR_DEFAULTTOPRIMARY = 1;
        public const int MONITOR_DEFAULTTONEAREST = 2;
        /// <summary>
        /// This is the DPI type for GetDpiForMonitor.
        /// </summary>
        public const int MDT_EFFECTIVE_DPI = 0;
        /// <summary>
        /// GetDeviceCaps index for horizontal pixels per logical inch.
        /// </summary>
        public const int LOGPIXELSX = 88;
        /// <summary>
        /// GetWindowLong and SetWindowLong index for the window style bits.
        /// </summary>
        public const int GWL_STYLE = -16;
        /// <summary>
        /// ShowWindow command that brings a minimised window back to its normal state.
        /// </summary>
        public const int SW_RESTORE = 9;
        /// <summary>
        /// This access right is the least one that QueryFullProcessImageName needs.
        /// </summary>
        private const int PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        /// <summary>
        /// Marshalling copies the fields in declared order, so their order and types must stay as
        /// they are to match the native wide-character DEVMODE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        public static DEVMODE NewDevMode()
        {
            // dmSize must be set before the structure is passed to EnumDisplaySettings or
            // ChangeDisplaySettingsEx. The two strings start empty rather than null.
            return new DEVMODE { dmDeviceName = "", dmFormName = "", dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        public struct MONITORINFO
        {
            /// <summary>
            /// Set cbSize before calling GetMonitorInfo; NewMonitorInfo does this.
            /// </summary>
            public int cbSize;
            public RECT rcMonitor, rcWork;
            public int dwFlags;
        }

        public static MONITORINFO NewMonitorInfo() { return new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) }; }

        /// <summary>
        /// Returning false from the callback stops EnumWindows early.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        // The context is a handle value (-4 = Per-Monitor V2), passed pointer-sized so it keeps its sign.
        public static bool SetProcessDpiAwarenessContext(int context) { return SetProcessDpiAwarenessContext(new IntPtr(context)); }
        /// <summary>
        /// If user32 lacks this export, the wrapper throws EntryPointNotFoundException, so callers
        /// need SetProcessDPIAware as a fallback.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
        [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
        /// <summary>
        /// Use the out-int overload for actions that read a value and the IntPtr overload for
        /// actions that take a pointer or nothing.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool SystemParametersInfo(int action, int param, out int value, int winIni);
        [DllImport("user32.dll")] public static extern bool SystemParametersInfo(int action, int param, IntPtr value, int winIni);
        /// <summary>
        /// A null deviceName means the display the calling thread runs on.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE mode);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int ChangeDisplaySettingsEx(string deviceName, ref DEVMODE mode, IntPtr hwnd, int flags, IntPtr lParam);
        // The same call with no mode: returns the display to its registry mode.
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "ChangeDisplaySettingsExW")]
        public static extern int ResetDisplaySettings(string deviceName, IntPtr mode, IntPtr hwnd, int flags, IntPtr lParam);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromPoint(POINT pt, int flags);
        [DllImport("user32.dll")] public static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
        /// <summary>
        /// shcore.dll returns an HRESULT, and 0 means success. On systems without shcore.dll, the
        /// call throws DllNotFoundException.
        /// </summary>
        [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
        /// <summary>
        /// Every handle from GetDC must be given back with ReleaseDC on the same window.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] public static extern int GetDeviceCaps(IntPtr dc, int index);
        /// <summary>
        /// Grows a client-area rectangle in place to the full window size for the given style.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool AdjustWindowRectEx(ref RECT rect, int style, bool menu, int exStyle);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hwnd, int index, int value);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        /// <summary>
        /// max must not exceed the StringBuilder's capacity.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        /// <summary>
        /// Returns IntPtr.Zero when the process cannot be opened.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(int access, bool inherit, int pid);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // Full path of a process's executable, or null when it can't be read.
        public static string GetProcessPath(int pid)
        {
            // Opening fails when the process has exited or access is denied; both cases return
            // null.
            IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero) return null;
            try
            {
                StringBuilder sb = new StringBuilder(1024);
                // size goes in as the buffer length and comes back as the number of characters
                // written. That is why ToString is cut at size. A path longer than 1024 characters
                // makes the call fail, which gives null.
                int size = sb.Capacity;
                return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            }
            finally { CloseHandle(h); }
        }

        // Rounded corners for the borderless window where the system offers them.
        public static void ApplyNativeWindowEffects(IntPtr hwnd)
        {
            // The returned HRESULT is ignored, so systems that refuse the attribute keep square
            // corners. The catch also covers dwmapi.dll failing to load.
            try { int round = DWMWCP_ROUND; DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, sizeof(int)); }
            catch { }
        }
    }
}
