/*
 * Checks GetUser against the server fixture: with a logged-in user it replaces the stored user
 * record with data from the server, and with no stored user it reports a failure message. The
 * constructor runs the fixture's Splash before each test so an address list is saved. GetUser
 * reports back through UserSuccess and UserFailure, which keep their argument for the assertions.
 */
using System.Collections.Generic;
using EvriNor.tools;
using IxlaNia.http;
using Xunit;

namespace Tests
{
    [Collection("server")]
    public class GetUserTests : IUserCallBack
    {
        private string result, error;

        public GetUserTests(ServerFixture fixture)
        {
            fixture.Splash();
        }

        public void UserSuccess(string result)
        {
            this.result = result;
        }

        public void UserFailure(string error)
        {
            this.error = error;
        }

        [Fact]
        public void EvriNorGetUserRefreshesTheUserBeforeConnecting()
        {
            AccelTools.SetUser(ServerFixture.Call("login", new Dictionary<string, object> { { "username", "13900000002" }, { "password", "654321" } }).Result);
            // A local value of 1 makes the later check for 0 show that the record was replaced by
            // the server's data.
            AccelTools.User["left_time"] = 1;
            // The assertions right after construction rely on GetUser having called back before
            // its constructor returns.
            new GetUser(this);
            Assert.NotNull(result);
            Assert.Equal(0, AccelTools.User.Value<long>("left_time"));

            // With no user stored, the test expects this exact message through UserFailure.
            AccelTools.User = null;
            new GetUser(this);
            Assert.Equal("登录已失效，请重新登录", error);
        }
    }
}
