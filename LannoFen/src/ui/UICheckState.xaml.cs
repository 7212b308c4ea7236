/*
 * Window whose buttons open external web pages in the default browser through the shell.
 */
using System;
using System.Windows;
using System.Diagnostics;

namespace LannoFen.ui
{
    public partial class UICheckState : Window
    {
        public UICheckState()
        {
            InitializeComponent();
        }

        void IP111_Click(object sender, RoutedEventArgs e)
        {
            string url = "http://ip111.cn";
            // A failed launch is swallowed, so clicking leaves the window as it was.
            try
            {
                // UseShellExecute lets the shell pick the handler for a URL. Without it
                // Process.Start would look for an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private void YouTube_Click(object sender, RoutedEventArgs e)
        {
            
            Process.Start(new ProcessStartInfo("https://www.youtube.com") { UseShellExecute = true });

        }
    }
}
