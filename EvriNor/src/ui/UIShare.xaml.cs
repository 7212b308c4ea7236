/*
 * A sharing window built from the decrypted app config. It shows the "link.share" tip text, and it
 * shows the current user's id as an invite code. Copy places "share.url" on the clipboard, or
 * warns when no "share" section exists. Detail opens UIShareDetail modally. Any exception during
 * loading or copying is swallowed silently.
 */
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using IxlaNia;
using IxlaNia.http;

namespace EvriNor.ui
{
    public partial class UIShare : Window
    {
        public UIShare()
        {
            InitializeComponent();
            try
            {
                // A parse failure skips everything below, so both labels keep their XAML defaults.
                // A missing "link" section only skips the tip, and the code label is still set.
                var json = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
                var linkConfig = json.Value<JObject>("link");
                if (linkConfig != null)
                {
                    string share = linkConfig.Value<string>("share");
                    labTips.Text = share;
                }
                int inviteCode = AccelTools.User.Value<int>("id");
                labCode.Text = inviteCode.ToString();
            }
            catch { }
        }
        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The config is reread on every click, so the copied URL reflects the file's
                // current contents.
                var json = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
                var shareConfig = json.Value<JObject>("share");
                if (shareConfig != null)
                {
                    Clipboard.SetText(shareConfig.Value<string>("url"));
                    MessageBox.Show(this, "分享链接已复制成功", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK);
                }
                else
                {
                    MessageBox.Show(this, "分享地址暂未配置", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
                }
            }
            catch { }
        }
        private void Detail_Click(object sender, RoutedEventArgs e)
        {
            // Owning the detail window keeps it modal over this one.
            UIShareDetail shareDetail = new UIShareDetail();
            shareDetail.Owner = this;
            shareDetail.ShowDialog();
        }
    }
}
