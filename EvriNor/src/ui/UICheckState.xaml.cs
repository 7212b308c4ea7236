/*
 * A window with buttons that open an IP-check site and YouTube in the default browser, plus a
 * helper that downloads a URL's body as a string.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Net;

namespace EvriNor.ui
{
    public partial class UICheckState : Window
    {
        public UICheckState()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }


        void IP111_Click(object sender, RoutedEventArgs e)
        {
            string url = "http://ip111.cn";
            try
            {
                // Shell execute hands the URL to the default browser; any failure to launch is
                // swallowed, so the click simply does nothing.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        private async void YouTube_Click(object sender, RoutedEventArgs e)
        {
            
            Process.Start(new ProcessStartInfo("https://www.youtube.com") { UseShellExecute = true });

        }

        private async Task<string> DownloadWebsiteAsync(string url, int timeoutMilliseconds)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // The request timeout is set in milliseconds.
            request.Timeout = timeoutMilliseconds;

            // The response, its stream and the reader are disposed in reverse order once the whole
            // body has been read into one string.
            using (WebResponse response = await request.GetResponseAsync())
            using (System.IO.Stream stream = response.GetResponseStream())
            using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
            {
                string content = await reader.ReadToEndAsync();
                return content;
            }
        }
    }
}
