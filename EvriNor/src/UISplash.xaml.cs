/*
 * Splash window that runs startup as a chain of server requests, each reporting back through the
 * ICallBack methods Success and Failure, told apart by the request key. Loading starts a spinner
 * and the "geturl" request, whose result is saved encrypted before the pay check and the "upgrade"
 * request go out. An upgrade answer either opens the upgrade dialog or moves on to automatic
 * login. The login answer opens the main window or falls back to the login window. A failed
 * "geturl" carries on only when a saved config already exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvriNor.tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxlaNia;
using IxlaNia.http;
using File = System.IO.File;

namespace EvriNor
{ 
    public partial class UISplash : Window,ICallBack
    {
        public UISplash()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Re Animation
            var rt = new System.Windows.Media.RotateTransform { CenterX = 14, CenterY = 14 };
            img_loading.RenderTransform = rt;
            // One full turn from 0 to 360 degrees every 2 seconds, repeated forever.
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2)));
            anim.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            rt.BeginAnimation(System.Windows.Media.RotateTransform.AngleProperty, anim);
            // The request is started on a thread-pool thread so that starting it does not hold the
            // UI thread while the spinner turns.
            await Task.Run(() => 
            { 
                new GetUrl(MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, this).HostAsyncRequest();
            });
        }

        private void AutoLogin()
        {
            string uuid = DeviceInfo.GetComputerUUID();

            // The login form is shown when no username is stored or the machine UUID string
            // contains "&EXIT"; both checks come before any decryption.
            if (AppConfigHelper.GetVal("uname", "") == "" || uuid.Contains("&EXIT"))
            {
                ShowLogin();
                return;
            }

            string userName = AccelTools.DecryptResult(AppConfigHelper.GetVal("uname", ""));
            // Only a stored name that decrypts to a valid phone number is sent, with its decrypted
            // stored password; any other name sends the "login" request with no parameters.
            if (AccelTools.IsValidChinesePhoneNumber(userName))
            {//自动登录
                var param = new Dictionary<string, object>()
                    {
                        { "username",userName },
                        { "password",AccelTools.DecryptResult(AppConfigHelper.GetVal("upass", "")) },
                    };
                new GGBHttp("login", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, param, this).HostAsyncRequest();
            }
            else
            {
                new GGBHttp("login", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE,null, this).HostAsyncRequest();
            }
        }

        private void CheckUpdate()
        {
            new GGBHttp("upgrade", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
        }

        private void CheckPay()
        {
            new GetPay().HostAsyncRequest();
        }

        public void ShowLogin()
        {
            // Window work goes through the Dispatcher, so it runs on the window's thread whichever
            // thread the callback came from; the login window is shown before Close, so a window
            // stays open throughout.
            Dispatcher.BeginInvoke(() =>
            {
                var login = new ui.UILogin();
                login.Show();

                Close();
            });
        }

        void DoneLogin(string result)
        {
            AccelTools.SetUser(result);
            // 如果登录成功
            if (AccelTools.User!=null)
            {
                var main = new ui.UIMain();

                // The main window is made the application's main window before the splash closes,
                // so the splash is no longer that window when it goes.
                Application.Current.MainWindow = main;
                main.Show();
                this.Hide();
                Close();
            }
            else
            {
                ShowLogin();
            }
        }

        public void Success(string key, string result)
        {
            if (key.Equals("geturl"))
            {
                // This stores the fresh "geturl" result that a later failed "geturl" finds through
                // ReadConfig.
                AccelConfig.SaveConfig(AccelTools.Encrypt2String(result));
                CheckPay();
                CheckUpdate();
            }
            else if (key.Equals("upgrade"))
            {
                try
                {
                    var upobj = JObject.Parse(result);
                    // An "up" value above 0 opens the upgrade dialog, and login is not started on
                    // this path; 0 or less goes straight to automatic login.
                    if (upobj.Value<int>("up") > 0)
                    {
                        var info = new UpgradeInfo { 
                            UpDesc = upobj.Value<string>("summary"),
                            UpUrl = upobj.Value<string>("down_load_url"), 
                            UpType = upobj.Value<int>("force") 
                        };

                        Dispatcher.BeginInvoke(() =>
                        {
                            new ui.UIUpgrade(info) { Owner = this }.ShowDialog();
                        });
                    }
                    else
                    {
                        AutoLogin();
                    }
                }
                catch (Exception)
                {
                    // A malformed upgrade answer counts as no upgrade, so startup still reaches
                    // login.
                    AutoLogin();
                }
            }
            else if (key.Equals("login"))//登录
            {
                // DoneLogin creates and closes windows, so it is sent to the window's thread.
                Dispatcher.BeginInvoke(() =>
                {
                    DoneLogin(result);
                });
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("geturl"))
            {
                // A config saved by an earlier successful "geturl" lets startup continue without a
                // fresh server address.
                if (!string.IsNullOrEmpty(IxlaNia.AccelConfig.ReadConfig()))
                {
                    CheckPay();
                    CheckUpdate();
                }
                else
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        var result = MessageBox.Show(this, "获取服务器地址错误.\n请检查您的网络设置", "接口获取失败!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                        if (result == MessageBoxResult.OK)
                        {
                            // With no saved config there is nothing to connect to, so the process
                            // ends once the warning is acknowledged.
                            Environment.Exit(0);
                        }
                    });                   
                    
                }
            }
            else if (key.Equals("upgrade"))
            {
                // A failed upgrade check does not block startup; it goes on to automatic login.
                AutoLogin();
            }
            else if (key.Equals("login"))
            {
                ShowLogin();
            }
        }
    }
}
