using Newtonsoft.Json.Linq;
using System.Windows;
using IxlaNia;
using IxlaNia.http;

namespace EvriNor.ui
{
    public partial class UIShareDetail : Window
    {
        public UIShareDetail()
        {
            InitializeComponent();
            // As in UIShare, any parse or lookup failure is swallowed and the text stays empty.
            try
            {
                var json = JObject.Parse(AccelTools.DecryptResult(AccelConfig.ReadConfig()));
                var linkConfig = json.Value<JObject>("link");
                if (linkConfig != null)
                {
                    labDetail.Text = linkConfig.Value<string>("share_detail");
                }
            }
            catch { }
        }
    }
}
