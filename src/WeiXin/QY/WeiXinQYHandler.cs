/*
 * Builds each request URL from the WeiXinQYApiUrl appSetting, sends it with WebClient as a GET or
 * a JSON POST, and reads the JSON answer into the caller's answer type. A network failure becomes
 * an errcode -1 answer instead of an exception. Callers get a token from GetAccessToken first and
 * pass its access_token to the other calls. _corpId and _secret are the defaults when no corp id
 * is given or the app has no secret of its own. CorpId, Sha1Hex and ApiUrl are also used by the
 * callback and pay parts of this class.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WeiXin.QY
{
    /// <summary>
    /// Client of the enterprise WeChat API (paths under cgi-bin/) and of the pay API (pay/...), both
    /// relative to the appSetting WeiXinQYApiUrl. WeiXinBiz fills the fields from the configuration
    /// tables: app secrets, app attributes (callback Token and EncodingAESKey, as JSON) by
    /// "AppCode@CorpId", and pay accounts (PayNum, PayKey) by account.
    /// </summary>
    public partial class WeiXinQYHandler
    {
        /// <summary>
        /// Used whenever a corpId argument is null or empty, see CorpId.
        /// </summary>
        public string _corpId;
        /// <summary>
        /// Corp-wide secret, used when appId is empty or "appId@corpId" has no entry in _secrets.
        /// </summary>
        public string _secret;
        public string _corpCode;
        /// <summary>
        /// Keyed "appId@corpId", the same key form Decrypt uses for _attrs.
        /// </summary>
        public Dictionary<string, string> _secrets = new Dictionary<string, string>();
        public Dictionary<string, string> _attrs = new Dictionary<string, string>();
        public Dictionary<string, string> _attrsByName = new Dictionary<string, string>();
        /// <summary>
        /// Account name to a map holding PayNum and PayKey; the pay methods index it directly, so
        /// an unknown account throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> _payInfos = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Null-valued properties of POST bodies, such as those of an object passed to CreateUser,
        /// are left out of the JSON.
        /// </summary>
        static readonly JsonSerializerSettings postSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        static string ApiUrl(string path)
        {
            // Read on every call, so a missing setting fails each request rather than
            // construction.
            string baseUrl = ConfigurationManager.AppSettings["WeiXinQYApiUrl"];
            if (string.IsNullOrEmpty(baseUrl)) throw new ConfigurationErrorsException("appSetting WeiXinQYApiUrl is not set");
            // Trailing slashes are trimmed so the join has exactly one: base "x/" with path
            // "cgi-bin/gettoken" gives "x/cgi-bin/gettoken".
            return baseUrl.TrimEnd('/') + "/" + path;
        }

        /// <summary>
        /// Null becomes an empty value, and escaping keeps a value containing &amp; or = from
        /// splitting the query string.
        /// </summary>
        static string Q(string value) => Uri.EscapeDataString(value ?? "");

        /// <summary>GET (body null) or POST; an unreachable API answers errcode -1 as the API does when busy.</summary>
        static T Call<T>(string path, object body = null)
        {
            string text;
            try
            {
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    if (body == null) text = wc.DownloadString(ApiUrl(path));
                    else
                    {
                        wc.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                        text = wc.UploadString(ApiUrl(path), JsonConvert.SerializeObject(body, postSettings));
                    }
                }
            }
            catch (WebException e)
            {
                // Covers both an unreachable host and a non-success HTTP status, since WebClient
                // throws WebException for each. Every answer type then deserializes with errcode
                // -1 and the exception's message.
                text = new JObject { ["errcode"] = -1, ["errmsg"] = e.Message }.ToString();
            }
            // Only WebException is caught; an answer that is not valid JSON throws here to the
            // caller.
            return JsonConvert.DeserializeObject<T>(text);
        }

        string CorpId(string corpId) => string.IsNullOrEmpty(corpId) ? _corpId : corpId;

        /// <summary>
        /// Lowercase hex of the SHA-1 over the UTF-8 bytes; it gives both the JS-API signature and
        /// the callback msg_signature check.
        /// </summary>
        static string Sha1Hex(string text)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Token of the app's secret ("appId@corpId" in _secrets), or of the corp secret when the app
        /// has none; corpId "" means _corpId.
        /// </summary>
        public AccessToken GetAccessToken(string appId, string corpId)
        {
            corpId = CorpId(corpId);
            string secret;
            // The app's own secret wins; for example, appId "A" with corp "C" uses _secrets["A@C"]
            // when that key exists.
            if (string.IsNullOrEmpty(appId) || !_secrets.TryGetValue(appId + "@" + corpId, out secret)) secret = _secret;
            var t = Call<AccessToken>("cgi-bin/gettoken?corpid=" + Q(corpId) + "&corpsecret=" + Q(secret));
            // A refused token request leaves access_token empty rather than null, so callers can
            // test it with IsNullOrEmpty.
            t.access_token = t.access_token ?? "";
            // Local time of this call plus the lifetime the API gave; for example, expires_in 7200
            // gives two hours from now.
            t.expires_at = DateTime.Now.AddSeconds(t.expires_in);
            return t;
        }

        /// <summary>The member signed in by an OAuth code.</summary>
        public UserInfo GetUserInfo(string access_token, string code) =>
            Call<UserInfo>("cgi-bin/user/getuserinfo?access_token=" + Q(access_token) + "&code=" + Q(code));

        /// <summary>
        /// A failed call keeps errcode at -1 through UserInfo2's initializer, so it never reads as
        /// success.
        /// </summary>
        public UserInfo2 GetUserInfo2(string access_token, string userId) =>
            Call<UserInfo2>("cgi-bin/user/get?access_token=" + Q(access_token) + "&userid=" + Q(userId));

        public OpenIdResult Usercode2OpenId(string access_token, string userId) =>
            Call<OpenIdResult>("cgi-bin/user/convert_to_openid?access_token=" + Q(access_token), new { userid = userId });

        /// <summary>
        /// Adding agentid asks the API to also return appid.
        /// </summary>
        public OpenIdResult Usercode2OpenId(string access_token, string userId, int agentId) =>
            Call<OpenIdResult>("cgi-bin/user/convert_to_openid?access_token=" + Q(access_token), new { userid = userId, agentid = agentId });

        /// <summary>
        /// The JS-API config of a page: sha1 over jsapi_ticket, noncestr, timestamp and url; appId is
        /// the corp id. An empty package when the ticket is refused.
        /// </summary>
        public SignaturePackage GetSignaturePackage(string access_token, string url, string appId, string corpId)
        {
            var ticket = Call<Ticket>("cgi-bin/get_jsapi_ticket?access_token=" + Q(access_token));
            // A failure yields a package with every field at its default, so callers must check
            // signature or appId.
            if (ticket.errcode != 0 || string.IsNullOrEmpty(ticket.ticket)) return new SignaturePackage();
            var sp = new SignaturePackage { appId = CorpId(corpId), nonceStr = Common.Generate.NonceStr(), timestamp = long.Parse(Common.Generate.TimeStamp()), url = url };
            // The keys are in ascii order and url is hashed unescaped, exactly as given.
            sp.rawString = "jsapi_ticket=" + ticket.ticket + "&noncestr=" + sp.nonceStr + "&timestamp=" + sp.timestamp + "&url=" + url;
            sp.signature = Sha1Hex(sp.rawString);
            return sp;
        }

        SendResult Send(string access_token, string agentid, string touser, string toparty, string totag, string msgtype, object content, int safe = 0)
        {
            int agent;
            var body = new Dictionary<string, object>
            {
                ["touser"] = touser, ["toparty"] = toparty, ["totag"] = totag, ["msgtype"] = msgtype,
                ["agentid"] = int.TryParse(agentid, out agent) ? (object)agent : agentid, [msgtype] = content, ["safe"] = safe
            };
            return Call<SendResult>("cgi-bin/message/send?access_token=" + Q(access_token), body);
        }

        public SendResult SendText(string text, string access_token, string agentid, string touser, string toparty, string totag, string safe) =>
            Send(access_token, agentid, touser, toparty, totag, "text", new { content = text }, safe == "1" ? 1 : 0);

        /// <summary>A news message of one article.</summary>
        public SendResult SendNews(string title, string desc, string url, string imgUrl, string access_token, string agentid, string touser, string toparty, string totag) =>
            Send(access_token, agentid, touser, toparty, totag, "news", new { articles = new[] { new { title, description = desc, url, picurl = imgUrl } } });

        public SendResult SendTextCard(string title, string desc, string url, string btntxt, string access_token, string agentid, string touser, string toparty, string totag) =>
            Send(access_token, agentid, touser, toparty, totag, "textcard", new { title, description = desc, url, btntxt });

        /// <summary>Writes the media to filepath; answers 0, the API's errcode, or -1 when unreachable.</summary>
        public int DownloadMedia(string access_token, string mediaId, string filepath)
        {
            try
            {
                using (var wc = new WebClient())
                {
                    byte[] bytes = wc.DownloadData(ApiUrl("cgi-bin/media/get?access_token=" + Q(access_token) + "&media_id=" + Q(mediaId)));
                    string type = wc.ResponseHeaders[HttpResponseHeader.ContentType] ?? "";
                    // The API signals an error with a JSON or text body instead of media, so its
                    // errcode is returned and no file is written.
                    if (type.StartsWith("application/json") || type.StartsWith("text/plain"))
                        return (int)JObject.Parse(Encoding.UTF8.GetString(bytes))["errcode"];
                    // Only WebException is caught; a failure writing the file throws to the
                    // caller.
                    File.WriteAllBytes(filepath, bytes);
                    return 0;
                }
            }
            catch (WebException)
            {
                return -1;
            }
        }

        public BaseResponse CreateUser(string access_token, UserInfo0 u) =>
            Call<BaseResponse>("cgi-bin/user/create?access_token=" + Q(access_token), u);

        /// <summary>Members of a department (and its sub-departments when fetchChild is 1); empty on error.</summary>
        public List<UserInfo0> GetUserList(string access_token, int departmentId, int fetchChild)
        {
            var o = Call<JObject>("cgi-bin/user/list?access_token=" + Q(access_token) + "&department_id=" + departmentId + "&fetch_child=" + fetchChild);
            // A network failure gives errcode -1, so the result is an empty list, the same as any
            // API error.
            return (long)o["errcode"] == 0 && o["userlist"] != null ? o["userlist"].ToObject<List<UserInfo0>>() : new List<UserInfo0>();
        }
    }
}
