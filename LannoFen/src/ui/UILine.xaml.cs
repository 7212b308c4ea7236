/*
 * Shows the server's line list and stores the line the user picks. LoadLine sends a "line_list"
 * request on a pool thread with this window as callback. Success saves the reply in the static
 * lineSource; Success and Failure both call ReadLine, which moves to the UI thread. ShowLine turns
 * the JSON array into LineInfo rows and preselects the line held in the stored "select_line"
 * value. A click or double-click saves the chosen line in encrypted form, but only while the main
 * window is neither busy nor connected. Closing the window tells the main window to refresh.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using IxlaNia;
using IxlaNia.http;

namespace LannoFen.ui
{
    /// <summary>
    /// UILine.xaml 的交互逻辑
    /// </summary>
    public partial class UILine : Window, ICallBack
    {
        /// <summary>
        /// The last line list received, held only in memory, so it is lost when the process exits.
        /// </summary>
        private static string lineSource = "";
        /// <summary>
        /// Main window: its bt_conn.IsEnabled and proxyState decide whether a pick is allowed, and
        /// it is told to refresh when this window closes.
        /// </summary>
        private UIMain caller;
        /// <summary>
        /// Index of the stored or last chosen line in the current list, or -1 when there is none;
        /// used to put the selection back when a pick is refused.
        /// </summary>
        private int curLineIndex = -1;
        public UILine(UIMain _caller)
        {
            InitializeComponent();
            caller = _caller;
            // The loading icon spins about the point (10,10), one turn every 3 seconds, until the
            // window goes away.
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

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Passing true also delivers MouseDown events that the list's own item handling has
            // already marked handled, so SelectItemLineClick runs on clicks over items.
            LineInfoList.AddHandler(ListBox.MouseDownEvent, new MouseButtonEventHandler(SelectItemLineClick), true);
            LoadLine();
        }

        private void Reload_Click(object sender, RoutedEventArgs e)
        {
            LoadLine();
        }

        private void SelectItemLineClick(object sender, RoutedEventArgs e)
        {
            // A disabled connect button means a connect or disconnect is in progress, so nothing
            // is stored.
            if (caller.bt_conn.IsEnabled == false)
            {
                MessageBox.Show(this, "连接中或断开中无法切换模式", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (caller.proxyState)
            {
                MessageBox.Show(this, "请断开当前连接再选择线路", "系统提示!", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Puts the visible selection back on the stored line, so the list does not show a
                // line that was never saved.
                if (curLineIndex >= 0)
                {
                    LineInfoList.SelectedIndex = curLineIndex;
                }
                return;
            }
            SelectLine_Click();
            return;
        }

        /// <summary>
        /// Each call sends a new request. The result arrives later through Success or Failure,
        /// which hide the spinner by way of ReadLine.
        /// </summary>
        private async void LoadLine()
        {
            gridLoading.Visibility = Visibility.Visible;
            gridError.Visibility = Visibility.Collapsed;
            await Task.Run(() =>
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("list_type", "gac");

                new GGBHttp("line_list", MyConfig.APP_BRAND, MyConfig.APP_CHANNEL, MyConfig.APP_VERSION_CODE,
                      dict, this).HostAsyncRequest();
            });
        }

        private void ReadLine()
        {
            // The callbacks can arrive off the UI thread, so all control access is queued to the
            // dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    HideLoading();
                    // lineSource is static, so after a Failure the list from an earlier Success is
                    // shown, even one from an earlier window. The error panel appears only when no
                    // list has been received.
                    string source = lineSource;
                    if (string.IsNullOrEmpty(source))
                    {
                        gridError.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        ShowLine(source);
                    }
                }
                catch (Exception e)
                {
                    // Parse errors from ShowLine land here.
                    MessageBox.Show(this, "线路加载异常，请返回重试:\n" + e.ToString(), "加载错误!", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
        }

        private void ShowLine(string source)
        {
            // A stored value that cannot be decrypted or parsed leaves selInfo null, so the list
            // shows with no preselection.
            string selected = AccelTools.UserSelectLine();
            Dictionary<string, string> selInfo = null;
            if (!string.IsNullOrEmpty(selected))
            {
                try
                {
                    selInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(AccelTools.DecryptResult(selected));
                }
                catch
                {

                }
            }
            Random random = new Random();
            JArray jArray = JArray.Parse(source);
            List<LineInfo> lines = new List<LineInfo>();
            curLineIndex = -1;
            for (int i = 0; i < jArray.Count; i++)
            {
                JObject jObj = jArray[i].Value<JObject>();
                // A line with an empty ip_list is left out; the other lines are still shown.
                if (!(jObj.Value<JArray>("ip_list")?.Count > 0)) continue;
                // Only the first ip_list entry supplies the row's address and port.
                JObject ipItem = jObj.Value<JArray>("ip_list")[0].Value<JObject>();
                // The shown delay is random from 12 to 21; for example, 15 becomes "延时 15.0ms".
                int delay = random.Next(12, 22);
                LineInfo info = new LineInfo()
                {
                    LineDelay = "延时 " + delay + ".0ms",
                    LineIp = ipItem.Value<string>("ip"),
                    LineName = jObj.Value<string>("title"),
                    LinePort = ipItem.Value<string>("port"),
                    LineId = jObj.Value<string>("id")
                };
                if (selInfo != null && selInfo.ContainsKey("line_id") && selInfo["line_id"].Equals(jObj.Value<string>("id")))
                {
                    // lines.Count is read before Add and counts only kept rows. If the second JSON
                    // item has no ip_list, the third item gets index 1.
                    curLineIndex = lines.Count;
                }
                lines.Add(info);
            }
            LineInfoList.ItemsSource = lines;
            // curLineIndex is reset before the loop, so it is -1 when the stored line is not in
            // this list.
            if (curLineIndex >= 0 && curLineIndex < lines.Count)
            {
                LineInfoList.SelectedIndex = curLineIndex;
            }


        }

        private void LineInfoList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The same state that SelectItemLineClick refuses keeps the stored line here too.
            if (caller.bt_conn.IsEnabled == false || caller.proxyState)
            {
                return;
            }
            SelectLine_Click();
            // Closing fires Window_Closed, so the main window rereads the line stored just before.
            this.Close();
        }

        private void HideLoading()
        {
            gridLoading.Visibility = Visibility.Hidden;
        }

        public void Success(string key, string result)
        {
            if (key.Equals("line_list"))
            {
                try
                {
                    // Stored before ReadLine, which reads it back on the UI thread.
                    lineSource = result;
                    ReadLine();
                }
                catch (Exception e)
                {
                    MessageBox.Show(this, "线路异常:" + e?.ToString(), "错误提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// The error text is not used; ReadLine shows the last stored list or the error panel.
        /// </summary>
        public void Failure(string key, string error)
        {
            if (key.Equals("line_list"))
            {
                ReadLine();
            }
        }


        private void Window_Closed(object sender, EventArgs e)
        {
            caller.RefreshSelectLine();
        }

        private void SelectLine_Click()
        {
            // Nothing is stored when no row is selected.
            if (LineInfoList.SelectedIndex >= 0)
            {
                LineInfo info = LineInfoList.SelectedItem as LineInfo;
                curLineIndex = LineInfoList.SelectedIndex;

                Dictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add("line_id", info?.LineId);
                dict.Add("line_ip", info?.LineIp);
                dict.Add("line_port", info?.LinePort);
                dict.Add("line_name", info?.LineName);
                // The stored form is encrypted JSON with line_id, line_ip, line_port and
                // line_name. ShowLine and UIMain decrypt it.
                string json = JsonConvert.SerializeObject(dict);
                AppConfigHelper.SetVal("select_line", AccelTools.Encrypt2String(json));
            }
        }
    }
}
