/*
 * Tests the proxy core and its configuration templates. One test starts the core with the global
 * template and expects local listeners on ports 20085 and 5008 that close after Stop. The other
 * formats each template with an address, a fixed UUID and a port, and reads them back from the
 * parsed JSON. Listening probes a port with a TCP connect, and Within polls a condition until a
 * deadline.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using IxlaNia.proxy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ProxyTests
    {
        private const string Uuid = "b831381d-6324-4d53-ad4f-8cda48b30811";

        private static bool Listening(int port)
        {
            using var client = new TcpClient();
            try
            {
                client.Connect("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static bool Within(int ms, Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                // The condition is tested before the clock, so a condition that is already true
                // returns at once. With 10000 ms and 100 ms sleeps, that allows about a hundred
                // probes.
                if (watch.ElapsedMilliseconds > ms) return false;
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }

        [Fact]
        public void CoreListensOnHttpAndSocksUntilStopped()
        {
            V2rayHelper.Start(string.Format(V2rayData.PROXY_GLOBAL_CONFIG, "127.0.0.1", Uuid, 10086));
            try
            {
                Assert.True(Within(10000, () => Listening(20085) && Listening(5008)), "core must listen on 20085 and 5008");
            }
            finally
            {
                // Stop runs in finally even when the wait fails, so the closed-port assertions and
                // later tests do not meet a core that is still running.
                V2rayHelper.Stop();
            }
            Assert.False(Listening(20085));
            Assert.False(Listening(5008));
        }

        [Theory]
        [InlineData(V2rayData.PROXY_GLOBAL_CONFIG)]
        [InlineData(V2rayData.PROXY_PART_CONFIG)]
        public void TemplatesFormatIntoJsonWithTheLine(string template)
        {
            var config = JObject.Parse(string.Format(template, "10.1.2.3", Uuid, "443"));
            // The test expects placeholder 0 as the address, 2 as the port and 1 as the first
            // user's id, all under the first outbound's vnext entry.
            var vnext = config["outbounds"][0]["settings"]["vnext"][0];
            Assert.Equal("10.1.2.3", (string)vnext["address"]);
            Assert.Equal(443, (int)vnext["port"]);
            Assert.Equal(Uuid, (string)vnext["users"][0]["id"]);
        }
    }
}
