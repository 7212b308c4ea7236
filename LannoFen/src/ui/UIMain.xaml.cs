/*
 * Main window of a proxy client that switches a connection on and off, shows the account, and
 * opens payment, sharing and support pages in the browser. Connecting starts V2ray with a config
 * built from the chosen line, then either a virtual adapter (driver mode) or the system proxy;
 * disconnecting stops them again. Requests go through GGBHttp on background tasks with this window
 * as the ICallBack, and replies come back to Success or Failure keyed by request name, then move
 * to the UI thread through Dispatcher.BeginInvoke. AccelTools.User holds the account, which a
 * timer and the refresh button reload before RefreshUserControls redraws it. The fields
 * proxyState, isRefresh, showUserResultDialog and closeWindow carry state between these handlers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using IxlaNia;
using IxlaNia.http;
using IxlaNia.proxy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MouseEventHandler = System.Windows.Forms.MouseEventHandler;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;


namespace LannoFen.ui {
    /// <summary>
    /// UIMain.xaml 的交互逻辑
    /// </summary>
    public partial class UIMain : Window, ICallBack {
        /// <summary>
        /// Tray icon created in the constructor; quit and logout dispose it before Close so it
        /// leaves the notification area.
        /// </summary>
        private NotifyIcon notifyIcon;
        /// <summary>
        /// True only after BeginConnect reaches its connected step; ConnClick uses it to choose
        /// disconnect or connect, and CheckState_Click, Disconnect and RefreshUserControls read it.
        /// </summary>
        public bool proxyState;
        /// <summary>
        /// Periodic user_info refresh, created by StartTask only when a stored config exists, so it
        /// can be null; QuitClick stops it with a null-conditional call.
        /// </summary>
        private System.Timers.Timer taskTimer;
        /// <summary>
        /// Refresh_Click sends a request only while this is false; both user_info callbacks set it
        /// back to false.
        /// </summary>
        private bool isRefresh;
        /// <summary>
        /// Set by Refresh_Click so the next user_info reply shows a message box; timer refreshes
        /// leave it false and stay silent. The reply clears it after showing the box.
        /// </summary>
        private bool showUserResultDialog;
        /// <summary>
        /// Gate read by Window_Closing: it must be true before Close() is called, or the close is
        /// cancelled and the quit or hide prompt appears instead.
        /// </summary>
        private bool closeWindow;
        /// <summary>
        /// Last V2ray config built by BeginConnect from a template and the line's address, user
        /// uuid and port; the start thread reads it.
        /// </summary>
        private string v2rayJsonConfig = "";

        /// <summary>
        /// Sets up the tray icon with the icon of the running executable; it stays visible for the
        /// window's whole lifetime.
        /// </summary>
        public UIMain() {
            InitializeComponent();
            notifyIcon = new NotifyIcon();
            notifyIcon.Text = "双击打开" + "星途加速器";
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(
                System.Windows.Forms.Application.ExecutablePath);
            notifyIcon.Visible = true;
            // Only a left double-click restores the window; other buttons are ignored.
            notifyIcon.MouseDoubleClick += delegate(object o, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) {
                    Show(o, e);
                }
            };
        }
        
        /// <summary>
        /// Reverses what Window_StateChanged does on minimize: puts the window back in the taskbar,
        /// restores its size and brings it to the front.
        /// </summary>
        private void Show(object sender, System.EventArgs e)
        {
            this.ShowInTaskbar = true;
            this.WindowState = WindowState.Normal;
            this.Activate();
        }

        private async void GetNotice() {
            // The notice reply arrives in Success under the key "notice", which sets the label and
            // starts the scroll.
            await Task.Run(() => { new GGBHttp("notice", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest(); });
        }

        /**
        * Init controls
        */
        private void InitMyControls() {
            // Runs once from Window_Loaded; the first three calls read local state synchronously,
            // while the notice text appears later, when its request replies.
            RefreshUserControls(); //动态刷新用户信息
            RefreshSelectLine(); //动态刷新线路图标
            RefreshMode(); //动态刷新模式
            GetNotice(); //公告
        }

        private void StartScroll(FrameworkElement element) {
            // Only notices wider than 330 are animated. For a width of 500, the offset of element
            // runs from 0 to 500 in 5 s, then back again, forever, so the text slides back and
            // forth. Shorter notices stay still.
            double width = AccelTools.GetTextDisplayWidth(lab_notice);
            if (width > 330) {
                Storyboard sb = new Storyboard();
                sb.Completed += delegate(object sender, EventArgs args) {
                };
                DoubleAnimation animation = new DoubleAnimation();
                animation.From = 0.0;
                animation.To = width;
                animation.Duration = new Duration(new TimeSpan(0, 0, 0, 5, 0));
                animation.SpeedRatio = 1;
                Storyboard.SetTarget(animation, element);
                Storyboard.SetTargetProperty(animation, new PropertyPath(ScrollViewerBehavior.HorizontalOffsetProperty));
                sb.FillBehavior = FillBehavior.Stop;
                animation.AutoReverse = true;
                animation.RepeatBehavior = RepeatBehavior.Forever;
                sb.Children.Add(animation);
                sb.Begin();
            }
        }

        /// <summary>
        /// Opens the payment overlay at step one; PayBackClick moves it to step two.
        /// </summary>
        private void ShowPayDialog() {
            gridPay.Visibility = Visibility.Visible;
            grid_pay1.Visibility = Visibility.Visible;
            grid_pay2.Visibility = Visibility.Hidden;
            tips.Content = "在您支付完成前，请不要关闭此窗口\n\n支付完成后，请根据您支付的实际情\n况点击下方按钮\n\n提示:购买套餐时请先断开加速器连接";
        }
        
        /// <summary>
        /// "Paid" shows step two and asks for fresh user info; the overlay stays up until a
        /// user_info reply hides gridPay. "Failed" hides the overlay and opens customer support,
        /// ignoring any error.
        /// </summary>
        private void PayBackClick(object sender, RoutedEventArgs e) {
            if (sender == bt_pay_ok) {
                grid_pay1.Visibility = Visibility.Hidden;
                grid_pay2.Visibility = Visibility.Visible;
                GetUserInfo();
            }

            if (sender == bt_pay_fail) {
                try{
                    gridPay.Visibility = Visibility.Hidden;
                    Customer_Click(sender, e);
                }catch{
                    //ignore
                }
            }
        }

        /// <summary>
        /// Hides both tab grids first, so only targetGrid is visible afterwards; targetGrid is
        /// meant to be one of the two.
        /// </summary>
        private void TabSelected(Grid targetGrid) {
            grid_tab1.Visibility = Visibility.Hidden;
            grid_tab2.Visibility = Visibility.Hidden;
            targetGrid.Visibility = Visibility.Visible;
        }
        
        private async void ReceiveClick(object sender, RoutedEventArgs e) {
            // The loading overlay stays until a today_retime reply reaches Success or Failure,
            // which hide it.
            ShowLoading("领取时长");
            await Task.Run(() => {
                new GGBHttp("today_retime", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
            });
        }

        private void QuitClick(object sender, RoutedEventArgs e) {
            // Runs only when the user confirms with OK.
            if (System.Windows.MessageBox.Show(this, "退出登录会清空此账号的所有登录信息\n是否现在退出?", "系统提示!", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.OK) == MessageBoxResult.OK) {
                taskTimer?.Stop();
                // Clears both the stored account and the in-memory user, so the login window
                // starts with no account.
                AccelConfig.ClearUserConfig();
                AccelTools.User = null;
                // Set before Close so that Window_Closing lets the close go through.
                closeWindow = true;
                UILogin uiLogin = new UILogin();
                // The login window becomes the application's main window and is shown before this
                // one closes.
                System.Windows.Application.Current.MainWindow = uiLogin;
                uiLogin.Show();
                // A live connection is ended first, as on quit. The tray icon is disposed before
                // Close so it does not stay in the notification area after the window is gone.
                Disconnect();
                notifyIcon.Dispose();
                Close();
            }
        }

        private void CloseWindowClick(object sender, RoutedEventArgs e) {
            // Handles the two buttons of the close prompt that Window_Closing shows. Quit
            // disconnects and really closes. Hide only minimizes, and Window_StateChanged then
            // removes the window from the taskbar.
            gridClose.Visibility = Visibility.Hidden;
            if (sender == bt_close_quit) {
                closeWindow = true;
                Disconnect();
                notifyIcon.Dispose();
                Close();
            }

            if (sender == bt_close_hide) {
                closeWindow = false;
                this.WindowState = WindowState.Minimized;
            }
        }

        private void GuanWang_Click(object sender, RoutedEventArgs e) {
            // Decrypts the stored config and opens its link.aboutus address with the shell; a
            // missing config, bad JSON or a failed launch is silently ignored.
            try {
                string configJson = AccelConfig.ReadConfig();
                JObject jObject = JObject.Parse(AccelTools.DecryptResult(configJson));
                var link = jObject.Value<JObject>("link");
                if (link != null) {
                    Process.Start(new ProcessStartInfo(link.Value<string>("aboutus")) {UseShellExecute = true});
                }
            } catch {
            }
        }

        private void PayHistory_Click(object sender, RoutedEventArgs e) {
            // Modal, owned by this window.
            new UIPayHistory() {Owner = this }.ShowDialog();
        }
        
        private void Refresh_Click(object sender, RoutedEventArgs e) {
            // The loading overlay and the result-dialog flag are set even while a refresh is
            // already running, so that pending reply hides the overlay and shows the dialog.
            ShowLoading("正在刷新");
            showUserResultDialog = true;
            if (isRefresh == false) {
                GetUserInfo();
            }
        }
        
        private void CheckState_Click(object sender, RoutedEventArgs e) {
            // The test window opens only while a connection is up.
            if (proxyState == false) {
                System.Windows.MessageBox.Show(this, "请连接线路后再开始测试", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
            } else {
                new UICheckState() {Owner = this}.ShowDialog();
            }
        }
        
        private void Share_Click(object sender, RoutedEventArgs e) {
            // An account whose username is not a valid phone number counts as temporary and is
            // sent to UIInviteLogin instead of sharing.
            if (!AccelTools.IsValidChinesePhoneNumber(AccelTools.User.Value<string>("username"))) {
                if (System.Windows.MessageBox.Show(this, "请登录账号后再分享给您的好友", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning) == MessageBoxResult.OK) {
                    new UIInviteLogin(this) {Owner = this}.ShowDialog();
                }
                return;
            }
            new UIShare() {Owner = this}.ShowDialog();
        }

        private void FriendCode_Click(object sender, RoutedEventArgs e) {
            // A comment value of 1 means an invite code is already bound, the same rule
            // RefreshUserControls uses for its label; this check runs before the phone-number
            // check.
            if (AccelTools.User.Value<int>("comment") == 1) {
                System.Windows.MessageBox.Show(this, "您的账号已添加过好友邀请码了", "系统提示", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return;
            }
            if (!AccelTools.IsValidChinesePhoneNumber(AccelTools.User.Value<string>("username"))) {
                if (System.Windows.MessageBox.Show(this, "请登录账号后再绑定好友邀请码", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information) == MessageBoxResult.OK) {
                    new UIInviteLogin(this) {Owner = this}.ShowDialog();
                }
                return;
            }
            new UIInviteCode(this) {Owner = this}.ShowDialog();
        }

        private void ToMode_Click(object sender, RoutedEventArgs e) {
            new UIMode(this) {Owner = this}.ShowDialog();
        }

        private void Customer_Click(object sender, RoutedEventArgs e) {
            // Builds a query from brand, device UUID, channel and user id, Base64-encodes its
            // bytes in the system default encoding, and appends the result after "?" to
            // link.customer. Any failure, including a null user, is swallowed.
            try {
                string configJson = AccelConfig.ReadConfig();
                JObject jObject = JObject.Parse(AccelTools.DecryptResult(configJson));
                var link = jObject.Value<JObject>("link");
                if (link != null) {
                    var sUrl = link.Value<string>("customer");
                    var sId = AccelTools.User.Value<string>("id");
                    var pInfo = $"品牌={MyConfig.APP_BRAND_NAME}&UUID={DeviceInfo.GetComputerUUID()}&渠道={MyConfig.APP_CHANNEL}&用户ID={sId}";
                    var pEncode = Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(pInfo));
                    Process.Start(new ProcessStartInfo(sUrl + "?" + pEncode) {UseShellExecute = true});
                }
            } catch {
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e) {
            try {
                // Copies the user id, which labMyCode also shows as the invite code.
                System.Windows.Clipboard.SetText(AccelTools.User.Value<string>("id"));
                System.Windows.MessageBox.Show(this, "邀请码已复制成功", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
            } catch {
            }
        }

        private void BindClick(object sender, RoutedEventArgs e) {
            new UIBind(this) {Owner = this}.ShowDialog();
        }

        private void Password_Click(object sender, RoutedEventArgs e) {
            new UIPassword(this) {Owner = this}.ShowDialog();
        }

        private void LineClick(object sender, RoutedEventArgs e) {
            ShowGridLine();
        }


        private void TabBuy_Click(object sender, RoutedEventArgs e) {
            try {
                // A new GUID is made on each click and sent as rid with the payment request.
                string requestId = Guid.NewGuid().ToString();
                
                string configJson = AccelConfig.ReadConfig();
                JObject jObject = JObject.Parse(AccelTools.DecryptResult(configJson));
                var link = jObject.Value<JObject>("link");
                if (link != null) {
                    var sUrl = link.Value<string>("pay");
                    var sToken = AccelTools.User.Value<string>("token");
                    // Replaces the characters = + / in the token with @ - _ so it fits in the
                    // query; for example "ab+c/d==" becomes "ab-c_d@@".
                    var pInfo = $"?t={sToken.Replace("=", "@").Replace("+", "-").Replace("/", "_")}&b={MyConfig.APP_BRAND}&type=1&channel={MyConfig.APP_CHANNEL}&rid={requestId}";
                    Process.Start(new ProcessStartInfo(sUrl + pInfo) {UseShellExecute = true});
                    // The payment overlay opens only after the browser launch, so a missing link
                    // or a failed launch leaves it closed.
                    ShowPayDialog();
                }
            } catch {
            }
        }
                
        /**
         * Tab切换 Start
         */
        private void TabSpeed_Click(object sender, RoutedEventArgs e) {
            // Shows the home tab and marks it orange (253,145,0) and the other tab gray
            // (216,216,216); TabMy_Click does the reverse. Both brushes are built again on each
            // click.
            TabSelected(grid_tab1);
            
            ImageBrush normalBrush = new ImageBrush {
                ImageSource = new BitmapImage(
                    new Uri("pack://application:,,,/images/ic_tab_my_nor.png"))
            };
            
            ImageBrush selectedBrush = new ImageBrush {
                ImageSource = new BitmapImage(
                    new Uri("pack://application:,,,/images/ic_tab_home_sel.png"))
            };
            Color orangeColor = Color.FromRgb(253, 145, 0);
            Color grayColor = Color.FromRgb(216, 216, 216);
            bt_tab3.Background = normalBrush;
            lab_tab3.Foreground = new SolidColorBrush(grayColor);
            bt_tab1.Background = selectedBrush;
            lab_tab1.Foreground = new SolidColorBrush(orangeColor);
        }

        private void TabMy_Click(object sender, RoutedEventArgs e) {
            // Mirror of TabSpeed_Click: the "my" tab is shown and highlighted and the home tab is
            // grayed out.
            TabSelected(grid_tab2);
            ImageBrush normalBrush = new ImageBrush {
                ImageSource = new BitmapImage(
                    new Uri("pack://application:,,,/images/ic_tab_home_nor.png"))
            };
            ImageBrush selectedBrush = new ImageBrush {
                ImageSource = new BitmapImage(
                    new Uri("pack://application:,,,/images/ic_tab_my_sel.png"))
            };
            Color orangeColor = Color.FromRgb(253, 145, 0);
            Color grayColor = Color.FromRgb(216, 216, 216);
            bt_tab1.Background = normalBrush;
            lab_tab1.Foreground = new SolidColorBrush(grayColor);
            bt_tab3.Background = selectedBrush;
            lab_tab3.Foreground = new SolidColorBrush(orangeColor);
        }
        
        /**
         * Tab切换 End
         */

        /**
          * 连接事件 Start
          */
        private void ConnClick(object sender, RoutedEventArgs e) {
            try {
                // Disabled while switching; the finally block re-enables it on every path,
                // including the early returns inside BeginConnect.
                bt_conn.IsEnabled = false;
                if (proxyState) {
                    lab_conn_state.Content = "···";
                    // Teardown runs on its own thread: driver mode stops the virtual adapter,
                    // browser mode clears the system proxy, and V2ray is stopped last in both
                    // modes.
                    new Thread(new ThreadStart(() => {
                        if (AccelTools.IsDriver()) {
                            VirtualHelper.Stop();
                        }
                        else {
                            MyTools.CancelSystemProxy();
                        }

                        V2rayHelper.Stop();
                    })).Start();
                    // Waits 2000 ms in driver mode or 1000 ms otherwise before showing the
                    // disconnected state.
                    AccelTools.Delay(AccelTools.IsDriver() ? 2000 : 1000);
                    img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_conn_state1.png"));
                    lab_conn_state.Content = "点击连接";
                    ImageBrush brush = new ImageBrush {
                        ImageSource = new BitmapImage(
                            new Uri("pack://application:,,,/images/ico_lianjiebg1.png"))
                    };
                    bt_conn.Background = brush;
                    bt_conn.IsEnabled = true;
                    proxyState = false;
                }
                else {
                    BeginConnect();
                }
            }
            catch {
                // On any exception the button goes back to its disconnected look; proxyState is
                // not changed here.
                img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_conn_state1.png"));
                lab_conn_state.Content = "点击连接";
                ImageBrush brush = new ImageBrush {
                    ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ico_lianjiebg1.png"))
                };
                bt_conn.Background = brush;
            }
            finally {
                this.bt_conn.IsEnabled = true;
            }
        }

        private void ResetConnNormalState() {
            // Resets only the label and the button background; callers set the status image
            // themselves, as Disconnect does.
            lab_conn_state.Content = "点击连接";
            ImageBrush brush = new ImageBrush {
                ImageSource = new BitmapImage(
                    new Uri("pack://application:,,,/images/ico_lianjiebg1.png"))
            };
            bt_conn.Background = brush;
        }

        private void BeginConnect() {
            // When User is null, the lifted comparison is false and connecting goes on; only an
            // explicit left_time of 0 stops it with the expiry message.
            if (AccelTools.User?.Value<long>("left_time") == 0) {
                bt_conn.IsEnabled = true;
                ResetConnNormalState();
                System.Windows.MessageBox.Show(this, "您的账号已过期，请充值后使用。", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // With no line chosen, the line picker opens instead and nothing is started.
            if (string.IsNullOrEmpty(AccelTools.UserSelectLine())) {
                bt_conn.IsEnabled = true;
                ResetConnNormalState();
                ShowGridLine();
                return;
            }

            lab_conn_state.Content = "···";
            ImageBrush brush = new ImageBrush {
                ImageSource = new BitmapImage(
                    new Uri("pack://application:,,,/images/ico_lianjiebg2.png"))
            };
            bt_conn.Background = brush;
            string lineJsonConfig = AccelTools.UserSelectLine();
            Dictionary<string, string> line = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                AccelTools.DecryptResult(lineJsonConfig));
            // The Dictionary indexer throws when line_ip or line_port is missing; the exception
            // reaches ConnClick's catch block.
            string lineIp = line?["line_ip"];
            string uuid = AccelTools.User?.Value<string>("uuid");
            if (!AccelTools.IsIp(lineIp)) {
                // A host name is resolved to an IP; if that fails, the connect ends here, before
                // anything has been started.
                lineIp = AccelTools.GetIp(lineIp);
                if (string.IsNullOrEmpty(lineIp)) {
                    lab_conn_state.Content = "点击连接";
                    System.Windows.MessageBox.Show(this, "未解析到线路，请尝试切换其他线路", "系统提升", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                    return;
                }
            }
            string linePort = line?["line_port"];
            // The mode picks the template; slots 0, 1 and 2 take the address, uuid and port.
            if (AccelTools.IsGlobal()) {
                v2rayJsonConfig = string.Format(V2rayData.PROXY_GLOBAL_CONFIG, lineIp, uuid, linePort);
            }
            else {
                v2rayJsonConfig = string.Format(V2rayData.PROXY_PART_CONFIG, lineIp, uuid, linePort);
            }
            
            #region 系统防火墙放行
            if (AccelTools.IsDriver()) {
                // A version such as "6.1.7601" starts with "6.", so only a warning is shown and
                // the connect continues.
                if (Environment.OSVersion.Version.ToString().StartsWith("6.")) {
                    System.Windows.MessageBox.Show(this, "检测电脑的操作系统版本较低，若应用模式下无法使用\n您可以联系客服进行反馈咨询", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                }

                // The path is built from the current working directory.
                String path = Directory.GetCurrentDirectory() + "\\vl_eth.exe";
                try {
                    // Adds the firewall exception when it is missing. The second check tests
                    // again: if the exception still does not exist and firewall notifications are
                    // off, the user is sent to the firewall settings and the connect is abandoned.
                    if (!FGTools.ExceptionExists(path)) {
                        FGTools.AddException(path);
                    }

                    if (!FGTools.ExceptionExists(path) && !FireWall.FireWallTools.CheckNotificationIsOpen()) {
                        if (System.Windows.MessageBox.Show(this,
                            "检测到您系统的防火墙通知未开启，请按以下步骤操作\n1.请点击【确定】开启防火墙通知\n2.进入防火墙界面后点击左侧【更改通知设置】\n3.勾选【防火墙阻止新应用时通知我】即可",
                            "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK) ==
                            MessageBoxResult.OK) {
                            lab_conn_state.Content = "点击连接";
                            FireWall.FireWallTools.OpenFirewallSettings();
                            return;
                        }
                    }
                }
                catch (Exception ex) {
                    LogHelper.WriteLog("add to fire wall error:" + ex.ToString());
                }
            }
            #endregion
            
            // V2ray is started before the adapter or the proxy, on its own thread.
            new Thread(new ThreadStart(() => {
                V2rayHelper.Start(v2rayJsonConfig);
                if (AccelTools.IsDriver()) {
                    VirtualHelper.Start(5008, null);
                } else {
                    MyTools.UpdateSystemProxy();
                }
            })).Start();
            // After a fixed wait of 3000 ms in driver mode or 1000 ms otherwise, the UI is
            // switched to the connected state and proxyState is set.
            AccelTools.Delay(AccelTools.IsDriver() ? 3000 : 1000);
            img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_conn_state2.png"));
            lab_conn_state.Content = "已连接";
            this.bt_conn.IsEnabled = true;
            ImageBrush connectedBrush = new ImageBrush {
                ImageSource = new BitmapImage(
                    new Uri("pack://application:,,,/images/ico_lianjiebg3.png"))
            };
            bt_conn.Background = connectedBrush;
            proxyState = true;
        }

        /**
         * 连接事件 End
         */
        private void Window_Closing(object sender, CancelEventArgs e) {
            // Unless closeWindow was set, the close is cancelled and the quit or hide prompt is
            // shown instead.
            if (closeWindow) {
                e.Cancel = false;
            } else {
                gridClose.Visibility = Visibility.Visible;
                e.Cancel = true;
            }
        }

        private void Disconnect() {
            // Always clears the system proxy. The adapter and V2ray are stopped on a thread only
            // when a connection is marked up, and the visuals are reset in every case. Used by
            // quit, logout and expiry.
            MyTools.CancelSystemProxy();
            if (proxyState) {
                new Thread(new ThreadStart(() => {
                    VirtualHelper.Stop();
                    V2rayHelper.Stop();
                })).Start();
                proxyState = false;
            }

            img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_conn_state1.png"));
            ResetConnNormalState();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            lab_version.Content = "当前版本: " + MyConfig.APP_VERSION_NAME;
            InitMyControls();
            StartTask();
            // A single transform is shared by both loading images, so they turn together: centered
            // at (20,20), one full turn every 2 s, forever.
            RotateTransform trans = new RotateTransform {CenterX = 20, CenterY = 20};
             img_pay_loading.RenderTransform = trans;
             img_loading.RenderTransform = trans;
             DoubleAnimation animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2)));
             animation.RepeatBehavior = RepeatBehavior.Forever;
             trans.BeginAnimation(RotateTransform.AngleProperty, animation);
             
        }

        private void StartTask() {
            try {
                String configJson = AccelConfig.ReadConfig();
                if (configJson != null && configJson.Length > 0) {
                    JObject jObject = JObject.Parse(AccelTools.DecryptResult(configJson));
                    var cfg = jObject.Value<JObject>("config");
                    // The default interval is 3 min = 180000 ms, also when config has no
                    // user_info_interval. The config gives seconds, so 60 becomes 60000 ms.
                    var interval = 3 * 60 * 1000;
                    if (cfg != null) {
                        // For a missing key the lifted multiplication gives null, so the ?? keeps
                        // the default.
                        interval = cfg.Value<int?>("user_info_interval") * 1000 ?? interval;
                    }

                    taskTimer = new System.Timers.Timer();
                    // The timer is enabled before its Interval is set; Elapsed is then wired to
                    // the user_info refresh.
                    taskTimer.Enabled = true;
                    taskTimer.Interval = interval;
                    taskTimer.Elapsed += new ElapsedEventHandler(Time_Elapsed);
                }
            }
            catch (Exception) {
            }
        }

        private void Time_Elapsed(object sender, ElapsedEventArgs e) {
            // Elapsed fires on a thread-pool thread; GetUserInfo only queues the request, and
            // replies reach the UI through Dispatcher.
            GetUserInfo();
        }
        
         private async void GetUserInfo() {
            await Task.Run(() => {
                // The reply arrives in Success or Failure under the key "user_info".
                new GGBHttp("user_info", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
            });
        }

        private void ShowGridLine() {
            // Modal line picker, given this window.
            new UILine(this) {Owner = this}.ShowDialog();
        }

        /**
         * 动态刷新所选线路
         */
        public void RefreshSelectLine() {
            // Decrypts the stored line and shows its line_name. With no stored line the label
            // stays unchanged, and parse errors are ignored.
            String lineJsonConfig = AccelTools.UserSelectLine();
            if (!string.IsNullOrEmpty(lineJsonConfig)) {
                try {
                    Dictionary<string, string> line =
                        JsonConvert.DeserializeObject<Dictionary<string, string>>(AccelTools.DecryptResult(lineJsonConfig));
                    lab_line.Content = line?["line_name"];
                }
                catch {
                    //ignore
                }
            }
        }

        /// <summary>
        /// Combines the adapter mode and the scope into one label; for example driver mode with
        /// global gives "应用模式--全部加速".
        /// </summary>
        public void RefreshMode() {
            BitmapImage browserTag = new BitmapImage(new Uri("pack://application:,,,/images/ic_mode_tag1.png"));
            BitmapImage appTag = new BitmapImage(new Uri("pack://application:,,,/images/ic_mode_tag2.png"));
            String modeAccelerate;
            if (AccelTools.IsGlobal()) {
                modeAccelerate = "全部加速";
            }
            else {
                modeAccelerate = "仅加速国外";
            }

            String modeDisplay;
            if (AccelTools.IsDriver()) {
                img_mode.Source = appTag;
                modeDisplay = "应用模式";
            }
            else {
                img_mode.Source = browserTag;
                modeDisplay = "浏览器模式";
            }

            lab_mode.Content = $"{modeDisplay}--{modeAccelerate}";
        }

        /**
         * 动态刷新用户信息
         */
        public void RefreshUserControls() {
            if (AccelTools.User != null) {
                // Value<string> returns null for a missing key, and null differs from "", so a
                // missing today_retime also marks the reward as claimed; only an empty string
                // enables the button.
                if (AccelTools.User.Value<string>("today_retime") != "") {
                    bt_my_receive.IsEnabled = false;
                    bt_my_receive.Content = "今日已领取";
                }
                else {
                    bt_my_receive.IsEnabled = true;
                    bt_my_receive.Content = "领取免费时长";
                }

                string userName = AccelTools.User.Value<string>("username");
                // A phone-number username means a registered account: its name is shown, the bind
                // panel is hidden and the password panel is shown. Any other username is shown as
                // a temporary user with the bind panel.
                if (AccelTools.IsValidChinesePhoneNumber(userName)) {
                    gridBind.Visibility = Visibility.Collapsed; //绑定
                    gridPassword.Visibility = Visibility.Visible;
                    int comment = AccelTools.User.Value<int>("comment");
                    lab_account.Content = userName + (comment == 0 ? "" : "（已绑定邀请码）");
                    ImageBrush brush = new ImageBrush {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_eye_hide.png"))
                    };
                    btEye.Background = brush;
                }
                else {
                    lab_account.Content = "临时用户";
                    gridBind.Visibility = Visibility.Visible; //绑定
                    gridPassword.Visibility = Visibility.Collapsed;
                }

                labMyCode.Content = "我的邀请码: " + AccelTools.User.Value<string>("id");

                // An expired account drops a live connection and returns before the vip_time_
                // label would be set.
                if (AccelTools.User?.Value<long>("left_time") == 0) {
                    if (proxyState) {
                        Disconnect();
                    }
                    lab_time.Content = "会员已到期";
                    return;
                }

                lab_time.Content = AccelTools.User.Value<string>("vip_time_");
            }
        }

        /**
         * 网络请求失败回调
         */
        public void Failure(string key, String error) {
            // Called from the request's thread, so each branch moves to the UI thread. A failed
            // claim still marks the button as claimed, refreshes user info and shows the server's
            // error text. Failures for other keys, such as the notice, do nothing.
            if (key.Equals("today_retime")) {
                Dispatcher.BeginInvoke(() => {
                    HideLoading();
                    bt_my_receive.IsEnabled = false;
                    bt_my_receive.Content = "已领取";
                    GetUserInfo();
                    System.Windows.MessageBox.Show(this, error, "系统提示!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
                return;
            }
            if (key.Equals("user_info")) {
                // Resets loading, the payment overlay and isRefresh; the error box appears only
                // for a manual refresh.
                Dispatcher.BeginInvoke(() => {
                    HideLoading();
                    gridPay.Visibility = Visibility.Hidden;
                    isRefresh = false;
                    if (showUserResultDialog) {
                        System.Windows.MessageBox.Show(this, "用户信息获取失败，请关闭软件重新登录", "系统提示!", MessageBoxButton.OK,MessageBoxImage.Error);
                        showUserResultDialog = false;
                    }
                });
            }
        }

        /**
         * 网络请求成功回调
         */
        public void Success(String key, String result) {
            if (key.Equals("today_retime")) {
                Dispatcher.BeginInvoke(() => {
                    HideLoading();
                    bt_my_receive.IsEnabled = false;
                    GetUserInfo();
                    System.Windows.MessageBox.Show(this, "领取成功，您的使用时长已刷新", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                });
                return;
            }

            if (key.Equals("user_info")) {
                // The raw reply is encrypted and saved, and SetUser is called on the callback
                // thread, before the UI update is queued, so RefreshUserControls runs after both.
                AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
                AccelTools.SetUser();
                Dispatcher.BeginInvoke(() => {
                    RefreshUserControls();
                    HideLoading();
                    gridPay.Visibility = Visibility.Hidden;
                    isRefresh = false;
                    if (showUserResultDialog) {
                        System.Windows.MessageBox.Show(this, "用户信息已刷新 如遇到支付后时间\n还未更新 请稍等几分钟后再刷新\n还未到账的请在工作时间联系客服。", "温馨提示!", MessageBoxButton.OK, MessageBoxImage.Information);
                        showUserResultDialog = false;
                    }
                });
                return;
            }
            
            if (key.Equals("notice")) {
                var tips = string.Empty;
                // Parsing happens on the callback thread, and JObject.Parse throws on invalid
                // JSON.
                JObject jObject = JObject.Parse(result);
                if (jObject != null) {
                    tips = jObject.Value<string>("notice");
                }
                Dispatcher.BeginInvoke(() => {
                    // An empty notice keeps the current label text, but the scroll is still
                    // started.
                    if (!string.IsNullOrEmpty(tips)) {
                        lab_notice.Content = tips;
                    }
                    StartScroll(sv);
                });
            }
        }
        
        private void HideLoading() {
            // Hides the overlay opened by ShowLoading; the request callbacks call this when a
            // reply arrives.
            gridLoading.Visibility = Visibility.Hidden;
        }

        private void ShowLoading(String toast) {
            gridLoading.Visibility = Visibility.Visible;
            lab_loading.Content = toast;
        }

        private void Window_StateChanged(object sender, System.EventArgs e) {
            // Minimizing removes the window from the taskbar and leaves the tray icon as the way
            // back; Show restores it.
            if (WindowState == WindowState.Minimized) {
                this.ShowInTaskbar = false;
                notifyIcon.Visible = true;
            }
        }
    }
}
