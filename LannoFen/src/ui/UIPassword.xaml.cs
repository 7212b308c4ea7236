/*
 * Changes the user's password in two server steps. Submit_Click checks the three boxes and sends
 * "change_password" with the old and new password. When that succeeds, Success sends "user_info"
 * with this window as callback again. The fresh user data is saved in encrypted form and reloaded
 * into AccelTools.User, then DoneSubmit refreshes the main window and closes. If "change_password"
 * fails, the error is shown and the window stays open. If "user_info" fails, the change still
 * counts as done.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxlaNia;
using IxlaNia.http;

namespace LannoFen.ui
{
    public partial class UIPassword : Window, ICallBack
    {
        /// <summary>
        /// Main window whose user display is refreshed once the change completes.
        /// </summary>
        private UIMain caller = null;
        public UIPassword(UIMain _caller)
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
        /// The focused box's border turns orange (#FD9100) and the other two grey (#D8D8D8); its
        /// hint label hides.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            SolidColorBrush bright = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FD9100"));
            SolidColorBrush grayer = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D8D8D8"));
            if (sender == tb_password1)
            {
                passHintLab1.Visibility = Visibility.Hidden;
                border1.BorderBrush = bright;
                border2.BorderBrush = grayer;
                border3.BorderBrush = grayer;
            }
            if (sender == tb_password2)
            {
                passHintLab2.Visibility = Visibility.Hidden;
                border1.BorderBrush = grayer;
                border2.BorderBrush = bright;
                border3.BorderBrush = grayer;
            }
            if (sender == tb_password3)
            {
                passHintLab3.Visibility = Visibility.Hidden;
                border1.BorderBrush = grayer;
                border2.BorderBrush = grayer;
                border3.BorderBrush = bright;
            }
        }
        /// <summary>
        /// A hint label comes back only when its box loses focus while still empty.
        /// </summary>
        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            if (sender == tb_password1 && string.IsNullOrEmpty(tb_password1.Password))
            {
                passHintLab1.Visibility = Visibility.Visible;
            }
            if (sender == tb_password2 && string.IsNullOrEmpty(tb_password2.Password))
            {
                passHintLab2.Visibility = Visibility.Visible;
            }
            if (sender == tb_password3 && string.IsNullOrEmpty(tb_password3.Password))
            {
                passHintLab3.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Checks run in box order, and the first failure shows its message and stops. The two new
        /// entries must match exactly, case included.
        /// </summary>
        private bool CheckInput()
        {
            if (string.IsNullOrEmpty(tb_password1.Password))
            {
                MessageBox.Show(this, "原始密码未输入", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (string.IsNullOrEmpty(tb_password2.Password))
            {
                MessageBox.Show(this, "输入新密码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (string.IsNullOrEmpty(tb_password3.Password))
            {
                MessageBox.Show(this, "再次输入新密码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            if (!string.Equals(tb_password2.Password, tb_password3.Password))
            {
                MessageBox.Show(this, "新密码输入不一致", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            return true;
        }
        /// <summary>
        /// The spinner stays visible until HideLoading runs from a callback.
        /// </summary>
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (CheckInput())
            {
                ShowLoading("正在提交");
                string oldPwd = tb_password1.Password;
                // Only the second box is sent, since CheckInput has already made the third equal
                // to it.
                string newPwd = tb_password2.Password;
                var dict = new Dictionary<string, object>()
                {
                    {"password_new",newPwd},
                    {"password_old",oldPwd}
                };
                await Task.Run(() =>
                {
                    new GGBHttp("change_password", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL,
                    MyConfig.APP_VERSION_CODE, dict, this).HostAsyncRequest();
                });
            }
        }
        private void DoneSubmit()
        {
            // Set after SetUser has reloaded User, so the in-memory password is the new one
            // whatever user_info returned.
            AccelTools.User["password"] = tb_password2.Password;
            caller.RefreshUserControls();
            if (MessageBox.Show(this, "密码修改成功，点击确定返回到主界面", "系统提升", MessageBoxButton.OK, MessageBoxImage.Information) == MessageBoxResult.OK)
            {
                Close();
            }
            else
                Close();
        }
        public void Success(string key, string result)
        {
            if (key.Equals("change_password"))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    // The second request has no parameters and the same key-based callbacks, which
                    // tell it apart by "user_info".
                    new GGBHttp("user_info", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL,
                    MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
                });
            }
            if (key.Equals("user_info"))
            {
                HideLoading();
                // Saved in the same encrypted form that login uses, so a restart loads the
                // refreshed user.
                AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
                AccelTools.SetUser();
                DoneSubmit();
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("change_password"))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    MessageBox.Show(this, error, "系统错误!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            // The password has already changed on the server, so a failed refresh still finishes
            // the change with the old stored user data.
            if (key.Equals("user_info"))
            {
                HideLoading();
                DoneSubmit();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The loading icon spins about the point (20,20), one turn every 2 seconds, without
            // end.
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
