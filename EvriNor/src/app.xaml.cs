using EvriNor.tools;
using System;
using System.Diagnostics;
using System.Windows;

namespace EvriNor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern void SetForegroundWindow(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        private const int SW_SHOWNORMAL = 1;

        protected override void OnExit(ExitEventArgs e)
        {
            MyXHelper.Stop();
            base.OnExit(e);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Subscribed before base.OnStartup, which raises Startup, so App_Startup runs during
            // this call.
            Startup += App_Startup;

            base.OnStartup(e);
        }

        private void App_Startup(object sender, StartupEventArgs e)
        {
            // The count includes this process, so more than one means another copy is already
            // running; this one brings it forward and exits at once, without OnExit, whose
            // MyXHelper.Stop would clear the running copy's system proxy.
            if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                RaiseOtherProcess();
                Environment.Exit(0);
                return;
            }

            MyXHelper.Stop();
        }

        /// <summary>
        /// Brings the window of the copy already running forward. A main window hidden in the
        /// tray is no process main window, so it is looked up by its title.
        /// </summary>
        private static void RaiseOtherProcess()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id != current.Id)
                {
                    IntPtr hWnd = process.MainWindowHandle;
                    if (hWnd == IntPtr.Zero)
                    {
                        hWnd = FindWindow(null, "加速器");
                    }
                    ShowWindowAsync(hWnd, SW_SHOWNORMAL);
                    SetForegroundWindow(hWnd);
                    return;
                }
            }
        }
    }
}
