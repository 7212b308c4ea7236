/*
 * Runs the invite-login dialog: it checks a phone-number account and a password, sends them as a
 * "login" request, and returns the outcome to the main window. Login_Click starts the request off
 * the UI thread and passes this window as the callback, and Success or Failure later arrive keyed
 * by "login". Both marshal to the window's thread, hide the loading overlay and re-enable the
 * button. On success DoneLogin stores the user, saves the encrypted credentials, refreshes the
 * caller and closes the dialog. The focus handlers keep the account placeholder and the password
 * hint label in step with CheckInput.
 */
using EvriNor.tools;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxlaNia;
using IxlaNia.http;

namespace EvriNor.ui
{
    /// <summary>
    /// UIInviteLogin.xaml 的交互逻辑
    /// </summary>
    public partial class UIInviteLogin : Window, ICallBack
    {
        /// <summary>
        /// Used only after a successful login, and the null-conditional call there lets a null
        /// caller pass.
        /// </summary>
        private UIMain caller;
        public UIInviteLogin(UIMain _caller)
        {
            InitializeComponent();
            caller = _caller;
        }

        /// <summary>
        /// One handler serves both boxes: it turns the focused box's border orange and sets the
        /// other back to the normal colour.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush focusColor = new SolidColorBrush(Colors.Orange);
            SolidColorBrush normalColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35496f"));
            if (sender == tb_account)
            {
                // The placeholder is stored in Text itself, so this literal must stay identical to
                // the XAML default, TextBoxLostFocus and CheckInput.
                if (tb_account.Text.Equals("请输入手机号码"))
                {
                    tb_account.Text = "";
                }
                border1.BorderBrush = focusColor;
                border2.BorderBrush = normalColor;
            }
            if (sender == tb_password)
            {
                // A PasswordBox cannot show placeholder text, so a separate label acts as the
                // hint; TextBoxLostFocus shows it again only while the password is empty.
                passHintLab.Visibility = Visibility.Hidden;
                border1.BorderBrush = normalColor;
                border2.BorderBrush = focusColor;
            }
        }

        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            if (sender == tb_account)
            {
                // Putting the placeholder back makes CheckInput read an untouched box as an empty
                // account.
                if (string.IsNullOrEmpty(tb_account.Text))
                {
                    tb_account.Text = "请输入手机号码";
                }
            }
            if (sender == tb_password)
            {
                if (string.IsNullOrEmpty(tb_password.Password))
                {
                    passHintLab.Visibility = Visibility.Visible;
                }
            }

        }

        /// <summary>
        /// Checks run in order and stop at the first failure, each with its own message box: empty
        /// or placeholder account, then the phone format from AccelTools.IsValidChinesePhoneNumber,
        /// then an empty password; true means all three passed.
        /// </summary>
        private bool CheckInput()
        {
            if (string.IsNullOrEmpty(tb_account.Text) || tb_account.Text.Equals("请输入手机号码"))
            {
                MessageBox.Show(this, "请输入您的账号", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (!AccelTools.IsValidChinesePhoneNumber(tb_account.Text))
            {
                MessageBox.Show(this, "请输入有效手机号码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (string.IsNullOrEmpty(tb_password.Password))
            {
                MessageBox.Show(this, "请输入您的密码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

            return true;
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            if (CheckInput())
            {
                ShowLoading("登录中");
                // The button stays disabled until HideLoading runs from Success or Failure, so a
                // second click cannot send another request while one is pending.
                bt_login.IsEnabled = false;
                string username = tb_account.Text;
                string password = tb_password.Password;
                Dictionary<string, object> dict = new Dictionary<string, object>()
                {
                    {"username", username},
                    {"password",password}
                };

                // The awaited task carries no result: the response comes back through this
                // window's Success or Failure, matched by the "login" key.
                await Task.Run(() =>
                {
                    new GGBHttp("login", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE,
                        dict, this).HostAsyncRequest();
                });
            }
        }

        /// <summary>
        /// AccelTools.SetUser parses the response, and a null User afterwards means parsing failed,
        /// so the dialog stays open with an error.
        /// </summary>
        private void DoneLogin(string result)
        {
            AccelTools.SetUser(result);
            if (AccelTools.User != null)
            {
                // Saved as UILogin saves them, so the next start logs in with this account.
                AppConfigHelper.SetVal("uname", AccelTools.Encrypt2String(AccelTools.User.Value<string>("username")));
                AppConfigHelper.SetVal("upass", AccelTools.Encrypt2String(AccelTools.User.Value<string>("password")));
                // The main window is refreshed before this dialog closes, so it shows the
                // logged-in user at once.
                caller?.RefreshUserControls();
                this.Close();
            }
            else
            {
                MessageBox.Show(this, "用户信息解析错误，无法进入主界面", "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Keys other than "login" are ignored; BeginInvoke moves the UI work onto the window's
        /// thread, whatever thread reports the result.
        /// </summary>
        public void Success(string key, string result)
        {
            if (key.Equals("login"))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    DoneLogin(result);
                });
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("login"))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    // The error text is shown exactly as the callback passed it.
                    MessageBox.Show(this, error, "登录失败!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        /// <summary>
        /// Re-enabling the button here undoes the disable in Login_Click; ShowLoading only shows
        /// the overlay and its text.
        /// </summary>
        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;
            bt_login.IsEnabled = true;
        }

        private void ShowLoading(string toast)
        {
            gridLoading.Visibility = Visibility.Visible;
            lab_loading.Content = toast;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Sets the spinner turning about the point (20,20), one full turn every 2 seconds,
            // repeating until the window goes away.
            Dispatcher.BeginInvoke(() =>
            {
                RotateTransform logoTransform = new RotateTransform()
                {
                    CenterX = 20,
                    CenterY = 20
                };
                img_loading.RenderTransform = logoTransform;
                DoubleAnimation animation = new DoubleAnimation(0, 360, new System.Windows.Duration(TimeSpan.FromSeconds(2)))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                logoTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
            });
        }
    }
}
