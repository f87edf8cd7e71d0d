/*
 * Signs users in over HTTP through the shared portal host and reads the JSON answer: success with
 * the tenant data for a known code, and a refusal msg otherwise.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    [Collection("portal")]
    public class AccountTests
    {
        readonly PortalHost host;
        public AccountTests(PortalHost host) { this.host = host; }

        [Fact]
        public void Login_fills_the_session_and_refuses_unknown_or_disabled_users()
        {
            var ok = JObject.Parse(host.GetText("Account/Login?userCode=admin"));
            Assert.True((bool)ok["success"]);
            Assert.Equal("FC", (string)ok["data"]["TenantCode"]);

            var unknown = JObject.Parse(host.GetText("Account/Login?userCode=nobody"));
            Assert.False((bool)unknown["success"]);
            Assert.Equal("用户不存在", (string)unknown["msg"]);
            // A disabled user is refused with its own msg, distinct from the one for an unknown
            // code.
            Assert.Equal("用户已停用", (string)JObject.Parse(host.GetText("Account/Login?userCode=retired"))["msg"]);
        }
    }
}
