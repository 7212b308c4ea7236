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
    public partial class UIInviteCode : Window, ICallBack
    {
        /// <summary>
        /// Binds a friend's invite code (the friend's user id) to this account, once. GGBHttp
        /// reports each request by its key to Success or Failure.
        /// </summary>
        private UIMain caller = null;
        public UIInviteCode(UIMain _caller)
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
        /// The box gets the orange border and its placeholder hides while it has focus.
        /// </summary>
        private void TextBoxFocus(object sender, EventArgs e)
        {
            codeHintLab.Visibility = Visibility.Hidden;
            border1.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FD9100"));
        }
        /// <summary>
        /// The placeholder comes back only if the box is left empty.
        /// </summary>
        private void TextBoxLostFocus(object sender, EventArgs e)
        {
            border1.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D8D8D8"));
            if (string.IsNullOrEmpty(tb_code.Text))
            {
                codeHintLab.Visibility = Visibility.Visible;
            }
        }
        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(tb_code.Text))
            {
                MessageBox.Show(this, "请输入好友邀请码", "错误操作!", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The overlay covers the form until Success or Failure hides it.
            ShowLoading("正在提交");
            var dict = new Dictionary<string, object>()
            {
                {"code", tb_code.Text}
            };
            await Task.Run(() =>
            {
                new GGBHttp("invite_code", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL,
                MyConfig.APP_VERSION_CODE, dict, this).HostAsyncRequest();
            });
        }
        private void DoneSubmit()
        {
            caller.RefreshUserControls();
            MessageBox.Show(this, "好友邀请码添加成功，点击确定返回到主界面", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        /// <summary>
        /// As in UIPassword, a successful invite_code starts a user_info reload, and only the
        /// result of that reload finishes the flow.
        /// </summary>
        public void Success(string key, string result)
        {
            if (key.Equals("invite_code"))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    new GGBHttp("user_info", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL,
                    MyConfig.APP_VERSION_CODE, null, this).HostAsyncRequest();
                });
            }
            if (key.Equals("user_info"))
            {
                HideLoading();
                AccelConfig.SaveUserConfig(AccelTools.Encrypt2String(result));
                AccelTools.SetUser();
                DoneSubmit();
            }
        }

        public void Failure(string key, string error)
        {
            // On failure the dialog stays open with the entered code, so the user can retry.
            if (key.Equals("invite_code"))
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    MessageBox.Show(this, error, "系统错误!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            // A failed reload still completes the flow, because the code itself was accepted.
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
