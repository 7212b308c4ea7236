// Stand-in for the vendor's API server (the real one is not part of this repository). It speaks the
// apps' server protocol: POST bodies are the Base64 AES text of the JSON params, answers the Base64
// AES text of {"code","message","data"}. Its state (users, lines, notice, newest version, orders) is
// loaded from seed.json and kept in memory; "/pay" is a billing stand-in that always answers unpaid.
// Usage: dotnet run --project stubs/api-server -- <listen url> [data file]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class ApiServer
    {
        // The same two constants as the client's AccelTools.
        private const string AES_KEY = "IxlaNiaAesKey016";
        private const string AES_IV = "IxlaNiaAesIv0016";
        private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss";

        private static readonly string[] Keys = { "geturl", "login", "user_info", "upgrade", "notice", "line_list",
            "today_retime", "change_password", "bind", "invite_code", "pay_history" };

        private readonly JObject data;

        private ApiServer(JObject data)
        {
            this.data = data;
        }

        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: ApiServer <listen url> [data file]");
                return;
            }
            var app = Start(args[0], args.Length > 1 ? args[1] : null);
            Console.WriteLine("Listening on " + string.Join(", ", app.Urls));
            app.WaitForShutdown();
        }

        /// <summary>
        /// Starts a server with fresh state from the data file (seed.json beside the program by
        /// default); the returned app's Urls give the address really bound (port 0 allowed).
        /// </summary>
        public static WebApplication Start(string url, string dataFile = null)
        {
            var text = File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var server = new ApiServer(JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None }));
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.Urls.Add(url);
            app.MapPost("/app/{name}.php", (RequestDelegate)server.Handle);
            app.MapGet("/pay", () => Results.Content("<html><body><h1>订单未支付</h1></body></html>", "text/html; charset=utf-8"));
            app.Start();
            return app;
        }

        private async Task Handle(HttpContext ctx)
        {
            var name = (string)ctx.Request.RouteValues["name"];
            var key = name == "api_url_list" ? "geturl" : name;
            JObject p;
            try
            {
                p = JObject.Parse(Crypt(await new StreamReader(ctx.Request.Body).ReadToEndAsync(), false));
            }
            catch (Exception)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            // URLs are built from the address the request really reached: requests to an IP carry
            // one of the host names as Host header.
            var local = ctx.Connection.LocalIpAddress;
            var baseUrl = "http://" + new IPEndPoint(local.IsIPv4MappedToIPv6 ? local.MapToIPv4() : local, ctx.Connection.LocalPort);
            JObject answer;
            lock (data)
            {
                answer = Answer(key, p, baseUrl);
            }
            if (answer == null)
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            await ctx.Response.WriteAsync(Crypt(answer.ToString(Formatting.None), true));
        }

        private JObject Answer(string key, JObject p, string baseUrl)
        {
            var newest = (JObject)data["newest"];
            int.TryParse((string)p["version"], out int version);
            switch (key)
            {
                case "geturl":
                    return Ok(Config(baseUrl));
                case "login":
                    return Login(p);
                case "upgrade":
                    return Ok(new JObject
                    {
                        ["up"] = (int)newest["code"] > version ? 1 : 0,
                        ["summary"] = newest["summary"],
                        ["down_load_url"] = baseUrl + newest["file"],
                        ["force"] = newest["force"]
                    });
                case "notice":
                    return Ok(new JObject { ["notice"] = data["notice"] });
                case "line_list":
                    return Ok(data["lines"]);
            }
            if (!Keys.Contains(key))
            {
                return null;
            }

            var token = (string)p["token"];
            var user = Users().FirstOrDefault(u => !string.IsNullOrEmpty(token) && (string)u["token"] == token);
            if (user == null)
            {
                return Error("登录已失效，请重新登录");
            }
            switch (key)
            {
                case "today_retime":
                    if ((string)user["today_retime"] == Today())
                    {
                        return Error("今日时长已领取，请明天再来");
                    }
                    var vip = DateTime.Parse((string)user["vip_time_"]);
                    user["vip_time_"] = (vip > DateTime.Now ? vip : DateTime.Now).AddHours(1).ToString(TIME_FORMAT);
                    user["today_retime"] = Today();
                    break;
                case "change_password":
                    if ((string)p["password_old"] != (string)user["password"])
                    {
                        return Error("原密码错误");
                    }
                    user["password"] = p["password_new"];
                    break;
                case "bind":
                    if (Users().Any(u => (string)u["username"] == (string)p["username"]))
                    {
                        return Error("该手机号已被绑定");
                    }
                    // The account stops being the device's temporary one.
                    user["username"] = p["username"];
                    user["password"] = p["password"];
                    user.Remove("macid");
                    break;
                case "invite_code":
                    if ((int)user["comment"] == 1)
                    {
                        return Error("您的账号已添加过好友邀请码了");
                    }
                    if (!Users().Any(u => u != user && (string)u["id"] == (string)p["code"]))
                    {
                        return Error("邀请码不存在");
                    }
                    user["comment"] = 1;
                    break;
                case "pay_history":
                    return Ok(new JArray(data["orders"].Where(o => (int)o["user_id"] == (int)user["id"]).Select(o => new JObject
                    {
                        ["OrderDate"] = o["OrderDate"],
                        ["OrderNo"] = o["OrderNo"],
                        ["OrderMoney"] = o["OrderMoney"],
                        ["OrderPackage"] = o["OrderPackage"]
                    })));
            }
            return Ok(Show(user));
        }

        private JObject Login(JObject p)
        {
            var username = (string)p["username"];
            JObject user;
            if (string.IsNullOrEmpty(username))
            {
                // No username: the device's temporary account, made on its first login.
                var macid = (string)p["macid"];
                user = Users().FirstOrDefault(u => (string)u["macid"] == macid);
                if (user == null)
                {
                    var id = Users().Max(u => (int)u["id"]) + 1;
                    var vmessId = Guid.NewGuid().ToString();
                    user = new JObject
                    {
                        ["id"] = id,
                        ["username"] = "游客" + id,
                        ["password"] = "",
                        ["token"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()),
                        ["testid"] = vmessId,
                        ["uuid"] = vmessId,
                        ["vip_time_"] = DateTime.Now.ToString(TIME_FORMAT),
                        ["today_retime"] = "",
                        ["comment"] = 0,
                        ["macid"] = macid
                    };
                    ((JArray)data["users"]).Add(user);
                }
            }
            else
            {
                user = Users().FirstOrDefault(u => (string)u["username"] == username);
                if (user == null || (string)user["password"] != (string)p["password"])
                {
                    return Error("账号或密码错误");
                }
            }
            return Ok(Show(user));
        }

        private JObject Config(string baseUrl)
        {
            var config = new JObject { ["host"] = data["host"] };
            foreach (var key in Keys)
            {
                config[key] = new JObject { ["url"] = baseUrl + "/app/" + (key == "geturl" ? "api_url_list" : key) + ".php", ["timeout"] = 5 };
            }
            config["link"] = new JObject
            {
                ["aboutus"] = baseUrl + "/aboutus",
                ["customer"] = baseUrl + "/customer",
                ["pay"] = baseUrl + "/pay",
                ["version"] = baseUrl + data["newest"]["file"] + "|" + data["newest"]["code"],
                ["share"] = baseUrl + "/share",
                ["share_detail"] = baseUrl + "/share_detail"
            };
            config["share"] = new JObject { ["url"] = baseUrl + "/share" };
            config["config"] = new JObject { ["user_info_interval"] = 180 };
            return config;
        }

        /// <summary>
        /// The user as the apps see it: left_time counted down to vip_time_, today_retime "" until
        /// claimed today, no device id.
        /// </summary>
        private static JObject Show(JObject user)
        {
            var shown = (JObject)user.DeepClone();
            shown.Remove("macid");
            shown["left_time"] = Math.Max(0, (long)(DateTime.Parse((string)user["vip_time_"]) - DateTime.Now).TotalSeconds);
            if ((string)user["today_retime"] != Today())
            {
                shown["today_retime"] = "";
            }
            return shown;
        }

        private JObject[] Users()
        {
            return data["users"].Cast<JObject>().ToArray();
        }

        private static string Today()
        {
            return DateTime.Now.ToString("yyyy-MM-dd");
        }

        private static JObject Ok(JToken result)
        {
            return new JObject { ["code"] = 0, ["message"] = "", ["data"] = result };
        }

        private static JObject Error(string message)
        {
            return new JObject { ["code"] = 1, ["message"] = message };
        }

        private static string Crypt(string text, bool encrypt)
        {
            using var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(AES_KEY);
            aes.IV = Encoding.UTF8.GetBytes(AES_IV);
            if (encrypt)
            {
                var plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length));
            }
            var cipher = Convert.FromBase64String(text);
            return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(cipher, 0, cipher.Length));
        }
    }
}
