using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Portal.Tests
{
    /// <summary>WeiXinBiz against the enterprise WeChat stand-in (corp wwportalcorp01, app 1000002, member admin).</summary>
    [Collection("portal")]
    public class WeiXinBizTests
    {
        readonly PortalHost host;
        public WeiXinBizTests(PortalHost host) { this.host = host; }

        /// <summary>
        /// Twelve hex characters of a fresh GUID; the field is static, so every test in the class
        /// shares the same value within one run.
        /// </summary>
        static readonly string id = Guid.NewGuid().ToString("N").Substring(0, 12);
        static string Q(string s) => Uri.EscapeDataString(s);
        JObject Get(string path) => JObject.Parse(host.GetText("WeiXinBiz/" + path));
        /// <summary>
        /// Reads the whole log on every call; SingleOrDefault gives null when no line holds the
        /// text and throws when two do, so the text must be unique, which the run id ensures.
        /// </summary>
        static JObject Sent(string text) =>
            File.ReadAllLines("/tmp/portal-run/weixin-messages.jsonl").Where(l => l.Contains(text)).Select(JObject.Parse).SingleOrDefault();
        /// <summary>
        /// Blocks on Result with a new HttpClient for each call; the reply is returned as text.
        /// </summary>
        static string StandIn(string path) => new HttpClient().GetStringAsync("http://127.0.0.1:8082/" + path).Result;
        /// <summary>
        /// Lowercase hex of the hash of the UTF-8 bytes, the format the signatures are compared in.
        /// </summary>
        static string Hex(HashAlgorithm h, string s) => string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));

        [Fact]
        public void Access_token_and_sign_in_by_OAuth_code()
        {
            // A known app gives errcode 0 and a non-empty token.
            var t = Get("GetAccessToken?appId=1000002");
            Assert.Equal(0, (int)t["errcode"]);
            Assert.NotEqual("", (string)t["access_token"]);
            // GetUsercode returns the member id as plain text, not JSON.
            Assert.Equal("admin", host.GetText("WeiXinBiz/GetUsercode?code=code-admin&appId=1000002"));
            Assert.Equal("device-admin", (string)Get("GetUserInfo?code=code-admin")["DeviceId"]);
            Assert.Equal("管理员", (string)Get("GetUserInfo2?userId=admin&agentId=1000002")["name"]);
            // An unknown code signs no one in.
            Assert.Equal("", host.GetText("WeiXinBiz/GetUsercode?code=code-nobody"));
            // A bad code passes the API's own error code through in errcode.
            Assert.Equal(40029, (int)Get("GetUserInfo?code=bad")["errcode"]);
        }

        [Fact]
        public void Signature_package_signs_ticket_nonce_timestamp_and_url()
        {
            // The page URL carries the run id, so the signed string differs on each run.
            string url = "http://127.0.0.1:8080/oa/page?x=" + id;
            var sp = Get("GetSignaturePackage?appId=1000002&url=" + Q(url));
            string raw = (string)sp["rawString"];
            Assert.Equal("wwportalcorp01", (string)sp["appId"]);
            // The raw string starts with the ticket field (13 characters, "jsapi_ticket=") and
            // ends with the timestamp and the URL as given, not escaped.
            Assert.Equal("jsapi_ticket=", raw.Substring(0, 13));
            Assert.EndsWith("&timestamp=" + sp["timestamp"] + "&url=" + url, raw);
            // The signature is recomputed here as lowercase SHA-1 hex of rawString, so the
            // endpoint must sign exactly that string.
            Assert.Equal(Hex(SHA1.Create(), raw), (string)sp["signature"]);
        }

        [Fact]
        public void Text_news_and_text_card_reach_the_member()
        {
            // The text sent appears unchanged as text.content in the logged message.
            Assert.Equal(0, (int)Get("SendText?agentid=1000002&touser=admin&text=t-" + id)["errcode"]);
            Assert.Equal("t-" + id, (string)Sent("t-" + id)["text"]["content"]);
            // SendNews passes imgUrl through as the article's picurl.
            Get("SendNews?agentid=1000002&touser=admin&title=n-" + id + "&desc=d&url=u&imgUrl=" + Q("http://127.0.0.1:8080/p.png"));
            Assert.Equal("http://127.0.0.1:8080/p.png", (string)Sent("n-" + id)["news"]["articles"][0]["picurl"]);
            // toparty sends to department 2 instead of a member, and the button text is passed
            // through as given.
            Get("SendTextCard?agentid=1000002&toparty=2&title=c-" + id + "&desc=d&url=u&btntxt=" + Q("详情"));
            var card = Sent("c-" + id);
            Assert.Equal("2", (string)card["toparty"]);
            Assert.Equal("详情", (string)card["textcard"]["btntxt"]);
            // No known recipient: the API's error, nothing sent.
            Assert.Equal(81013, (int)Get("SendText?agentid=1000002&touser=nobody&text=x-" + id)["errcode"]);
            Assert.Null(Sent("x-" + id));
        }

        [Fact]
        public void Bad_secret_gives_no_token_and_sends_nothing()
        {
            // Adds app 1000099 with a secret that the service rejects; NOT EXISTS keeps one such
            // row however often the test runs.
            PortalHost.Sql("INSERT INTO \"TitWeiXinApp\" (\"Code\", \"Name\", \"Secret\", \"Account\") SELECT '1000099', '错误密钥', 'wrong-secret', 'Main' " +
                "WHERE NOT EXISTS (SELECT 1 FROM \"TitWeiXinApp\" WHERE \"Code\" = '1000099')");
            var t = Get("GetAccessToken?appId=1000099");
            // The token request fails with the API's error code and an empty token.
            Assert.Equal(40001, (int)t["errcode"]);
            Assert.Equal("", (string)t["access_token"]);
            // Without a token, SendText reports -1 instead of an API code, and nothing reaches the
            // log.
            Assert.Equal(-1, (int)Get("SendText?agentid=1000099&touser=admin&text=b-" + id)["errcode"]);
            Assert.Null(Sent("b-" + id));
        }

        [Fact]
        public void Messages_2DB_are_queued_for_the_app()
        {
            // Shared query tail: the account and the app name pick which app the queued messages
            // belong to.
            string app = "&account=Main&source=test&creator=1&touser=admin&appName=" + Q("考勤打卡");
            // The 2DB variants write to TitWeiXinMessage instead of sending, and answer "0" on
            // success.
            Assert.Equal("0", host.GetText("WeiXinBiz/SendText2DB?text=q1-" + id + app));
            Assert.Equal("0", host.GetText("WeiXinBiz/SendNews2DB?title=q2-" + id + "&desc=d&url=u&imgUrl=i" + app));
            Assert.Equal("0", host.GetText("WeiXinBiz/SendTextCard2DB?title=q3-" + id + "&desc=d&url=u&btntxt=b" + app));
            // The app name is resolved within account Main to AgentId 1000002, and MsgType records
            // the kind of message.
            Assert.Equal("Text|1000002|admin", PortalHost.Sql("SELECT \"MsgType\" || '|' || \"AgentId\" || '|' || \"ToUser\" FROM \"TitWeiXinMessage\" WHERE \"Content\" = @p0", "q1-" + id));
            // The LIKE pattern "q_-" matches the news and the card titles; ordering by Iid gives
            // them in the order they were queued.
            Assert.Equal("News,TextCard", PortalHost.Sql("SELECT string_agg(\"MsgType\", ',' ORDER BY \"Iid\") FROM \"TitWeiXinMessage\" WHERE \"Title\" LIKE @p0", "q_-" + id));
            // An app the account does not have: nothing queued.
            Assert.Equal("1", host.GetText("WeiXinBiz/SendText2DB?text=q4-" + id + "&account=Main&appName=none&source=test&creator=1"));
            Assert.Equal(0L, PortalHost.Sql("SELECT count(*) FROM \"TitWeiXinMessage\" WHERE \"Content\" = @p0", "q4-" + id));
        }

        [Fact]
        public void Media_is_downloaded_to_the_file()
        {
            string path = "/tmp/portal-run/media-" + id + ".png";
            Assert.Equal("0", host.GetText("WeiXinBiz/DownloadMedia?mediaId=MEDIA-PORTAL-1&appId=1000002&filepath=" + Q(path)));
            // Bytes 1 to 3 of a PNG file header are the ASCII letters PNG, which proves the binary
            // body was written as is.
            Assert.Equal("PNG", Encoding.ASCII.GetString(File.ReadAllBytes(path), 1, 3));
            // With no appId and an unknown media id, the API error code comes back as text and no
            // file is created.
            Assert.Equal("40007", host.GetText("WeiXinBiz/DownloadMedia?mediaId=NONE&filepath=" + Q(path + ".no")));
            Assert.False(File.Exists(path + ".no"));
        }

        [Fact]
        public void Created_user_is_listed_in_its_department()
        {
            // The member is sent wrapped in a "u" property and placed in department 2.
            string body = "{\"u\":{\"userid\":\"u" + id + "\",\"name\":\"测试\",\"department\":[2],\"email\":\"u" + id + "@portal.local\"}}";
            Assert.Equal(0, (int)JObject.Parse(host.PostJson("WeiXinBiz/CreateUser", body))["errcode"]);
            // Creating the same userid again is refused with an error code from the API.
            Assert.Equal(60102, (int)JObject.Parse(host.PostJson("WeiXinBiz/CreateUser", body))["errcode"]);
            // Listing department 1 with children includes the member placed in department 2;
            // fetchChild=0 limits the list to department 1 itself, which is empty.
            var ids = JArray.Parse(host.GetText("WeiXinBiz/GetUserList?departmentId=1")).Select(u => (string)u["userid"]).ToList();
            Assert.Contains("u" + id, ids);
            Assert.Contains("admin", ids);
            Assert.Empty(JArray.Parse(host.GetText("WeiXinBiz/GetUserList?departmentId=1&fetchChild=0")));
        }

        [Fact]
        public void User_id_converts_to_openid()
        {
            // The default mode and mode=1 with an agentId give the same openid; an unknown member
            // or an unknown account gives an empty string.
            Assert.Equal("openid-admin", host.GetText("WeiXinBiz/GetOpenId?userId=admin&corpCode=Main"));
            Assert.Equal("openid-admin", host.GetText("WeiXinBiz/GetOpenId?userId=admin&corpCode=Main&mode=1&agentId=1000002"));
            Assert.Equal("", host.GetText("WeiXinBiz/GetOpenId?userId=nobody&corpCode=Main"));
            Assert.Equal("", host.GetText("WeiXinBiz/GetOpenId?userId=admin&corpCode=NoSuchAccount"));
        }

        [Fact]
        public void Unified_order_stays_unpaid_until_the_notification()
        {
            // out_trade_no and nonce_str carry the run id, so each run places a new order.
            string order = "WeiXinBiz/PayUnifiedOrder_JSAPI?account=Main&openid=openid-admin&body=b&out_trade_no=T" + id +
                "&total_fee=100&spbill_create_ip=127.0.0.1&notify_url=" + Q("http://127.0.0.1:8080/notify") + "&nonce_str=" + id;
            var pay = JObject.Parse(host.GetText(order));
            Assert.StartsWith("prepay_id=wx", (string)pay["package"]);
            // The expected paySign is the five fields in alphabetical order, joined as k=v with
            // "&", followed by the merchant key, then hashed with MD5 and given in uppercase hex.
            string signed = string.Join("&", new[] { "appId", "nonceStr", "package", "signType", "timeStamp" }.Select(k => k + "=" + pay[k])) + "&key=portalpaykey0123456789abcdefABCD";
            Assert.Equal(Hex(MD5.Create(), signed).ToUpperInvariant(), (string)pay["paySign"]);
            // Unpaid: the same order again gets the same prepay id.
            Assert.Equal((string)pay["package"], (string)JObject.Parse(host.GetText(order))["package"]);
            // GetSignKey returns a 32-character uppercase hex string.
            Assert.Matches("^[0-9A-F]{32}$", host.GetText("WeiXinBiz/GetSignKey?account=Main&nonce_str=" + id));
            // Unknown pay account: the code throws.
            Assert.Equal(500, (int)host.Get(order.Replace("account=Main", "account=None")).StatusCode);

            // The service marks the order as paid and returns the notification body it would post.
            string notify = StandIn("test/paid?mch_id=1230000109&out_trade_no=T" + id);
            // GetNotifyData checks the notification for the account and returns its fields as
            // JSON.
            var data = JObject.Parse(host.PostJson("WeiXinBiz/GetNotifyData", new JObject { ["s"] = notify, ["account"] = "Main" }.ToString()));
            Assert.Equal("T" + id, (string)data["out_trade_no"]);
            Assert.Equal("SUCCESS", (string)data["result_code"]);
            Assert.Equal(500, (int)host.Get(order).StatusCode);   // paid now: the pay API answers ORDERPAID
            // Replacing "100" with "1" changes the notification body after it was signed, so its
            // check must fail with HTTP 500.
            Assert.Equal(500, (int)host.Client.PostAsync("WeiXinBiz/GetNotifyData", new StringContent(new JObject { ["s"] = notify.Replace("100", "1"), ["account"] = "Main" }.ToString(), Encoding.UTF8, "application/json")).Result.StatusCode);
            // The reply to the pay API is XML with the code and message in CDATA sections.
            Assert.Equal("<xml><return_code><![CDATA[SUCCESS]]></return_code><return_msg><![CDATA[OK]]></return_msg></xml>",
                host.GetText("WeiXinBiz/CreateWxPayData?code=SUCCESS&msg=OK&wxApp=1000002"));
        }

        [Fact]
        public void Callback_is_verified_and_decrypted()
        {
            // The service returns an encrypted echo string together with the signature, timestamp
            // and nonce that go with it.
            var check = JObject.Parse(StandIn("test/callback?agentid=1000002&msg=echo-" + id));
            string q = "&appId=1000002&timestamp=" + check["timestamp"] + "&nonce=" + check["nonce"] + "&echostr=" + Q((string)check["encrypt"]);
            // A matching signature makes ReceiveCheck return the decrypted echo; a wrong one
            // returns an empty string.
            Assert.Equal("echo-" + id, host.GetText("WeiXinBiz/ReceiveCheck?msg_signature=" + check["msg_signature"] + q));
            Assert.Equal("", host.GetText("WeiXinBiz/ReceiveCheck?msg_signature=bad" + q));

            // This time the encrypted payload is a text message in XML.
            var cb = JObject.Parse(StandIn("test/callback?agentid=1000002&msg=" + Q("<xml><MsgType>text</MsgType><Content>hi-" + id + "</Content></xml>")));
            var body = new JObject { ["s"] = cb["xml"], ["appId"] = "1000002", ["msg_signature"] = cb["msg_signature"], ["timestamp"] = cb["timestamp"], ["nonce"] = cb["nonce"] };
            // ReceiveMsg checks and decrypts the XML, and returns the message fields as JSON,
            // including Content.
            Assert.Equal("hi-" + id, (string)JObject.Parse(host.PostJson("WeiXinBiz/ReceiveMsg", body.ToString()))["Content"]);
        }
    }
}
