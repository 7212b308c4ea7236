using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxlaNia;
using IxlaNia.http;

namespace LannoFen.ui
{
    /// <summary>
    /// UILogin.xaml 的交互逻辑
    /// </summary>
    public partial class UILogin : Window, ICallBack
    {
        /// <summary>
        /// Login window, opened by the start and by logout. A phone number logs in with its
        /// password, a visitor with the device's temporary account.
        /// </summary>
        public UILogin()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Moves the orange underline to the field that got focus and puts the other back to
        /// #D8D8D8. For the account box, it also clears the placeholder.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush focusColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FD9100"));
            SolidColorBrush normalColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D8D8D8"));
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
                passHintLab.Visibility = Visibility.Hidden;
                border1.BorderBrush = normalColor;
                border2.BorderBrush = focusColor;
            }
        }

        /// <summary>
        /// The hint comes back only when the field was left empty, so typed input is never
        /// overwritten.
        /// </summary>
        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            if (sender == tb_account)
            {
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

        private bool CheckInput()
        {
            // The placeholder is the box's own text, so it has to be treated as no input here.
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

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            if (CheckInput())
            {
                SendLogin(new Dictionary<string, object>()
                {
                    {"username", tb_account.Text},
                    {"password", tb_password.Password}
                });
            }
        }

        private void Visitor_Click(object sender, RoutedEventArgs e)
        {
            // With no parameters the server logs in the device's temporary account by its macid.
            SendLogin(null);
        }

        private async void SendLogin(Dictionary<string, object> dict)
        {
            ShowLoading("登录中");
            // The buttons stay disabled until HideLoading runs from Success or Failure, so a
            // second login cannot be sent while one is pending.
            bt_login.IsEnabled = false;
            bt_visitor.IsEnabled = false;
            await Task.Run(() =>
            {
                new GGBHttp("login", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE,
                    dict, this).HostAsyncRequest();
            });
        }

        private void DoneLogin(string result)
        {
            // The user is saved as UIMain keeps it; the next start opens UIMain with it until
            // logout clears it.
            AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
            AccelTools.SetUser();
            if (AccelTools.User != null)
            {
                // The main window becomes MainWindow and is shown before this one closes, so the
                // application keeps an open window.
                var main = new UIMain();
                Application.Current.MainWindow = main;
                main.Show();
                Close();
            }
            else
            {
                MessageBox.Show(this, "用户信息解析错误，无法进入主界面", "Error!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public void Success(string key, string result)
        {
            if (key.Equals("login"))
            {
                // Callbacks come from the request's worker thread, so all control access is
                // marshalled to the dispatcher.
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
                    MessageBox.Show(this, error, "登录失败!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;
            bt_login.IsEnabled = true;
            bt_visitor.IsEnabled = true;
        }

        private void ShowLoading(string toast)
        {
            gridLoading.Visibility = Visibility.Visible;
            lab_loading.Content = toast;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A centre of 20,20 is half of the 40x40 image, so it spins in place, one full turn
            // every two seconds.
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
        }
    }
}
