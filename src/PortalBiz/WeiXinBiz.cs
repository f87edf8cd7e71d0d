/*
 * Wraps WeiXin.QY.WeiXinQYHandler in static methods for enterprise WeChat and WeChat Pay calls.
 * Most methods build a handler with GetWeiXinQYHandler, request an access token for the given app
 * and corp, and make the real call only when that token call returns errcode 0 and a non-empty
 * token. Otherwise they return a default-constructed result, and many serialize it to JSON. The
 * *2DB methods make no API call: they hand message content to a stored procedure and return its
 * output code. Payment methods check a unified-order response and return a signed JSAPI parameter
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using MyCmn;
using MyCmn.Web;
using MyOql;
using MyEnt;
using MyEnt.SysGroup;
using MyEnt.ItGroup;
using Runtimec.Log;

namespace PortalBiz
{
    #region WeiXinBiz

    /// <summary>
    /// Static entry points that all go through GetWeiXinQYHandler first, so each call reloads
    /// whatever handler settings are empty and then requests its own token.
    /// </summary>
    public class WeiXinBiz
    {
        /// <summary>
        /// Creates a handler and fills each credential field or lookup dictionary only while it is
        /// null/empty or has no entries, so values already present are kept. Every query uses
        /// dbo.SkipPower, so it reads the config, app, account and pay tables without the current
        /// user's data-permission filter.
        /// </summary>
        public static WeiXin.QY.WeiXinQYHandler GetWeiXinQYHandler()
        {
            var wxh = new WeiXin.QY.WeiXinQYHandler();
            if (wxh._corpId == null || wxh._corpId == "")
            {
                // Reads the Value of the TsConfig row whose Key is WXQY_CorpId. The secret and the
                // TenantId-based corp code below are read the same way.
                wxh._corpId = (string)dbo.SkipPower(dbo.Select<TsConfigRule>(dbr.Sys.TsConfig, o => o.Value).Where(o => o.Key == "WXQY_CorpId")).ToScalar();
            }
            if (wxh._secret == null || wxh._secret == "")
            {
                wxh._secret = (string)dbo.SkipPower(dbo.Select<TsConfigRule>(dbr.Sys.TsConfig, o => o.Value).Where(o => o.Key == "WXQY_Secret")).ToScalar();
            }
            if (wxh._corpCode == null || wxh._corpCode == "")
            {
                wxh._corpCode = (string)dbo.SkipPower(dbo.Select<TsConfigRule>(dbr.Sys.TsConfig, o => o.Value).Where(o => o.Key == "TenantId")).ToScalar();
            }
            if (wxh._secrets == null || wxh._secrets.Count == 0)
            {
                // Joins each app to its account and treats an app with a null Account as belonging
                // to the account coded "Main". Each key is built as app Code + "@" + account
                // CorpId, so app code 1000002 under CorpId abc gives the key "1000002@abc".
                var ls = dbo.SkipPower(dbo.Select<TitWeiXinAppRule>(
                    dbr.It.TitWeiXinApp,
                    o => new ColumnClip[] { o.Secret })
                    .Join<TitWeiXinAccountRule>(dbr.It.TitWeiXinAccount, (a, b) => a.Account.IsNull("Main") == b.Code, o => new ColumnClip[]{
                    (dbr.It.TitWeiXinApp.Code+"@"+o.CorpId).As("AppId")})).ToDictList();
                // All is used only as a loop: the lambda always returns true, so every row is
                // visited. Dictionary.Add throws on a duplicate key, so each app-code/corp pair
                // must appear once.
                ls.All(o =>
                {
                    wxh._secrets.Add(o["AppId"].ToString(), o["Secret"].ToString());
                    return true;
                });
            }
            if (wxh._attrs == null || wxh._attrs.Count == 0)
            {
                // Uses the same "Code@CorpId" keys as the secrets map, but stores the app's Attr,
                // with a null Attr turned into "".
                var ls = dbo.SkipPower(dbo.Select<TitWeiXinAppRule>(
                    dbr.It.TitWeiXinApp,
                    o => new ColumnClip[] { o.Attr.IsNull("") })
                    .Join<TitWeiXinAccountRule>(dbr.It.TitWeiXinAccount, (a, b) => a.Account.IsNull("Main") == b.Code, o => new ColumnClip[]{
                    (dbr.It.TitWeiXinApp.Code+"@"+o.CorpId).As("AppId")})).ToDictList();
                ls.All(o =>
                {
                    wxh._attrs.Add(o["AppId"].ToString(), o["Attr"].ToString());
                    return true;
                });
            }
            if (wxh._attrsByName == null || wxh._attrsByName.Count == 0)
            {
                // Groups apps by Name and takes the largest Attr in each group, so several apps
                // sharing a name collapse into one entry keyed by that name.
                var ls = dbo.SkipPower(dbo.Select<TitWeiXinAppRule>(
                    dbr.It.TitWeiXinApp,
                    o => new ColumnClip[] { o.Name, o.Attr.IsNull("").Max() })
                    .GroupBy(dbr.It.TitWeiXinApp.Name)).ToDictList();
                ls.All(o =>
                {
                    wxh._attrsByName.Add(o["Name"].ToString(), o["Attr"].ToString());
                    return true;
                });
            }
            if (wxh._payInfos == null || wxh._payInfos.Count == 0)
            {
                // Keyed by WXAccount. Each value is a small dictionary holding PayNum, taken from
                // the pay account's Code, and PayKey. PayUnifiedOrder_JSAPI reads PayKey from it
                // to sign the JSAPI parameters.
                var ls = dbo.SkipPower(dbo.Select<TitWeiXinPayAccountRule>(
                    dbr.It.TitWeiXinPayAccount,
                    o => new ColumnClip[] { o.WXAccount, o.Code.As("PayNum"), o.PayKey }
                )).ToDictList();
                ls.All(o =>
                {
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    d.Add("PayNum", o["PayNum"].ToString());
                    d.Add("PayKey", o["PayKey"].ToString());
                    wxh._payInfos.Add(o["WXAccount"].ToString(), d);
                    return true;
                });
            }
            return wxh;
        }

        /// <summary>
        /// Exchanges an OAuth code for the user's UserId. Returns "" when the token request fails
        /// or the user lookup returns a non-zero errcode or an empty UserId. The lookup's errcode
        /// and errmsg are logged under WeiXinLogin.
        /// </summary>
        public static string GetUsercode(string code, string appId = "", string corpId = "")
        {
            string userCode = "";
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(appId, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                var u = wxh.GetUserInfo(t.access_token, code);
                Logger.LogLine(u.errcode + ":" + u.errmsg, "WeiXinLogin");
                if (u.errcode == 0 && u.UserId != "")
                {
                    userCode = u.UserId;
                }
            }
            return userCode;
        }
        /// <summary>
        /// Unlike GetUsercode, returns the handler's UserInfo unfiltered, so the caller must check
        /// its errcode. If no token is obtained, an empty UserInfo is returned.
        /// </summary>
        public static WeiXin.QY.UserInfo GetUserInfo(string code, string appId = "", string corpId = "")
        {
            WeiXin.QY.UserInfo u = new WeiXin.QY.UserInfo();
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(appId, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                u = wxh.GetUserInfo(t.access_token, code);
            }
            return u;
        }
        /// <summary>
        /// Serializes the whole token result, errcode included, so a failed token request still
        /// yields JSON that the caller can inspect.
        /// </summary>
        public static string GetAccessToken(string appId = "", string corpId = "")
        {
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(appId, corpId);
            var o = Newtonsoft.Json.Linq.JObject.FromObject(t);
            return o.ToJson();
        }
        /// <summary>
        /// url is the page address the signature package is built for. If the token fails, the
        /// empty package is serialized instead, and only the appId/corpId line is logged.
        /// </summary>
        public static string GetSignaturePackage(string url, string appId = "", string corpId = "")
        {
            var sp = new WeiXin.QY.SignaturePackage();
            var wxh = GetWeiXinQYHandler();
            Logger.LogLine("AppId=" + appId + "&CorpId=" + corpId, "WeixinBiz.log");
            var t = wxh.GetAccessToken(appId, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                sp = wxh.GetSignaturePackage(t.access_token, url, appId, corpId);
                Logger.LogLine("Signature.url=" + url, "WeixinBiz.log");
            }
            var o = Newtonsoft.Json.Linq.JObject.FromObject(sp);
            return o.ToJson();
        }

        #region SendText
        /// <summary>
        /// agentid serves both as the app id when requesting the token and as the sending agent.
        /// The trailing "0" is passed to the handler as-is.
        /// </summary>
        public static string SendText(string text, string agentid, string touser = "", string toparty = "", string totag = "", string corpId = "")
        {
            var sr = new WeiXin.QY.SendResult();
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(agentid, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                sr = wxh.SendText(text, t.access_token, agentid, touser, toparty, totag, "0");
            }
            var o = Newtonsoft.Json.Linq.JObject.FromObject(sr);
            return o.ToJson();
        }
        /// <summary>
        /// Queues the text instead of sending it. The first procedure argument is the current local
        /// time as a 17-digit string down to milliseconds. The text goes in the description
        /// position, with url and title empty, and "Text" marks the message type. The procedure's
        /// output code is returned.
        /// </summary>
        public static int SendText2DB(string text, string account, string appName, string source, long creator, string touser = "", string toparty = "", string totag = "")
        {
            var code = 0;
            dbr.SpItCreateWeiXin(
                DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                "",
                "",
                text,
                account,
                appName,
                touser, toparty, totag, source, creator, "Text",
                ref code);

            return code;
        }
        #endregion

        #region SendNews
        /// <summary>
        /// Same token-then-send flow as SendText, with no extra flag argument. An empty SendResult
        /// is serialized when no token is obtained.
        /// </summary>
        public static string SendNews(string title, string desc, string url, string imgUrl, string agentid, string touser = "", string toparty = "", string totag = "", string corpId = "")
        {
            var sr = new WeiXin.QY.SendResult();
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(agentid, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                sr = wxh.SendNews(title, desc, url, imgUrl, t.access_token, agentid, touser, toparty, totag);
            }
            var o = Newtonsoft.Json.Linq.JObject.FromObject(sr);
            return o.ToJson();
        }
        /// <summary>
        /// Stores url, title and desc in their own procedure positions and marks the row "News".
        /// Otherwise it matches SendText2DB.
        /// </summary>
        public static int SendNews2DB(string title, string desc, string url, string imgUrl, string account, string appName, string source, long creator, string touser = "", string toparty = "", string totag = "")
        {
            var code = 0;
            dbr.SpItCreateWeiXin(
                DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                url,
                title,
                desc,
                account,
                appName,
                touser, toparty, totag, source, creator, "News",
                ref code);

            return code;
        }
        #endregion

        #region SendTextCard
        /// <summary>
        /// Sends a text card whose button label is btntxt. It follows the same token guard and JSON
        /// result as SendNews.
        /// </summary>
        public static string SendTextCard(string title, string desc, string url, string btntxt, string agentid, string touser = "", string toparty = "", string totag = "", string corpId = "")
        {
            var sr = new WeiXin.QY.SendResult();
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(agentid, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                sr = wxh.SendTextCard(title, desc, url, btntxt, t.access_token, agentid, touser, toparty, totag);
            }
            var o = Newtonsoft.Json.Linq.JObject.FromObject(sr);
            return o.ToJson();
        }
        /// <summary>
        /// Marks the row "TextCard" and passes url, title and desc in the same positions as
        /// SendNews2DB.
        /// </summary>
        public static int SendTextCard2DB(string title, string desc, string url, string btntxt, string account, string appName, string source, long creator, string touser = "", string toparty = "", string totag = "")
        {
            var code = 0;
            dbr.SpItCreateWeiXin(
                 DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                 url,
                 title,
                 desc,
                 account,
                 appName,
                 touser, toparty, totag, source, creator, "TextCard",
                 ref code);

            return code;
        }
        #endregion

        #region DownloadMedia
        /// <summary>
        /// Returns the handler's code for the download to filepath. When no token is obtained,
        /// nothing is downloaded and 0 is returned.
        /// </summary>
        public static int DownloadMedia(string mediaId, string filepath, string appId = "", string corpId = "")
        {
            var errcode = 0;
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(appId, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                errcode = wxh.DownloadMedia(t.access_token, mediaId, filepath);
            }
            return errcode;
        }
        #endregion

        /// <summary>
        /// corpCode is a TitWeiXinAccount Code. Its CorpId is looked up first, and "" is returned
        /// if no account matches or its CorpId is empty.
        /// </summary>
        public static string GetOpenId(string userId, string corpCode, int mode = 0, string agentId = "")
        {
            string openId = "";
            string corpId = (string)dbo.SkipPower(
                dbo.Select<TitWeiXinAccountRule>(dbr.It.TitWeiXinAccount, o => o.CorpId)
                .Where(o => o.Code == corpCode)).Take(1).ToScalar();
            if (String.IsNullOrEmpty(corpId))
                return "";
            var wxh = GetWeiXinQYHandler();
            // Unless mode is 1, the caller's agentId is replaced by the Code of the first app
            // linked to this account. mode 1 keeps the caller's agentId and also passes it to the
            // conversion as an int.
            if (mode != 1)
            {
                agentId = (string)dbo.SkipPower(dbo.Select<TitWeiXinAppRule>(dbr.It.TitWeiXinApp, o => o.Code)
                    .Where(o => o.Account == corpCode)).Take(1).ToScalar();
            }
            var t = wxh.GetAccessToken(agentId, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                if (mode != 1)
                {
                    // An openid is taken only when the conversion's errcode is 0; otherwise openId
                    // stays "".
                    var u = wxh.Usercode2OpenId(t.access_token, userId);
                    if (u.errcode == 0)
                    {
                        openId = u.openid;
                    }
                }
                else
                {
                    // ValueProc.AsInt turns the agentId string into the numeric agent id for the
                    // conversion call.
                    var u = wxh.Usercode2OpenId(t.access_token, userId, ValueProc.AsInt(agentId));
                    if (u.errcode == 0)
                    {
                        openId = u.openid;
                    }
                }
            }
            return openId;
        }

        /// <summary>
        /// Fetches one member's details by userId. Without a token it returns an empty UserInfo2.
        /// </summary>
        public static WeiXin.QY.UserInfo2 GetUserInfo2(string userId, string agentId = "", string corpId = "")
        {
            WeiXin.QY.UserInfo2 u = new WeiXin.QY.UserInfo2();
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(agentId, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                u = wxh.GetUserInfo2(t.access_token, userId);
            }
            return u;
        }
        /// <summary>
        /// Passes the member description u straight to the handler. Without a token it returns an
        /// empty BaseResponse.
        /// </summary>
        public static WeiXin.QY.BaseResponse CreateUser(WeiXin.QY.UserInfo0 u, string agentId = "", string corpId = "")
        {
            WeiXin.QY.BaseResponse r = new WeiXin.QY.BaseResponse();
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(agentId, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                r = wxh.CreateUser(t.access_token, u);
            }
            return r;
        }
        /// <summary>
        /// fetchChild is passed through unchanged and defaults to 1. Without a token the result is
        /// an empty list, not null.
        /// </summary>
        public static List<WeiXin.QY.UserInfo0> GetUserList(int departmentId, int fetchChild = 1, string agentId = "", string corpId = "")
        {
            List<WeiXin.QY.UserInfo0> l = new List<WeiXin.QY.UserInfo0>();
            var wxh = GetWeiXinQYHandler();
            var t = wxh.GetAccessToken(agentId, corpId);
            if (t.errcode == 0 && t.access_token != "")
            {
                l = wxh.GetUserList(t.access_token, departmentId, fetchChild);
            }
            return l;
        }
        #region 统一支付接口开始
        /// <summary>
        /// Places a unified order through the handler, then checks the response in order.
        /// return_code must be present and SUCCESS, result_code must be present and SUCCESS, and
        /// prepay_id must be non-empty. Each failure throws WxPayException.
        /// </summary>
        public static string PayUnifiedOrder_JSAPI(string corpId, string account, string openid, string body, string detail, string out_trade_no, int total_fee, string spbill_create_ip, string notify_url, string nonce_str, string device_info = "", string sign_type = "MD5", string attach = "", string fee_type = "CNY", string time_start = "", string time_expire = "", string goods_tag = "", string trade_type = "JSAPI", string product_id = "", string limit_pay = "")
        {
            var wxh = GetWeiXinQYHandler();
            WxPayAPI.WxPayData response = wxh.PayUnifiedOrder(corpId, account, openid, body, detail, out_trade_no, total_fee, spbill_create_ip, notify_url, nonce_str, device_info, sign_type, attach, fee_type, time_start, time_expire, goods_tag, trade_type, product_id, limit_pay);

            //【返回状态码】
            if (!response.IsSet("return_code") || response.GetValue("return_code").ToString() == "")
                throw new WxPayAPI.WxPayException("未能获取到通讯标识");
            // A failed communication reports the response's return_msg as the exception message.
            if (response.GetValue("return_code").ToString() != "SUCCESS")
                throw new WxPayAPI.WxPayException(response.GetValue("return_msg").ToString());
            //【业务结果】
            if (!response.IsSet("result_code") || response.GetValue("result_code").ToString() == "")
                throw new WxPayAPI.WxPayException("未能获取到结果标识");
            // A business failure message is built as "(" + err_code + ")" + err_code_des, so
            // err_code X and description Y give "(X)Y".
            if (response.GetValue("result_code").ToString() != "SUCCESS")
                throw new WxPayAPI.WxPayException("(" + response.GetValue("err_code").ToString() + ")" + response.GetValue("err_code_des").ToString());
            //【预支付交易会话标识】
            if (!response.IsSet("prepay_id") || response.GetValue("prepay_id").ToString() == "")
                throw new WxPayAPI.WxPayException("未能获取到预支付交易会话标识");

            // Indexing _payInfos by account throws if that account has no row in the pay account
            // table.
            string PayNum = wxh._payInfos[account]["PayNum"].ToString();
            string PayKey = wxh._payInfos[account]["PayKey"].ToString();
            // The WxPayData is created with the account's PayKey, which MakeSign uses. paySign is
            // set last so that it is computed over the five values set before it. signType here is
            // always MD5, whatever sign_type was passed for the order.
            WxPayAPI.WxPayData r = new WxPayAPI.WxPayData(PayKey);
            r.SetValue("appId", response.GetValue("appid"));
            r.SetValue("timeStamp", Common.Generate.TimeStamp());
            r.SetValue("nonceStr", Common.Generate.NonceStr());
            r.SetValue("package", "prepay_id=" + response.GetValue("prepay_id"));
            r.SetValue("signType", "MD5");
            r.SetValue("paySign", r.MakeSign());
            return r.ToJson();
        }
        /// <summary>
        /// Delegates to the handler using the account and nonce. Its only added step is loading the
        /// handler's settings.
        /// </summary>
        public static string GetSignKey(string account, string nonce_str)
        {
            var wxh = GetWeiXinQYHandler();
            return wxh.GetSignKey(account, nonce_str);
        }
        /// <summary>
        /// Hands the raw notification body s and the account to the handler, which returns the
        /// parsed pay data.
        /// </summary>
        public static WxPayAPI.WxPayData GetNotifyData(string s, string account)
        {
            var wxh = GetWeiXinQYHandler();
            return wxh.GetNotifyData(s, account);
        }
        /// <summary>
        /// Builds the reply to a pay notification from the code, message and wxApp through the
        /// handler.
        /// </summary>
        public static string CreateWxPayData(string code, string msg, string wxApp)
        {
            var wxh = GetWeiXinQYHandler();
            return wxh.CreateWxPayData(code, msg, wxApp);
        }
        #endregion


        /// <summary>
        /// Callback URL verification: the handler fills sEchoStr from the signed echostr. Any
        /// non-zero errcode clears it, so the caller returns "" instead of a partial value.
        /// </summary>
        public static string ReceiveCheck(string corpId, string appId, string msg_signature, string timestamp, string nonce, string echostr)
        {
            string sEchoStr = "";
            var wxh = GetWeiXinQYHandler();
            var errcode = wxh.ReceiveCheck(corpId, appId, msg_signature, timestamp, nonce, echostr, ref sEchoStr);
            if (errcode != 0)
            {
                sEchoStr = "";
            }
            return sEchoStr;
        }

        /// <summary>
        /// The handler's errcode is not checked here. The caller gets whatever the handler left in
        /// wx, which starts as an empty WxData.
        /// </summary>
        public static WxPayAPI.WxData ReceiveMsg(string s, string corpId, string appId, string msg_signature, string timestamp, string nonce)
        {
            WxPayAPI.WxData wx = new WxPayAPI.WxData();

            var wxh = GetWeiXinQYHandler();
            var errcode = wxh.ReceiveMsg(s, corpId, appId, msg_signature, timestamp, nonce, ref wx);
            return wx;
        }

    }
    #endregion

}
