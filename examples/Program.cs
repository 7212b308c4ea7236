using System;
using System.Collections.Generic;
using IxlaNia;
using IxlaNia.http;
using Newtonsoft.Json.Linq;

namespace Example
{
    /// <summary>
    /// Uses the library as the apps do: fetches the address list as the splash does, logs in, reads
    /// the user and the lines, and claims the daily time twice.
    /// Usage: Example &lt;dns servers&gt; &lt;phone&gt; &lt;password&gt;
    /// </summary>
    public class Program : ICallBack
    {
        private const string APP_BRAND = "29";
        private const string APP_CHANNEL = "258";
        private const string APP_VERSION_CODE = "206";

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Example <dns servers> <phone> <password>");
                return;
            }
            AppConfigHelper.SetVal("dns", args[0]);
            var program = new Program();
            new GetUrl(APP_BRAND, APP_CHANNEL, APP_VERSION_CODE, program).HostAsyncRequest();

            var login = new Dictionary<string, object>()
            {
                { "username", args[1] },
                { "password", args[2] },
            };
            program.Request("login", login);
            program.Request("user_info", null);
            program.Request("line_list", new Dictionary<string, object>() { { "list_type", "gac" } });
            program.Request("today_retime", null);
            program.Request("today_retime", null);
        }

        private void Request(string key, Dictionary<string, object> parms)
        {
            new GGBHttp(key, APP_BRAND, APP_CHANNEL, APP_VERSION_CODE, parms, this).HostAsyncRequest();
        }

        public void Success(string key, string result)
        {
            Console.WriteLine("Success " + key + ": " + result);
            if (key.Equals("geturl"))
            {
                // Saved as the splash saves it, so a later run can fall back to it.
                AccelConfig.SaveConfig(AccelTools.Encrypt2String(result));
            }
            else if (key.Equals("login") || key.Equals("user_info"))
            {
                AccelTools.SetUser(result);
            }
            else if (key.Equals("line_list"))
            {
                foreach (JObject line in JArray.Parse(result))
                {
                    var ip = line.Value<JArray>("ip_list")[0];
                    Console.WriteLine("  line " + line.Value<string>("id") + " " + line.Value<string>("title") + " " + ip.Value<string>("ip") + ":" + ip.Value<string>("port"));
                }
            }
        }

        public void Failure(string key, string error)
        {
            Console.WriteLine("Failure " + key + ": " + error);
        }
    }
}
