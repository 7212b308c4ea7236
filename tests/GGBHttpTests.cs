/*
 * Runs the client's GGBHttp and GetPay requests against the server shared by the "server"
 * collection, and checks each answer's decoded Result or its Error text. Login stores its answer
 * with AccelTools.SetUser, and the calls that follow return that user's data, so the order of
 * steps inside a test matters. The password test logs in again with the new password, and the bind
 * test logs in with the number it just bound. The tests cover wrong and right logins, the daily
 * claim, password change, invite codes, payment history, device accounts, upgrade, notice, lines
 * and a missing URL.
 */
using System.Collections.Generic;
using System.Linq;
using IxlaNia.http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.ServerFixture;

namespace Tests
{
    [Collection("server")]
    public class GGBHttpTests
    {
        private readonly ServerFixture fixture;

        public GGBHttpTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            // xUnit creates a new instance for each test, so Splash runs before every test.
            fixture.Splash();
        }

        private static Answer Login(string username, string password)
        {
            var answer = Call("login", new Dictionary<string, object> { { "username", username }, { "password", password } });
            AccelTools.SetUser(answer.Result);
            return answer;
        }

        [Fact]
        public void PhoneUserLogsInClaimsTimeChangesPasswordAndBindsACode()
        {
            Assert.Equal("账号或密码错误", Login("13800000001", "wrong").Error);
            Login("13800000001", "123456");
            Assert.Equal(10001, AccelTools.User.Value<int>("id"));
            Assert.Equal("", AccelTools.User.Value<string>("today_retime"));

            var info = Call("user_info");
            Assert.Equal("13800000001", JObject.Parse(info.Result).Value<string>("username"));

            var leftTime = AccelTools.User.Value<long>("left_time");
            var claim = JObject.Parse(Call("today_retime").Result);
            Assert.NotEqual("", claim.Value<string>("today_retime"));
            // Claiming adds an hour. Starting from leftTime seconds, the new count is about
            // leftTime + 3600, and 3590 allows up to ten seconds between the two readings.
            Assert.True(claim.Value<long>("left_time") >= leftTime + 3590);
            Assert.Equal("今日时长已领取，请明天再来", Call("today_retime").Error);

            var wrongOld = new Dictionary<string, object> { { "password_new", "abcdef" }, { "password_old", "nope" } };
            Assert.Equal("原密码错误", Call("change_password", wrongOld).Error);
            var change = new Dictionary<string, object> { { "password_new", "abcdef" }, { "password_old", "123456" } };
            Assert.Null(Call("change_password", change).Error);
            Assert.Equal("账号或密码错误", Login("13800000001", "123456").Error);
            Assert.Null(Login("13800000001", "abcdef").Error);

            var code = new Dictionary<string, object> { { "code", "10002" } };
            // 10002 is another user's id. A valid code sets the comment flag to 1, and after that
            // a second try is refused.
            Assert.Equal(1, JObject.Parse(Call("invite_code", code).Result).Value<int>("comment"));
            Assert.Equal("您的账号已添加过好友邀请码了", Call("invite_code", code).Error);

            var orders = JsonConvert.DeserializeObject<List<PayedHistoryBean>>(Call("pay_history").Result);
            Assert.Equal(new[] { "P20261001123000", "P20261101091500" }, orders.Select(o => o.OrderNo));
            Assert.Equal("月卡", orders[0].OrderPackage);
        }

        [Fact]
        public void DeviceTemporaryAccountBindsAFreeNumber()
        {
            var first = Call("login");
            AccelTools.SetUser(first.Result);
            var id = AccelTools.User.Value<int>("id");
            Assert.False(AccelTools.IsValidChinesePhoneNumber(AccelTools.User.Value<string>("username")));
            // Logging in again without a username gives back the same temporary account, not a new
            // one.
            Assert.Equal(id, JObject.Parse(Call("login").Result).Value<int>("id"));

            var taken = new Dictionary<string, object> { { "username", "13900000002" }, { "password", "111111" } };
            Assert.Equal("该手机号已被绑定", Call("bind", taken).Error);
            var free = new Dictionary<string, object> { { "username", "13700000003" }, { "password", "111111" } };
            Assert.Equal("13700000003", JObject.Parse(Call("bind", free).Result).Value<string>("username"));

            Assert.Equal(id, JObject.Parse(Login("13700000003", "111111").Result).Value<int>("id"));
        }

        [Fact]
        public void SplashAndMainWindowReadUpgradeNoticeAndLines()
        {
            var upgrade = JObject.Parse(Call("upgrade").Result);
            Assert.Equal(1, upgrade.Value<int>("up"));
            Assert.StartsWith(fixture.BaseUrl + "/", upgrade.Value<string>("down_load_url"));
            var newest = new Answer();
            new GGBHttp("upgrade", BRAND, CHANNEL, "207", null, newest).HostAsyncRequest();
            // Sending version "207" gets up 0. So the newest version code is above the version
            // Call sends, but not above 207.
            Assert.Equal(0, JObject.Parse(newest.Result).Value<int>("up"));

            Assert.NotEmpty(JObject.Parse(Call("notice").Result).Value<string>("notice"));

            var lines = JArray.Parse(Call("line_list", new Dictionary<string, object> { { "list_type", "gac" } }).Result);
            var hongKong = lines.First(l => l.Value<string>("title").Contains("香港"));
            Assert.True(AccelTools.IsIp(hongKong["ip_list"][0].Value<string>("ip")));
        }

        [Fact]
        public void MissingUrlAndPayPageChoice()
        {
            var config = fixture.Splash();
            config.Remove("notice");
            // The pay link holds two comma-separated addresses with the closed one first, so
            // GetPay must skip it to reach the server.
            config["link"]["pay"] = fixture.ClosedUrl + "/pay," + fixture.BaseUrl + "/pay";
            SaveConfig(config);

            // With notice removed from the saved config, the client has no URL for that key and
            // fails with this message.
            Assert.Equal("请求地址不存在", Call("notice").Error);

            // Cleared first so the assertion sees the address GetPay chose.
            AccelTools.PayUrl = "";
            new GetPay().HostAsyncRequest();
            Assert.Equal(fixture.BaseUrl + "/pay", AccelTools.PayUrl);
        }
    }
}
