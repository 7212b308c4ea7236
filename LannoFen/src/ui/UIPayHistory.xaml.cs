/*
 * Displays the records returned by the "pay_history" request. A spinning image shows while
 * loading. Window_Loaded sends the request with this window as its callback, and the answer
 * arrives in Success or Failure. Both callbacks act only on that key, queue their work on the
 * window's dispatcher and hide the loading grid first, so the spinner goes away whatever the
 * outcome. Records fill the list, an empty result shows the empty grid, and a parse error or a
 * failure opens an error dialog.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxlaNia.http;

namespace LannoFen.ui
{
    /// <summary>
    /// UIPayHistory.xaml 的交互逻辑
    /// </summary>
    public partial class UIPayHistory : Window, ICallBack
    {
        public UIPayHistory()
        {
            InitializeComponent();
            // Rotates about (10,10) in the image's own coordinates, one full turn every 3 seconds,
            // repeated forever.
            RotateTransform logoTransform = new RotateTransform()
            {
                CenterX = 10,
                CenterY = 10
            };
            iv_loading.RenderTransform = logoTransform;
            DoubleAnimation animation = new DoubleAnimation(0, 360, new System.Windows.Duration(TimeSpan.FromSeconds(3)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            logoTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Task.Run keeps the request off the UI thread. The result is not read from the await;
            // it is handed to Success or Failure, because the window passes itself as the
            // callback. No parameters are sent.
            await Task.Run(() =>
            {
                new GGBHttp("pay_history", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE,
                      null, this).HostAsyncRequest();
            });
        }

        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;
        }

        public void Success(string key, string result)
        {
            if (key.Equals("pay_history"))
            {
                // BeginInvoke runs the body on the thread that owns the window, which is the only
                // thread allowed to touch its controls.
                Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    try
                    {
                        // data is a JSON array of PayedHistoryBean fields; no data at all counts
                        // as an empty list.
                        var list = JsonConvert.DeserializeObject<List<PayedHistoryBean>>(result);
                        if (list == null || list.Count == 0)
                        {
                            gridEmpty.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            PayHistoryList.ItemsSource = list;
                        }
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(this, "充值记录加载异常，请返回重试:\n" + e.ToString(), "加载错误!", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                });
            }
        }

        public void Failure(string key, string error)
        {
            if (key.Equals("pay_history"))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    MessageBox.Show(this, error, "加载错误!", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }
    }
}
