/*
 * Lets the user pick two independent settings, browser versus driver mode and global versus
 * partial mode, and shows each choice with radio-style images. When the window loads, the images
 * are set from AccelTools.IsGlobal and AccelTools.IsDriver. A click writes the chosen value to app
 * config as "0" or "1" and then updates that group's images. Switching is refused while the
 * caller's connect button is disabled or while a connection is active. Closing the window makes
 * the caller refresh its mode display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace EvriNor.ui
{
    public partial class UIMode : Window
    {
        /// <summary>
        /// Main window that owns this dialog: Mode_Click reads its connect button state, and
        /// Window_Closed calls its RefreshMode.
        /// </summary>
        private UIMain caller = null;
        public UIMode(UIMain _caller)
        {
            InitializeComponent();
            caller = _caller;
        }
        /// <summary>
        /// Shared by all four mode buttons: the sender's identity decides which setting is written,
        /// and only after both guards pass.
        /// </summary>
        private void Mode_Click(object sender, RoutedEventArgs e)
        {
            // A disabled connect button is treated as a connect or disconnect still in progress.
            if (!caller.bt_conn.IsEnabled)
            {
                MessageBox.Show(this, "连接中或断开中无法切换模式", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (tools.MyXHelper.isConnected)
            {
                MessageBox.Show(this, "请断开当前连接再切换模式", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (sender == bt_mode_browser)
            {
                IxlaNia.AppConfigHelper.SetVal("isDriver", "0");
                ResetDriverMode(img_mode_browser);
            }
            if (sender == bt_mode_driver)
            {
                // Driver mode is refused when the OS version string starts with "6.", so no config
                // is written and the images stay as they were.
                if (Environment.OSVersion.Version.ToString().StartsWith("6."))
                {
                    MessageBox.Show(this, "当前系统暂不支持应用模式，请等待后续版本", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                    return;
                }
                IxlaNia.AppConfigHelper.SetVal("isDriver", "1");
                ResetDriverMode(img_mode_driver);
            }
            if (sender == bt_mode_global)
            {
                IxlaNia.AppConfigHelper.SetVal("isGlobal", "1");
                ResetGlobalMode(img_mode_global);
            }
            if (sender == bt_mode_part)
            {
                IxlaNia.AppConfigHelper.SetVal("isGlobal", "0");
                ResetGlobalMode(img_mode_part);
            }
        }
        /// <summary>
        /// Clears both driver-group images before marking the target, so exactly one shows as
        /// selected. Marking first would let the clear undo it.
        /// </summary>
        private void ResetDriverMode(Image target)
        {
            img_mode_browser.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_nor.png"));
            img_mode_driver.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_nor.png"));
            target.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_sel.png"));
        }
        private void ResetGlobalMode(Image target)
        {
            img_mode_global.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_nor.png"));
            img_mode_part.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_nor.png"));
            target.Source = new BitmapImage(new Uri("pack://application:,,,/images/ic_radio_sel.png"));
        }
        /// <summary>
        /// Initial selection comes from AccelTools rather than from this window's own state.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (IxlaNia.http.AccelTools.IsGlobal())
            {
                ResetGlobalMode(img_mode_global);
            }
            else
            {
                ResetGlobalMode(img_mode_part);
            }
            if (IxlaNia.http.AccelTools.IsDriver())
            {
                ResetDriverMode(img_mode_driver);
            }
            else
            {
                ResetDriverMode(img_mode_browser);
            }
        }

        /// <summary>
        /// Lets the main window pick up any setting changed here.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            caller.RefreshMode();
        }
    }
}
