using System;
using System.Threading.Tasks;
using System.Windows;
using IxlaNia;
using IxlaNia.http;

namespace LannoFen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ICallBack
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The address request runs on a thread-pool thread; its outcome arrives through Success
            // or Failure, and the first window opens from there.
            await Task.Run(() =>
            {
                new GetUrl(MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, this).HostAsyncRequest();
            });
        }

        /// <summary>
        /// The saved user (cleared by logout) opens the main window; without one the login form
        /// opens.
        /// </summary>
        private void ShowFirstWindow()
        {
            AccelTools.SetUser();
            Dispatcher.BeginInvoke(() =>
            {
                Window window = AccelTools.User != null ? new ui.UIMain() : new ui.UILogin();
                MainWindow = window;
                window.Show();
            });
        }

        public void Success(string key, string result)
        {
            if (key.Equals("geturl"))
            {
                // Saved encrypted, so that Failure can fall back to this copy when a later address
                // fetch fails.
                AccelConfig.SaveConfig(AccelTools.Encrypt2String(result));
                ShowFirstWindow();
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("geturl"))
            {
                // Without a saved address nothing further can run, so the user is warned and the
                // process exits.
                if (!string.IsNullOrEmpty(AccelConfig.ReadConfig()))
                {
                    ShowFirstWindow();
                }
                else
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show("获取服务器地址错误.\n请检查您的网络设置", "接口获取失败!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                        Environment.Exit(0);
                    });
                }
            }
        }
    }
}
