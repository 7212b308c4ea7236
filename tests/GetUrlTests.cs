/*
 * Checks how GetUrl obtains the server config, along with the helper rules in AccelTools. The
 * tests steer GetUrl by saving a config whose geturl addresses are closed or open, and by
 * switching the "dns" setting between the fixture's answering and empty servers. They then read
 * the Answer's Result or Error and AccelTools.HostStr. AccelToolsRules covers the phone-number and
 * IP checks, checks that the three encrypt helpers agree and that DecryptResult reverses them, and
 * checks which JSON SetUser keeps.
 */
using IxlaNia;
using IxlaNia.http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class GetUrlTests
    {
        private readonly ServerFixture fixture;

        public GetUrlTests(ServerFixture fixture)
        {
            this.fixture = fixture;
        }

        private static Answer GetUrl()
        {
            var answer = new Answer();
            new GetUrl(ServerFixture.BRAND, ServerFixture.CHANNEL, ServerFixture.VERSION, answer).HostAsyncRequest();
            // The key check confirms that the answer came through GetUrl's own callback key.
            Assert.Equal("geturl", answer.Key);
            return answer;
        }

        private void SaveGetUrl(string url)
        {
            // Replaces the whole saved config with one holding only geturl. Its url may list
            // several addresses separated by commas.
            ServerFixture.SaveConfig(new JObject { ["geturl"] = new JObject { ["url"] = url, ["timeout"] = 5 } });
        }

        [Fact]
        public void GetUrlFindsTheServerThroughTheTxtRecord()
        {
            // The saved config leads nowhere, so only the TXT record can give the server.
            SaveGetUrl(fixture.ClosedUrl + "/app/api_url_list.php");
            // Cleared so the HostStr assertions prove that GetUrl set it from the fetched config's
            // host.
            AccelTools.HostStr = "";
            AppConfigHelper.SetVal("dns", fixture.Dns);
            try
            {
                var answer = GetUrl();

                Assert.Null(answer.Error);
                var config = JObject.Parse(answer.Result);
                Assert.Equal(fixture.BaseUrl + "/app/login.php", config["login"].Value<string>("url"));
                Assert.Equal(fixture.BaseUrl + "/pay", config["link"].Value<string>("pay"));
                Assert.Equal(config.Value<string>("host"), AccelTools.HostStr);
                Assert.NotEmpty(AccelTools.HostStr);
            }
            finally
            {
                // Runs even when an assertion fails, so the answering DNS setting does not carry
                // over to other tests.
                AppConfigHelper.SetVal("dns", fixture.EmptyDns);
            }
        }

        [Fact]
        public void GetUrlFallsBackToTheSavedConfigAndFailsWhenNothingAnswers()
        {
            // The TXT query finds nothing: the saved geturl.url addresses are tried in order.
            SaveGetUrl(fixture.ClosedUrl + "/app/api_url_list.php," + fixture.BaseUrl + "/app/api_url_list.php");
            var answer = GetUrl();
            Assert.Null(answer.Error);
            Assert.Equal(fixture.BaseUrl + "/app/user_info.php", JObject.Parse(answer.Result)["user_info"].Value<string>("url"));

            SaveGetUrl(fixture.ClosedUrl + "/app/api_url_list.php");
            answer = GetUrl();
            // With only the closed address left, the callback gets no result and this error.
            Assert.Null(answer.Result);
            Assert.Equal("请求地址无法访问", answer.Error);
        }

        [Fact]
        public void AccelToolsRules()
        {
            Assert.True(AccelTools.IsValidChinesePhoneNumber("13800000001"));
            Assert.True(AccelTools.IsValidChinesePhoneNumber("19912345678"));
            Assert.False(AccelTools.IsValidChinesePhoneNumber("12800000001"));
            Assert.False(AccelTools.IsValidChinesePhoneNumber("1380000000"));
            Assert.False(AccelTools.IsValidChinesePhoneNumber("138000000011"));
            Assert.False(AccelTools.IsValidChinesePhoneNumber("游客10003"));

            // IsIp accepts a bare IPv4 address or a URL whose host is one, and rejects host names.
            Assert.True(AccelTools.IsIp("http://127.0.0.2:8080/app/api_url_list.php"));
            Assert.True(AccelTools.IsIp("127.0.0.2"));
            Assert.False(AccelTools.IsIp("https://api-a.example/app/api_url_list.php"));
            Assert.False(AccelTools.IsIp("api-a.example"));

            var text = "{\"username\":\"13800000001\",\"notice\":\"香港 01\"}";
            var cipher = AccelTools.EncryptParamsForString(text);
            Assert.NotEqual(text, cipher);
            Assert.Equal(cipher, AccelTools.Encrypt2String(text));
            // EncryptParams gives the same Base64 text as UTF-8 bytes.
            Assert.Equal(cipher, System.Text.Encoding.UTF8.GetString(AccelTools.EncryptParams(text)));
            Assert.Equal(text, AccelTools.DecryptResult(cipher));

            AccelTools.SetUser("{\"id\":10001}");
            Assert.Equal(10001, AccelTools.User.Value<int>("id"));
            // SetUser leaves User null for a JSON array or an empty string instead of throwing.
            AccelTools.SetUser("[{\"id\":10001}]");
            Assert.Null(AccelTools.User);
            AccelTools.SetUser("");
            Assert.Null(AccelTools.User);
        }
    }
}
