using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace IxlaNia.http
{
    public class AccelTools
    {
        /// <summary>
        /// AES-128-CBC key and IV of the server protocol and the saved files; the server holds the
        /// same two.
        /// </summary>
        private const string AES_KEY = "IxlaNiaAesKey016";
        private const string AES_IV = "IxlaNiaAesIv0016";

        /// <summary>
        /// The logged-in user, or null when nobody is logged in.
        /// </summary>
        public static JObject User;

        /// <summary>
        /// Comma-separated host names of the server, set by GetUrl from data.host.
        /// </summary>
        public static string HostStr = "";

        /// <summary>
        /// The pay page that answered, set by GetPay.
        /// </summary>
        public static string PayUrl = "";

        private static readonly Random random = new Random();

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(AES_KEY);
            aes.IV = Encoding.UTF8.GetBytes(AES_IV);
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        public static string Encrypt2String(string str)
        {
            using var aes = CreateAes();
            var plain = Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
        }

        public static string EncryptParamsForString(string str)
        {
            return Encrypt2String(str);
        }

        public static byte[] EncryptParams(string str)
        {
            return Encoding.UTF8.GetBytes(Encrypt2String(str));
        }

        public static string DecryptResult(string str)
        {
            using var aes = CreateAes();
            var cipher = Convert.FromBase64String(str);
            return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
        }

        public static void SetUser(string result)
        {
            try
            {
                User = JToken.Parse(result) as JObject;
            }
            catch (Exception)
            {
                User = null;
            }
        }

        /// <summary>
        /// Loads the user saved by AccelConfig.SaveUserConfig.
        /// </summary>
        public static void SetUser()
        {
            try
            {
                SetUser(DecryptResult(AccelConfig.ReadUserConfig()));
            }
            catch (Exception)
            {
                User = null;
            }
        }

        public static bool IsValidChinesePhoneNumber(string str)
        {
            return str != null && Regex.IsMatch(str, "^1[3-9]\\d{9}$");
        }

        /// <summary>
        /// True when the host of a bare host or of a whole URL is an IP address.
        /// </summary>
        public static bool IsIp(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return false;
            }
            if (str.Contains("://") && Uri.TryCreate(str, UriKind.Absolute, out Uri uri))
            {
                return uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6;
            }
            return IPAddress.TryParse(str, out _);
        }

        public static string GetIp(string host)
        {
            try
            {
                var address = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                return address?.ToString() ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// One of the known host names, for the Host header of a request sent to an IP; null when
        /// none is known, so the header is left as it is.
        /// </summary>
        public static string RandomHost()
        {
            var hosts = (HostStr ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (hosts.Length == 0)
            {
                return null;
            }
            return hosts[random.Next(hosts.Length)];
        }

        public static bool IsGlobal()
        {
            return AppConfigHelper.GetVal("isGlobal", "0") == "1";
        }

        public static bool IsDriver()
        {
            return AppConfigHelper.GetVal("isDriver", "0") == "1";
        }

        /// <summary>
        /// LannoFen's saved line choice: encrypted JSON with line_id, line_ip, line_port and
        /// line_name.
        /// </summary>
        public static string UserSelectLine()
        {
            return AppConfigHelper.GetVal("select_line", "");
        }

        /// <summary>
        /// Waits for the given milliseconds while the calling thread's dispatcher keeps pumping.
        /// </summary>
        public static void Delay(int milliseconds)
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(milliseconds) };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                frame.Continue = false;
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        public static double GetTextDisplayWidth(Label label)
        {
            var text = new FormattedText(Convert.ToString(label.Content) ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch),
                label.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(label).PixelsPerDip);
            return text.WidthIncludingTrailingWhitespace;
        }
    }
}
