/*
 * Starts the WPF launcher as a single instance. It first registers crash logging for AppDomain,
 * unobserved task and UI-thread errors, then sets DPI awareness. A named auto-reset event is
 * shared across processes: the first process keeps it and runs a background thread that waits on
 * it and calls BringToFront, while a later process signals it and exits. The window is loaded from
 * embedded XAML and handed with the arguments to Launcher. Closing the window shuts the app down,
 * and any startup exception is logged and shown in a message box.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;

namespace SyvoTix
{
    static class Program
    {
        /// <summary>
        /// Named event shared by Main, the waiter thread and ReleaseSingleInstance; it stays null
        /// until Main creates it.
        /// </summary>
        static EventWaitHandle showEvent;

        /// <summary>
        /// Closing this process's handle lets a later launch create the event anew, provided no
        /// other handle to it remains. Errors from Close are swallowed.
        /// </summary>
        public static void ReleaseSingleInstance()
        {
            try { if (showEvent != null) showEvent.Close(); }
            catch { }
        }

        [STAThread]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                CrashLog.Write("AppDomain.UnhandledException", e.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (s, e) =>
            { CrashLog.Write("UnobservedTaskException", e.Exception); e.SetObserved(); };

            try
            {
                // реагировать на смену DPI (Per-Monitor V2, при неудаче — Per-Monitor)
                try { if (!Native.SetProcessDpiAwarenessContext(-4)) Native.SetProcessDpiAwarenessContext(-3); }
                catch { try { Native.SetProcessDPIAware(); } catch { } }
                // включить масштабирование WPF при смене DPI
                try
                {
                    // AppContext is found through reflection, so a runtime without it or without
                    // SetSwitch simply skips the switch.
                    Type acType = typeof(object).Assembly.GetType("System.AppContext");
                    if (acType != null)
                    {
                        var setSwitch = acType.GetMethod("SetSwitch", new Type[] { typeof(string), typeof(bool) });
                        if (setSwitch != null) setSwitch.Invoke(null, new object[] { "Switch.System.Windows.DoNotScaleForDpiChanges", false });
                    }
                }
                catch { }

                Application app = new Application();
                // With explicit shutdown, closing the last window does not end the app, so the
                // Closed handler below calls Shutdown.
                app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // ошибки UI-потока — не валим лаунчер, пишем в отчёт
                app.DispatcherUnhandledException += (s, e) => { CrashLog.Write("UI thread", e.Exception); e.Handled = true; };

                // ровно один экземпляр: при повторном запуске новый процесс просто
                // выносит этот экземпляр вперёд через общее событие
                bool createdNew;
                // In AutoReset mode each Set releases one WaitOne and then resets, so each repeat
                // launch yields one BringToFront.
                showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"FenmeRia.Launcher.Show", out createdNew);
                if (!createdNew)
                {
                    // Событие могло остаться от запуска, который только что закрылся:
                    // разбираем без ложного «уже запущен».
                    for (int a = 0; a < 20 && !createdNew; a++)
                    {
                        showEvent.Close();
                        Thread.Sleep(150);
                        showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"FenmeRia.Launcher.Show", out createdNew);
                    }
                    if (!createdNew)
                    {
                        // лаунчер уже запущен — просим его показать себя и выходим
                        showEvent.Set();
                        return;
                    }
                }

                Stream xamlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml");
                Window win;
                // The finally block disposes the resource stream even when parsing the XAML
                // throws.
                try { win = (Window)XamlReader.Load(xamlStream); }
                finally { if (xamlStream != null) xamlStream.Dispose(); }

                Launcher launcher = new Launcher(win, args);
                win.Closed += (s, e) => app.Shutdown();

                // Waits on the event for good. Any exception, such as one from a closed handle,
                // silently ends the loop.
                Thread waiter = new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            showEvent.WaitOne();
                            launcher.BringToFront();
                        }
                    }
                    catch { }
                });
                // As a background thread it does not keep the process alive after app.Run returns.
                waiter.IsBackground = true;
                waiter.Start();

                // Blocks until Shutdown is called from the window's Closed handler.
                app.Run(win);
            }
            catch (Exception ex)
            {
                // Failures during startup, or any that escape Run, are logged and then shown
                // together with the log file path.
                CrashLog.Write("Main", ex);
                MessageBox.Show("Лаунчер не смог запуститься:\n" + ex.Message
                    + "\n\nПодробности: " + CrashLog.FilePath,
                    "FenmeRia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
