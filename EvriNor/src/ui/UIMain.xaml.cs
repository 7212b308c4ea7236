/*
 * Drives the main window of a proxy client: it shows account state, lets the user pick a line and
 * connect or disconnect, and links out to payment, customer service and update pages. Server
 * requests run on pool threads and answer through Success and Failure, which tell replies apart by
 * key ("notice", "line_list", "user_info", "today_retime"). Success and Failure marshal UI work
 * back onto the Dispatcher. Connecting takes two steps: ConnClick fetches the user through
 * GetUser, and only UserSuccess calls BeginConnect, which starts MyXHelper on its own thread. The
 * signed-in user lives in AccelTools.User, and the chosen line lives encrypted in
 * MyConfig.UserSelectLine; both are read and written from many places here.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using IxlaNia;
using IxlaNia.http;
using EvriNor.tools;
using System.Text;
using System.Text.Json;

namespace EvriNor.ui
{
    /// <summary>
    ///     UIMain.xaml 的交互逻辑
    /// </summary>
    public partial class UIMain : Window, ICallBack, IUserCallBack
    {
        /// <summary>
        /// Tray icon that stays while the window is minimized and hidden from the taskbar; a left
        /// double-click restores the window, and the icon is disposed on quit or close.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon;
        /// <summary>
        /// Periodic user-info refresh; it stays null when no server config exists or timer setup
        /// throws, which is why QuitClick stops it with a null-conditional call.
        /// </summary>
        private System.Timers.Timer taskTimer;
        /// <summary>
        /// Guards against overlapping "user_info" requests started from TabMy_Click or
        /// Refresh_Click; both "user_info" replies in Success and Failure clear it.
        /// </summary>
        private bool isRefresh;
        /// <summary>
        /// When true, the next "user_info" reply shows a result message box and then resets this
        /// flag, so replies from the timer or payment checks stay silent.
        /// </summary>
        private bool showUserResultDialog;

        /// <summary>
        /// Builds the tray icon from the running executable's own icon and starts the
        /// connection-ring animations before the window is loaded.
        /// </summary>
        public UIMain()
        {
            InitializeComponent();

            // 创建和配置NotifyIcon
            notifyIcon = new System.Windows.Forms.NotifyIcon();
            notifyIcon.Text = "双击打开飞速加速器";
            notifyIcon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            notifyIcon.Visible = true;

            // Only the left button restores the window; double-clicks with other buttons are
            // ignored.
            notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(
            delegate (object o, System.Windows.Forms.MouseEventArgs e)
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    Show(o, e);
            });

            // The rings spin from construction onward, whether or not a connection exists; only
            // their images change with connection state.
            startRotation();
        }


        /// <summary>
        /// Two rings share a centre at (90, 90) but turn in opposite directions at different
        /// speeds: r1 goes 0 to 360 degrees every 4.7 s, and r2 goes 360 to 0 every 7.7 s. Each
        /// runs forever.
        /// </summary>
        private void startRotation()
        {
            RotateTransform rotateTransform = new RotateTransform()
            {
                CenterX = 90,
                CenterY = 90
            };
            img_conn_r1.RenderTransform = rotateTransform;
            DoubleAnimation doubleAnimation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(4.7)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, doubleAnimation);


            RotateTransform rotateTransform2 = new RotateTransform()
            {
                CenterX = 90,
                CenterY = 90
            };
            img_conn_r2.RenderTransform = rotateTransform2;
            DoubleAnimation doubleAnimation2 = new DoubleAnimation(360, 0, new Duration(TimeSpan.FromSeconds(7.7)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            rotateTransform2.BeginAnimation(RotateTransform.AngleProperty, doubleAnimation2);
        }

        /// <summary>
        /// Reverses the minimize handling in Window_StateChanged by putting the window back on the
        /// taskbar, restoring it and bringing it to the front.
        /// </summary>
        private void Show(object sender, EventArgs e)
        {
            ShowInTaskbar = true;
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// This overload takes event arguments, so it is separate from Window.Close(); QuitClick's
        /// parameterless Close() calls the window's own close, which still goes through
        /// Window_Closing.
        /// </summary>
        private void Close(object sender, EventArgs e)
        {
            notifyIcon.Dispose();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The two requests run one after the other: the loading overlay appears only after the
        /// notice request's Task.Run has finished, because the continuation resumes on the UI
        /// thread. The overlay is hidden again by the "line_list" reply.
        /// </summary>
        private async void GetNotice()
        {
            await Task.Run(() =>
            {
                new GGBHttp("notice", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
            });
            ShowLoading("正在加载线路");
            await Task.Run(() =>
            {
                Dictionary<string, object> parms = new Dictionary<string, object>
                {
                    { "list_type", "gac" }
                };
                // Asks for the line list with list_type "gac"; the reply goes to Success, and from
                // there to ShowServers.
                new GGBHttp("line_list", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, parms, this).HostAsyncRequest();
            });
        }

        /// <summary>
        /// Local state goes into the controls first (user, saved line, mode) so the window shows
        /// something before the notice and line-list requests answer.
        /// </summary>
        private void InitMyControls()
        {
            RefreshUserControls();
            RefreshSelectLine();
            RefreshMode();
            GetNotice();
        }

        private void StartScroll(FrameworkElement element)
        {
            // Measures lab_notice even though the animation targets the passed element, so the
            // caller must pass the scroll viewer that holds that label.
            var w = AccelTools.GetTextDisplayWidth(lab_notice);
            // 设置横向滚动效果
            if (w > 340)
            {
                Storyboard storyboard = new Storyboard();
                storyboard.Completed += delegate (object sender, EventArgs args)
                {
                };

                // The offset runs from 0 to the text width. For a 500-unit notice it scrolls 0 to
                // 500 in 8 s, then back over 8 s, forever. Notices of 340 units or less never
                // scroll.
                var ani = new DoubleAnimation(); ani.From = 0; ani.To = w;
                ani.Duration = new Duration(new TimeSpan(0, 0, 0, 8, 0));
                ani.SpeedRatio = 1;
                Storyboard.SetTarget(ani, element);
                Storyboard.SetTargetProperty(ani, new PropertyPath(ScrollViewerBehavior.HorizontalOffsetProperty));
                storyboard.FillBehavior = FillBehavior.HoldEnd;
                ani.AutoReverse = true;
                ani.RepeatBehavior = RepeatBehavior.Forever;
                storyboard.Children.Add(ani);

                storyboard.Begin();
            }
        }

        /// <summary>
        /// Shows the payment overlay on its first panel; PayBackClick then moves it to the second
        /// panel or closes it, and a "user_info" reply hides the whole overlay.
        /// </summary>
        private void ShowPayDialog()
        {
            gridPay.Visibility = Visibility.Visible;
            grid_pay1.Visibility = Visibility.Visible;
            grid_pay2.Visibility = Visibility.Hidden;

            tips.Content = "在您支付完成前，请不要关闭此窗口\n\n支付完成后，请根据您支付的实际情\n况点击下方按钮\n\n提示:购买套餐时请先断开加速器连接";
        }

        private void PayBackClick(object sender, RoutedEventArgs e)
        {
            // On "paid", it switches to the second panel and asks for user info; Success or
            // Failure for "user_info" then hides gridPay.
            if (sender == bt_pay_ok)
            {
                grid_pay1.Visibility = Visibility.Hidden;
                grid_pay2.Visibility = Visibility.Visible;
                GetUserInfo();
            }

            // On "payment failed", it closes the overlay and opens the customer-service page with
            // the same arguments.
            if (sender == bt_pay_fail)
            {
                try
                {
                    this.gridPay.Visibility = Visibility.Hidden;
                    Customer_Click(sender, e);
                }
                catch { }
            }
        }

        /// <summary>
        /// Both tab grids are hidden first, so exactly one is visible afterwards, whichever grid
        /// was shown before.
        /// </summary>
        private void TabSelected(System.Windows.Controls.Grid targetGrid)
        {
            grid_tab1.Visibility = Visibility.Hidden;
            grid_tab2.Visibility = Visibility.Hidden;
            targetGrid.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The reply ("today_retime") hides the receive button and requests fresh user info on both
        /// success and failure, so the shown time comes from the server either way.
        /// </summary>
        private async void ReceiveClick(object sender, RoutedEventArgs e)
        {
            ShowLoading("领取时长");
            await Task.Run(() =>
            {
                new GGBHttp("today_retime", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
            });
        }

        private void QuitClick(object sender, RoutedEventArgs e)
        {
            MessageBoxResult r = MessageBox.Show(this, "退出登录会清空此账号的所有登录信息\n是否现在退出?", "系统提示!", MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                       MessageBoxResult.OK);
            if (r == MessageBoxResult.OK)
            {
                // Teardown happens in this order: stop the refresh timer, drop the in-memory user,
                // blank the saved credentials, and stop the tunnel. Only after that does the login
                // window open.
                taskTimer?.Stop();
                AccelTools.User = null;
                AppConfigHelper.SetVal("uname", "");
                AppConfigHelper.SetVal("upass", "");
                MyXHelper.Stop();
                // The login window becomes MainWindow and is shown before this window closes, so
                // the application still has an open main window when Close() runs.
                UILogin window = new();
                Application.Current.MainWindow = window;
                window.Show();
                notifyIcon.Dispose();
                Close();
            }
        }

        private void GuanWang_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The config read from disk is decrypted and parsed on every click. A missing
                // file, bad JSON or a missing "aboutus" entry ends in the empty catch, so the
                // click does nothing.
                JObject link = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig())).Value<JObject>("link");
                if (link != null)
                {
                    var url = link.Value<string>("aboutus");
                    var process = new ProcessStartInfo(url) { UseShellExecute = true };
                    Process.Start(process);
                }
            }
            catch { }
        }

        private void PayHistory_Click(object sender, RoutedEventArgs e)
        {
            var ui = new UIPayHistory() { Owner = this };
            ui.ShowDialog();
        }

        /// <summary>
        /// Sharing needs a phone-number account; temporary users are sent to UIInviteLogin after
        /// the warning is dismissed with OK.
        /// </summary>
        private void Share_Click(object sender, RoutedEventArgs e)
        {
            if (!AccelTools.IsValidChinesePhoneNumber(AccelTools.User.Value<string>("username")))
            {
                var result = MessageBox.Show(this, "请登录账号后再分享给您的好友", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (result == MessageBoxResult.OK)
                {
                    new UIInviteLogin(this) { Owner = this }.ShowDialog();
                }
                return;
            }

            var uiShare = new UIShare() { Owner = this };
            uiShare.ShowDialog();
        }

        /// <summary>
        /// The server "version" value is expected as "&lt;download url&gt;|&lt;version code&gt;".
        /// If the code after '|' is 120 and APP_VERSION_CODE is "110", an upgrade dialog with
        /// UpType 2 opens. An equal or lower code, a missing value or a value without '|' all show
        /// the up-to-date message.
        /// </summary>
        private void CheckVersion_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject link = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig())).Value<JObject>("link");
                if (link != null)
                {
                    string version = link.Value<string>("version");
                    if (!string.IsNullOrEmpty(version))
                    {
                        var vlist = version.Split("|");
                        if (vlist.Length > 1)
                        {
                            // int.Parse throws on a non-numeric part; the empty catch then
                            // swallows it, and no message appears at all.
                            if (int.Parse(vlist[1]) > int.Parse(MyConfig.APP_VERSION_CODE))
                            {
                                UIUpgrade window = new UIUpgrade(new UpgradeInfo
                                {
                                    UpDesc = "检测到新版本，是否升级？",
                                    UpUrl = vlist[0],
                                    UpType = 2
                                });
                                window.Owner = this;
                                window.ShowDialog();
                                return;
                            }
                            else
                            {
                                MessageBox.Show(this, "当前已是最新版本", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            return;
                        }
                    }
                }

                MessageBox.Show(this, "当前已是最新版本", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        /// <summary>
        /// The "comment" field is checked before the phone check: a value of 1 means an invite code
        /// is already bound, and the dialog is refused even for temporary users.
        /// </summary>
        private void FriendCode_Click(object sender, RoutedEventArgs e)
        {
            if (AccelTools.User.Value<int>("comment") == 1)
            {
                MessageBox.Show(this, "您的账号已添加过好友邀请码了", "系统提示", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
                return;
            }

            if (!AccelTools.IsValidChinesePhoneNumber(AccelTools.User.Value<string>("username")))
            {
                var result = MessageBox.Show(this, "请登录账号后再绑定好友邀请码", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                if (result == MessageBoxResult.OK)
                {
                    new UIInviteLogin(this) { Owner = this }.ShowDialog();
                }
                return;
            }
            var uiInvite = new UIInviteCode(this) { Owner = this };
            uiInvite.ShowDialog();
        }

        private void ToMode_Click(object sender, RoutedEventArgs e)
        {
            var uiMode = new UIMode(this) { Owner = this };
            uiMode.ShowDialog();
        }

        /// <summary>
        /// Opens the customer-service page with the brand, machine UUID, channel and user id packed
        /// into one Base64 blob, used as the raw query string.
        /// </summary>
        private void Customer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                JObject link = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig())).Value<JObject>("link");
                if (link != null)
                {
                    var url = link.Value<string>("customer");
                    var userId = AccelTools.User.Value<string>("id");

                    var sbCustom = new StringBuilder();
                    sbCustom.Append(string.Format("品牌={0}", MyConfig.APP_BRAND_NAME));
                    sbCustom.Append(string.Format("&UUID={0}", DeviceInfo.GetComputerUUID()));
                    sbCustom.Append(string.Format("&渠道={0}", MyConfig.APP_CHANNEL));
                    sbCustom.Append(string.Format("&用户ID={0}", userId));

                    // Encoding.Default is UTF-8 on .NET Core and later, so the Chinese keys are
                    // encoded as UTF-8 bytes before Base64.
                    var customBase64 = System.Convert.ToBase64String(Encoding.Default.GetBytes(sbCustom.ToString()));

                    var processStartInfo = new ProcessStartInfo(url + "?" + customBase64) { UseShellExecute = true };
                    Process.Start(processStartInfo);
                }
            }
            catch { }
        }

        /// <summary>
        /// Toggles the password label between the eight-asterisk mask and the plain password from
        /// AccelTools.User, and swaps the eye icon to match.
        /// </summary>
        private void ShowPass_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The mask string is the state flag: RefreshUserControls resets the label to
                // exactly this value, so after a refresh the next click reveals the password.
                if (object.Equals(labMyPass.Content, "********"))
                {
                    var pass = AccelTools.User.Value<string>("password");
                    labMyPass.Content = pass;

                    var eyeCol = new ImageBrush()
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_eye_show.png"))
                    };
                    btEye.Background = eyeCol;
                }
                else
                {
                    labMyPass.Content = "********";

                    var eyeCol = new ImageBrush()
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_eye_hide.png"))
                    };
                    btEye.Background = eyeCol;
                }
            }
            catch { }
        }

        /// <summary>
        /// The loading overlay and the result message always appear, but a new request starts only
        /// when none is in flight; otherwise the pending reply shows the message and hides the
        /// overlay.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            ShowLoading("正在刷新");
            showUserResultDialog = true;
            if (!isRefresh)
            {
                GetUserInfo();
            }
        }


        /// <summary>
        /// Line testing needs a live tunnel, so this checks MyXHelper.isConnected and does not open
        /// the test window otherwise.
        /// </summary>
        private void CheckLine_Click(object sender, RoutedEventArgs e)
        {
            if (!MyXHelper.isConnected)
            {
                MessageBox.Show(this, "请连接线路后再开始测试", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var uiCheck = new UICheckState() { Owner = this };
            uiCheck.ShowDialog();
        }
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the user id to the clipboard; the id is what the window calls the invite
                // code. A clipboard failure or a null user ends silently in the catch.
                Clipboard.SetText(AccelTools.User.Value<string>("id"));
                MessageBox.Show(this, "邀请码已复制成功", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
            }
            catch { }
        }

        private void BindClick(object sender, RoutedEventArgs e)
        {
            UIBind uiBind = new UIBind(this) { Owner = this };
            uiBind.ShowDialog();
        }

        private void Password_Click(object sender, RoutedEventArgs e)
        {
            UIPassword uiPassword = new UIPassword(this) { Owner = this };
            uiPassword.ShowDialog();
        }

        private void LineClick(object sender, RoutedEventArgs e)
        {
            ShowGridLine();
        }

        /// <summary>
        /// Builds the payment page URL and opens it in the browser, then shows the in-app overlay
        /// that asks the user to confirm the result.
        /// </summary>
        private void TabBuy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var reqId = System.Guid.NewGuid().ToString();

                // AccelTools.PayUrl wins when set; otherwise the first comma-separated entry of
                // the config's "pay" link is used.
                var url = AccelTools.PayUrl;
                if (string.IsNullOrEmpty(url))
                {
                    JObject link = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig())).Value<JObject>("link");
                    if (link != null)
                    {
                        url = link.Value<string>("pay").Split(',')[0];
                    }
                }
                if (!string.IsNullOrEmpty(url))
                {
                    var token = AccelTools.User.Value<string>("token");
                    // Maps Base64 padding and symbols into URL-friendlier characters. For example,
                    // "ab+c/d==" becomes "ab-c_d@@".
                    token = token.Replace("=", "@")
                        .Replace("+", "-")
                        .Replace("/", "_");
                    // Each click gets a fresh GUID as "rid", so two purchases never share a
                    // request id.
                    var uri = String.Format("?t={0}&b={1}&type=1&channel={2}&rid={3}", token, MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, reqId);
                    var processStartInfo = new ProcessStartInfo(url + uri) { UseShellExecute = true };
                    Process.Start(processStartInfo);
                    ShowPayDialog();
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the speed tab and sets its icon and label to the selected purple, while the "my"
        /// tab goes back to gray.
        /// </summary>
        private void TabSpeed_Click(object sender, RoutedEventArgs e)
        {
            TabSelected(grid_tab1);

            Color purpleColor = Color.FromRgb(180, 89, 222);
            Color grayColor = Color.FromRgb(216, 216, 216);

            iv_tab3.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_tab3_nor.png"));
            lab_tab3.Foreground = new SolidColorBrush(grayColor);

            iv_tab1.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_tab1_sel.png"));
            lab_tab1.Foreground = new SolidColorBrush(purpleColor);
        }

        /// <summary>
        /// Besides switching visuals, opening this tab starts a user-info refresh unless one is
        /// already pending.
        /// </summary>
        private void TabMy_Click(object sender, RoutedEventArgs e)
        {
            TabSelected(grid_tab2);
            Color purpleColor = Color.FromRgb(180, 89, 222);
            Color grayColor = Color.FromRgb(216, 216, 216);

            iv_tab3.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_tab3_sel.png"));
            lab_tab3.Foreground = new SolidColorBrush(purpleColor);

            iv_tab1.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_tab1_nor.png"));
            lab_tab1.Foreground = new SolidColorBrush(grayColor);

            if (!isRefresh)
            {
                isRefresh = true;
                GetUserInfo();
            }
        }


        /// <summary>
        /// The button is disabled while the click is handled. The finally block re-enables it as
        /// soon as this method returns, and that includes the connect path, whose real work
        /// continues in GetUser's callback.
        /// </summary>
        private void ConnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                bt_conn.IsEnabled = false;
                // Disconnecting stops MyXHelper on a separate thread and shows the "busy" state
                // image, then the idle image after a 1.5 s delay.
                if (MyXHelper.isConnected)
                {
                    // 如果开关已经开启
                    new Thread(() =>
                    {
                        MyXHelper.Stop();
                    }).Start();
                    img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_03.png"));
                    img_conn_r1.Source = new BitmapImage(new Uri("pack://application:,,,/images/img_heng_disconnect.png"));
                    img_conn_r2.Source = new BitmapImage(new Uri("pack://application:,,,/images/img_shu_disconnect.png"));
                    AccelTools.Delay(1500);

                    //关闭
                    img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_01.png"));
                    bt_conn.IsEnabled = true;
                }
                else
                {
                    // Connecting first re-fetches the user so that BeginConnect checks up-to-date
                    // remaining time; the chain continues in UserSuccess or UserFailure.
                    ShowLoading("正在连接");
                    GetYourInfo();
                }
            }
            catch
            {
                img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_01.png"));
            }
            finally
            {
                bt_conn.IsEnabled = true;
            }
        }


        /// <summary>
        /// Constructs GetUser on a pool thread with this window as its callback; UserSuccess and
        /// UserFailure are this window's handlers for that interface.
        /// </summary>
        private async void GetYourInfo()
        {
            await Task.Run(() =>
            {
                new GetUser(this);
            });
        }


        /// <summary>
        /// The idle look: idle centre image and both rings on their disconnected images. Disconnect
        /// and the early exits of BeginConnect share it.
        /// </summary>
        private void ResetConnNormalState()
        {
            img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_01.png"));
            img_conn_r1.Source = new BitmapImage(new Uri("pack://application:,,,/images/img_heng_disconnect.png"));
            img_conn_r2.Source = new BitmapImage(new Uri("pack://application:,,,/images/img_shu_disconnect.png"));
        }

        /// <summary>
        /// Runs on the UI thread from UserSuccess. It refuses to connect when the remaining time is
        /// 0, and opens the line picker when no line is saved. If neither applies, it resolves the
        /// line address and starts the tunnel on a background thread.
        /// </summary>
        private void BeginConnect()
        {
            // With a null user the null-conditional gives null, which is not 0, so the expiry
            // check passes.
            if (AccelTools.User?.Value<long>("left_time") == 0)
            {
                bt_conn.IsEnabled = true;
                ResetConnNormalState();
                MessageBox.Show(this, "您的账号已过期，请充值后使用。", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (string.IsNullOrEmpty(MyConfig.UserSelectLine))
            {
                bt_conn.IsEnabled = true;
                ResetConnNormalState();
                ShowGridLine();
                return;
            }


            img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_03.png"));

            var select_line = MyConfig.UserSelectLine;
            // MyConfig.UserSelectLine holds encrypted JSON with line_id, line_ip, line_port and
            // line_name, written by BuildCurrentLine.
            Dictionary<string, string> line = JsonConvert.DeserializeObject<Dictionary<string, string>>(AccelTools.DecryptResult(select_line));

            string conn_ip = line?["line_ip"];
            string uuid = AccelTools.User?.Value<string>("testid");
            // A line address that is not an IP is treated as a host name and resolved. An empty
            // result aborts with a message and puts the button and centre image back to idle.
            if (!AccelTools.IsIp(conn_ip))
            {
                conn_ip = AccelTools.GetIp(conn_ip);
                if (string.IsNullOrEmpty(conn_ip))
                {
                    bt_conn.IsEnabled = true;
                    img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_01.png"));
                    MessageBox.Show(this, "未解析到线路，请尝试切换其他线路", "系统提升", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                    return;
                }
            }
            // A missing port string converts to 0 rather than throwing.
            int linePort = Convert.ToInt32(line?["line_port"]);
            // The tunnel starts on its own thread with the resolved IP, the port, the user's
            // "testid" and the same driver-mode flag that RefreshMode shows.
            new Thread(() =>
            {
                MyXHelper.Start(
                                   conn_ip,
                                       linePort, uuid, AccelTools.IsDriver()
                               );
                AccelTools.Delay(1500);
                // After a 1.5 s wait, the result is checked on the UI thread: connected shows the
                // connected images, and anything else runs Disconnect to clear the proxy and reset
                // the visuals.
                Dispatcher.BeginInvoke(() =>
                {
                    if (MyXHelper.isConnected)
                    {
                        img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_02.png"));
                        img_conn_r1.Source = new BitmapImage(new Uri("pack://application:,,,/images/img_heng_connected.png"));
                        img_conn_r2.Source = new BitmapImage(new Uri("pack://application:,,,/images/img_shu_connected.png"));
                    }
                    else
                    {
                        Disconnect();
                    }
                    bt_conn.IsEnabled = true;
                });
            }).Start();
        }


        /// <summary>
        /// Closing the window removes the tray icon and tears down the proxy and tunnel, so nothing
        /// is left running after the window goes.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            notifyIcon.Dispose();
            Disconnect();
        }

        private void Disconnect()
        {
            // The system proxy is cancelled even when MyXHelper reports no connection, which
            // covers a proxy left set by a failed start.
            MyTools.CancelSystemProxy();
            if (MyXHelper.isConnected)
            {
                new Thread(() =>
                {
                    MyXHelper.Stop();
                }).Start();
            }
            ResetConnNormalState();
            bt_conn.IsEnabled = true;
        }


        /// <summary>
        /// Loading fills the version label, loads the controls and network data, and starts the
        /// refresh timer.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.labVersion.Content = MyConfig.APP_VERSION_NAME;
            InitMyControls();

            StartTask();

            RotateTransform rotateTransform = new RotateTransform()
            {
                CenterX = 20,
                CenterY = 20
            };
            // Both loading spinners share one RotateTransform centred at (20, 20), so a single
            // 2-second animation turns them in step.
            img_pay_loading.RenderTransform = rotateTransform;
            img_loading.RenderTransform = rotateTransform;
            DoubleAnimation doubleAnimation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(2)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, doubleAnimation);
        }

        /// <summary>
        /// 开启计时器，每过3分钟执行一次
        /// </summary>
        private void StartTask()
        {
            // The timer exists only when a server config is on disk; otherwise no periodic refresh
            // happens. A server interval of 0 makes System.Timers.Timer throw on Interval, and the
            // empty catch leaves no timer.
            try
            {
                string serverData = AccelConfig.ReadConfig();
                if (serverData != null && serverData.Length > 0)
                {
                    JObject cfg = JObject.Parse(AccelTools.DecryptResult(serverData)).Value<JObject>("config");
                    // The default is 3 minutes, also when config has no user_info_interval. The
                    // server value is in seconds, e.g. 180 gives 180000 ms.
                    var interval = 3 * 60 * 1000; //默认3分钟当前用户信息
                    if (cfg != null)
                    {
                        interval = cfg.Value<int?>("user_info_interval") * 1000 ?? interval;
                    }
                    taskTimer = new System.Timers.Timer
                    {
                        Enabled = true,
                        Interval = interval
                    };
                    taskTimer.Elapsed += new System.Timers.ElapsedEventHandler(Time_Elapsed);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// 定时获取用户信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Elapsed fires on a thread-pool thread; that is safe here because GetUserInfo touches
            // no controls and the reply is marshalled in Success.
            GetUserInfo();
        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        private async void GetUserInfo()
        {
            // Sends the "user_info" request off the calling thread; the reply comes to Success or
            // Failure under that key.
            await Task.Run(() =>
            {
                new GGBHttp("user_info", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
            });
        }

        /// <summary>
        /// 展示线路选择界面
        /// </summary>
        private void ShowGridLine()
        {
            // Opens the line picker modally and passes this window to it.
            UILine view = new UILine(this) { Owner = this };
            view.ShowDialog();
        }

        /// <summary>
        /// Shows the saved line's name from the encrypted selection; no saved line leaves the label
        /// as it is, and a decrypt or parse error is swallowed.
        /// </summary>
        public void RefreshSelectLine()
        {
            var select_line = MyConfig.UserSelectLine;
            if (!string.IsNullOrEmpty(select_line))
            {
                try
                {
                    var line = JsonConvert.DeserializeObject<Dictionary<string, string>>(AccelTools.DecryptResult(select_line));
                    lab_line.Content = line?["line_name"];
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the mode label from two flags. For example, driver mode without global gives the
        /// app-mode text with the "foreign only" suffix, and the app-mode tag image is shown.
        /// </summary>
        public void RefreshMode()
        {
            var browserTag = new BitmapImage(new Uri("pack://application:,,,/images/ic_mode_tag1.png"));
            var appTag = new BitmapImage(new Uri("pack://application:,,,/images/ic_mode_tag2.png"));

            string globalTag;
            if (AccelTools.IsGlobal())
            {
                globalTag = "（全部加速）";
            }
            else
            {
                globalTag = "（仅加速国外）";
            }

            string modeTag;
            if (AccelTools.IsDriver())
            {
                img_mode.Source = appTag;
                modeTag = "应用模式";
            }
            else
            {
                img_mode.Source = browserTag;
                modeTag = "浏览器模式";
            }

            lab_mode.Content = string.Format("{0}{1}", modeTag, globalTag);
        }

        /// <summary>
        /// 添加默认数据到控件显示
        /// </summary>
        public void RefreshUserControls()
        {
            // A null user leaves every account control unchanged. The receive button is shown only
            // when "today_retime" is exactly the empty string; a missing (null) value hides it
            // like any other value.
            if (AccelTools.User != null)
            {
                //领取时长按钮是否显示
                if (AccelTools.User.Value<string>("today_retime") != "")
                {
                    grid_receive.Visibility = Visibility.Collapsed;
                }
                else
                {
                    grid_receive.Visibility = Visibility.Visible;
                }
                // A valid phone-number username means a full account (bind hidden, password shown
                // masked); anything else is shown as a temporary user with the bind option.
                var userName = AccelTools.User.Value<string>("username");
                if (AccelTools.IsValidChinesePhoneNumber(userName))
                {
                    //绑定帐号按钮是否显示
                    gridBind.Visibility = Visibility.Collapsed;
                    //设置密码按钮是否显示
                    gridPassword.Visibility = Visibility.Visible;
                    //密码显示区域是否显示
                    sp_password.Visibility = Visibility.Visible;
                    labMyPass.Content = "********";
                    // A "comment" value of 0 adds no suffix; any other value marks the account as
                    // having a bound invite code.
                    int comment = AccelTools.User.Value<int>("comment");
                    lab_account.Content = userName + (comment == 0 ? "" : "（已绑定邀请码）");

                    var eyeCol = new ImageBrush()
                    {
                        ImageSource = new BitmapImage(new Uri("pack://application:,,,/images/ic_eye_hide.png"))
                    };
                    btEye.Background = eyeCol;
                }
                else
                {
                    lab_account.Content = "临时用户";
                    sp_password.Visibility = Visibility.Collapsed;
                    gridBind.Visibility = Visibility.Visible;
                    gridPassword.Visibility = Visibility.Collapsed;
                }
                this.labMyCode.Content = "我的邀请码: " + AccelTools.User.Value<string>("id");
                // At zero remaining time an open tunnel is torn down, and the method returns
                // before the expiry-date label is written.
                if (AccelTools.User?.Value<long>("left_time") == 0)
                {
                    // 会员过期   关掉所有连接 
                    if (MyXHelper.isConnected)
                    {
                        Disconnect();
                    }
                    lab_tab_time.Content = "会员已到期";
                    return;
                }
                lab_tab_time.Content = string.Format("到期时间: {0}", AccelTools.User.Value<string>("vip_time_"));



            }
        }

        /// <summary>
        /// Saves a chosen line in two places: line_id in plain text through AppConfigHelper (used
        /// by ShowServers to find the line again) and the full record encrypted in
        /// MyConfig.UserSelectLine (used by BeginConnect and RefreshSelectLine).
        /// </summary>
        private void BuildCurrentLine(LineInfo lineInfo)
        {
            this.lab_line.Content = lineInfo.LineName;
            string select_line = JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                { "line_id", lineInfo?.LineId },
                { "line_ip", lineInfo?.LineIp },
                { "line_port", lineInfo?.LinePort },
                { "line_name", lineInfo?.LineName }
            });
            AppConfigHelper.SetVal("line_id", lineInfo?.LineId);
            MyConfig.UserSelectLine = AccelTools.Encrypt2String(select_line);
        }
        /// <summary>
        /// Runs on the UI thread and turns the line-list JSON into LineInfo entries, each using
        /// only the first entry of its ip_list. It ends at the first line whose id matches the
        /// saved line_id and makes that line current. If none matches and no line is saved, a
        /// random entry is picked.
        /// </summary>
        private void ShowServers(string result)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // An empty saved id switches the loop to collecting only lines whose title
                // contains "香港".
                var user_line_id = AppConfigHelper.GetVal("line_id", "");

                try
                {
                    HideLoading();
                    Random random = new Random();
                    JArray array = JArray.Parse(result);
                    List<LineInfo> list = new();
                    for (int i = 0; i < array.Count; i++)
                    {
                        JObject line = array[i].Value<JObject>();
                        var title = line.Value<string>("title");
                        // A line with an empty ip_list is skipped, so the scan goes on.
                        if (!(line.Value<JArray>("ip_list")?.Count > 0)) continue;
                        if (user_line_id == "")
                        {
                            if (!title.Contains("香港"))
                            {
                                continue;
                            }
                            JObject ipItem = line.Value<JArray>("ip_list")[0].Value<JObject>();
                            // The delay label is random, 12 to 15 inclusive because the upper
                            // bound is exclusive. For example, 13 gives "延时 13.0ms".
                            int num = random.Next(12, 16);
                            LineInfo lineInfo = new()
                            {
                                LineDelay = "延时 " + num.ToString() + ".0ms",
                                LineIp = ipItem.Value<string>("ip"),
                                LineName = title,
                                LinePort = ipItem.Value<string>("port"),
                                LineId = line.Value<string>("id"),
                            };
                            list.Add(lineInfo);
                            // Here user_line_id is empty, so this continues for every line whose
                            // id is not itself the empty string, and the branch ends up collecting
                            // candidates for the random pick below.
                            if (!user_line_id.Equals(line.Value<string>("id")))
                            {
                                continue;
                            }
                            BuildCurrentLine(lineInfo);
                            return;
                        }
                        // With a saved id, every line that has addresses is collected, and the
                        // first one whose id matches ends the scan.
                        JObject ipItem2 = line.Value<JArray>("ip_list")[0].Value<JObject>();
                        int num2 = random.Next(12, 16);
                        LineInfo lineInfo2 = new()
                        {
                            LineDelay = "延时 " + num2.ToString() + ".0ms",
                            LineIp = ipItem2.Value<string>("ip"),
                            LineName = title,
                            LinePort = ipItem2.Value<string>("port"),
                            LineId = line.Value<string>("id"),
                        };
                        list.Add(lineInfo2);
                        // A match rebuilds the stored selection from fresh server data, so a
                        // changed IP or port for the same line id is picked up.
                        if (user_line_id.Equals(line.Value<string>("id")))
                        {
                            BuildCurrentLine(lineInfo2);
                            return;
                        }
                    }

                    // 本地配置列表为空时调用
                    if (list.Count > 0 && string.IsNullOrEmpty(MyConfig.UserSelectLine))
                    {
                        // The random pick runs only when nothing is stored yet; an existing
                        // selection whose id no longer appears in the list is kept.
                        Random random_line = new Random();
                        var t_line = list[random_line.Next(list.Count)];
                        BuildCurrentLine(t_line);
                    }


                }
                catch (Exception ex)
                {

                }
            });

        }


        /// <summary>
        /// Each key is tested on its own. A failed claim still collapses the receive button and
        /// refreshes the user, and a failed user refresh closes the payment overlay. A failed line
        /// list only hides the loading overlay.
        /// </summary>
        public void Failure(string key, string error)
        {
            if (key.Equals("today_retime"))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    this.grid_receive.Visibility = Visibility.Collapsed;
                    GetUserInfo();
                    MessageBox.Show(this, error, "系统提示!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            if (key.Equals("user_info"))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();

                    gridPay.Visibility = Visibility.Hidden;
                    isRefresh = false;
                    if (showUserResultDialog)
                    {
                        MessageBox.Show(this, "用户信息获取失败，请关闭软件重新登录", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Error);
                        showUserResultDialog = false;
                    }
                });
            }

            if (key.Equals("line_list"))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                });
            }

        }

        /// <summary>
        /// Called from the request threads. Only the "user_info" store and the "notice" parsing
        /// happen on the calling thread; all control updates go through Dispatcher.BeginInvoke.
        /// </summary>
        public void Success(string key, string result)
        {
            if (key.Equals("today_retime"))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    this.grid_receive.Visibility = Visibility.Collapsed;
                    GetUserInfo();
                    MessageBox.Show(this, "领取成功，您的使用时长已刷新", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
            if (key.Equals("user_info"))
            {
                // The user is stored before dispatching, so RefreshUserControls, queued next,
                // already reads the new data.
                AccelTools.SetUser(result);
                Dispatcher.BeginInvoke(() =>
                {
                    RefreshUserControls();
                    HideLoading();

                    gridPay.Visibility = Visibility.Hidden;
                    isRefresh = false;
                    if (showUserResultDialog)
                    {
                        MessageBox.Show(this, "用户信息已刷新 如遇到支付后时间\n还未更新 请稍等几分钟后再刷新\n还未到账的请在工作时间联系客服。", "温馨提示!", MessageBoxButton.OK, MessageBoxImage.Information);
                        showUserResultDialog = false;
                    }
                });
            }
            if (key.Equals("notice"))
            {


                string tips = string.Empty;
                // This parse runs on the calling thread, outside any try, so a malformed notice
                // reply throws into the request code instead of reaching the Dispatcher.
                var desc = JObject.Parse(result);
                if (desc != null)
                {
                    tips = desc.Value<string>("notice");
                }
                Dispatcher.BeginInvoke(() =>
                {
                    if (!string.IsNullOrEmpty(tips))
                    {
                        lab_notice.Content = tips;
                    }
                    // Scrolling starts even when the notice is empty, measuring whatever text the
                    // label already holds.
                    StartScroll(sv);
                });
            }

            if (key.Equals("line_list"))
            {
                ShowServers(result);
            }
        }

        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The overlay text is set on every call, and it stays visible until some reply or early
        /// exit calls HideLoading.
        /// </summary>
        private void ShowLoading(string toast)
        {
            gridLoading.Visibility = Visibility.Visible;
            lab_loading.Content = toast;
        }

        /// <summary>
        /// 监听窗口最小化等事件
        /// </summary>
        private void Window_StateChanged(object sender, EventArgs e)
        {
            // Minimizing drops the window from the taskbar and keeps the tray icon visible, so the
            // tray double-click in the constructor is the way back.
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                // 隐藏窗口，使其不显示在任务栏
                this.ShowInTaskbar = false;
                notifyIcon.Visible = true;
            }
        }

        /// <summary>
        /// The user fetched by GetUser is shown first, and only then does BeginConnect run its
        /// expiry and line checks, all on the UI thread.
        /// </summary>
        public void UserSuccess(string result)
        {
            Dispatcher.BeginInvoke(() =>
            {
                RefreshUserControls();
                HideLoading();
                BeginConnect();
            });
        }

        /// <summary>
        /// A failed fetch aborts the connect attempt: the loading overlay closes, the button comes
        /// back, and the centre image returns to idle.
        /// </summary>
        public void UserFailure(string error)
        {
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                this.bt_conn.IsEnabled = true;
                img_conn_state.Source = new BitmapImage(new Uri("pack://application:,,,/images/jiasu_01.png"));
                MessageBox.Show(this, "您的信息未获取成功 请重试", "温馨提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }
    }
}
