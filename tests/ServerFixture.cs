using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using IxlaNia;
using IxlaNia.http;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stand-in API server on 127.0.0.2 (GetUrl skips TXT answers naming 127.0.0.1), dnsmasq
    /// with its TXT record, and a dnsmasq without one; the library's files in a temporary folder.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string BRAND = "29", CHANNEL = "258", VERSION = "206";

        public readonly string BaseUrl;
        public readonly string Dns;
        public readonly string EmptyDns;
        // A loopback address where nothing listens.
        public readonly string ClosedUrl;
        private readonly WebApplication server;
        private readonly List<Process> dnsmasq = new List<Process>();

        public ServerFixture()
        {
            // This is set before any setting is saved, so files the library places under
            // XDG_CONFIG_HOME go to a new temporary folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
            server = ApiServer.Start("http://127.0.0.2:0");
            BaseUrl = server.Urls.First();
            // The listener is closed when this block ends, leaving ClosedUrl on a port the OS just
            // handed out and nobody listens on.
            using (var listener = new TcpListener(IPAddress.Parse("127.0.0.2"), 0))
            {
                listener.Start();
                ClosedUrl = "http://127.0.0.2:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            Dns = StartDnsmasq("--txt-record=txt-a.example," + BaseUrl);
            EmptyDns = StartDnsmasq();
            // No request may leave loopback: GetUrl's built-in DNS servers and URLs are never used.
            AppConfigHelper.SetVal("dns", EmptyDns);
            SaveConfig(new JObject { ["geturl"] = new JObject { ["url"] = ClosedUrl + "/app/api_url_list.php" } });
        }

        private string StartDnsmasq(params string[] records)
        {
            int port;
            // The same trick applies here: the UDP socket is released before dnsmasq binds to the
            // port it was given.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            }
            var info = new ProcessStartInfo("dnsmasq") { RedirectStandardError = true };
            // With no config file, no upstream resolvers and no hosts file, this dnsmasq answers
            // only from the records passed in. --no-daemon keeps it a child process that Dispose
            // can kill.
            foreach (var arg in new[] { "--no-daemon", "--conf-file=/dev/null", "--pid-file=", "--no-resolv", "--no-hosts",
                "--bind-interfaces", "--listen-address=127.0.0.1", "--port=" + port }.Concat(records))
            {
                info.ArgumentList.Add(arg);
            }
            var process = Process.Start(info);
            dnsmasq.Add(process);
            string line;
            // Reading stderr until the "started" line keeps callers from querying before dnsmasq
            // is ready. If the process exits first, ReadLine returns null and the address is
            // returned anyway.
            while ((line = process.StandardError.ReadLine()) != null && !line.Contains("started"))
            {
            }
            return "127.0.0.1:" + port;
        }

        public static void SaveConfig(JObject config)
        {
            AccelConfig.SaveConfig(AccelTools.Encrypt2String(config.ToString()));
        }

        /// <summary>
        /// What the splash does first: fetch the address list through the TXT record and save it.
        /// </summary>
        public JObject Splash()
        {
            AppConfigHelper.SetVal("dns", Dns);
            var answer = new Answer();
            // The next line reads answer.Result, so this call must have completed its callback
            // before it returns.
            new GetUrl(BRAND, CHANNEL, VERSION, answer).HostAsyncRequest();
            // The TXT resolver is swapped out again right away, so requests outside Splash cannot
            // find the server through DNS.
            AppConfigHelper.SetVal("dns", EmptyDns);
            // This overwrites the constructor's saved config with the fetched address list,
            // encrypted the same way as in SaveConfig.
            AccelConfig.SaveConfig(AccelTools.Encrypt2String(answer.Result));
            return JObject.Parse(answer.Result);
        }

        public static Answer Call(string key, Dictionary<string, object> parms = null)
        {
            var answer = new Answer();
            new GGBHttp(key, BRAND, CHANNEL, VERSION, parms, answer).HostAsyncRequest();
            // The callback must echo the requested key, so an answer that belongs to a different
            // request fails the test.
            Assert.Equal(key, answer.Key);
            return answer;
        }

        public void Dispose()
        {
            server.StopAsync().Wait();
            foreach (var process in dnsmasq)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// xUnit creates a single ServerFixture for every class in the "server" collection and does not
    /// run those classes in parallel with each other.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    public class Answer : ICallBack
    {
        /// <summary>
        /// Each call sets Key and either Result or Error. The other field keeps whatever it held
        /// before.
        /// </summary>
        public string Key, Result, Error;

        public void Success(string key, string result)
        {
            Key = key;
            Result = result;
        }

        public void Failure(string key, string error)
        {
            Key = key;
            Error = error;
        }
    }
}
