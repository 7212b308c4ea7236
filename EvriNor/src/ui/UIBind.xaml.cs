using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxlaNia;
using IxlaNia.http;

namespace EvriNor.ui
{
    public partial class UIBind : Window, ICallBack
    {
        /// <summary>
        /// Binds a phone number and password to a temporary account. GGBHttp reports each request
        /// by its key to Success or Failure.
        /// </summary>
        private UIMain caller = null;
        public UIBind(UIMain _caller)
        {
            InitializeComponent();
            caller = _caller;
        }
        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;
        }
        private void ShowLoading(string toast)
        {
            gridLoading.Visibility = Visibility.Visible;
            lab_loading.Content = toast;
        }
        /// <summary>
        /// The focused box gets the orange border and the other goes grey. Its placeholder hides
        /// while it has focus.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush bright = new SolidColorBrush(Colors.Orange);
            SolidColorBrush grayer = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#35496f"));
            if (sender == tb_account)
            {
                accountHintLab.Visibility = Visibility.Hidden;
                border1.BorderBrush = bright;
                border2.BorderBrush = grayer;
            }
            if (sender == tb_password)
            {
                passHintLab.Visibility = Visibility.Hidden;
                border1.BorderBrush = grayer;
                border2.BorderBrush = bright;
            }
        }
        /// <summary>
        /// The placeholder comes back only if the box being left is still empty.
        /// </summary>
        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            if (sender == tb_account && string.IsNullOrEmpty(tb_account.Text))
            {
                accountHintLab.Visibility = Visibility.Visible;
            }
            if (sender == tb_password && string.IsNullOrEmpty(tb_password.Password))
            {
                passHintLab.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// The same checks as the login form: a number, a valid phone number, then a password.
        /// </summary>
        private bool CheckInput()
        {
            if (string.IsNullOrEmpty(tb_account.Text))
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
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (CheckInput())
            {
                // The overlay covers the form until Success or Failure hides it.
                ShowLoading("正在提交");
                var dict = new Dictionary<string, object>()
                {
                    {"username", tb_account.Text},
                    {"password", tb_password.Password}
                };
                await Task.Run(() =>
                {
                    new GGBHttp("bind", tools.MyConfig.APP_BRAND, tools.MyConfig.APP_CHANNEL,
                    tools.MyConfig.APP_VERSION_CODE, dict, this).HostAsyncRequest();
                });
            }
        }
        private void DoneSubmit()
        {
            caller.RefreshUserControls();
            MessageBox.Show(this, "账号绑定成功，点击确定返回到主界面", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        /// <summary>
        /// As in UIPassword, a successful bind starts a user_info reload, and only the result of
        /// that reload finishes the flow.
        /// </summary>
        public void Success(string key, string result)
        {
            if (key.Equals("bind"))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    // The account is a phone account now, so the splash's AutoLogin logs in with
                    // these instead of the device's temporary account.
                    AppConfigHelper.SetVal("uname", AccelTools.Encrypt2String(tb_account.Text));
                    AppConfigHelper.SetVal("upass", AccelTools.Encrypt2String(tb_password.Password));
                    new GGBHttp("user_info", tools.MyConfig.APP_BRAND, tools.MyConfig.APP_CHANNEL,
                    tools.MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
                });
            }
            if (key.Equals("user_info"))
            {
                HideLoading();
                AccelTools.SetUser(result);
                DoneSubmit();
            }
        }

        public void Failure(string key, string error)
        {
            // On failure the dialog stays open with the entered values, so the user can retry.
            if (key.Equals("bind"))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    MessageBox.Show(this, error, "系统错误!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            // A failed reload still completes the flow, because the bind itself already succeeded.
            if (key.Equals("user_info"))
            {
                HideLoading();
                DoneSubmit();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The centre 20,20 is the middle of the 40x40 img_loading, so it spins in place, one
            // turn every 2 seconds.
            RotateTransform rotate = new RotateTransform
            {
                CenterX = 20,
                CenterY = 20
            };
            img_loading.RenderTransform = rotate;
            DoubleAnimation rotateAnimation = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(2));
            rotateAnimation.RepeatBehavior = RepeatBehavior.Forever;
            rotate.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);
        }
    }
}
