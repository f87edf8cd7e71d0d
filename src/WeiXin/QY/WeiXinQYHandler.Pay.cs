using System.Net;
using System.Text;
using WxPayAPI;

namespace WeiXin.QY
{
    /// <summary>WeChat Pay (v2 XML API, MD5 sign) for the merchant of a pay account in _payInfos.</summary>
    public partial class WeiXinQYHandler
    {
        /// <summary>Posts signed fields to the pay API; its answer, checked against the same key.</summary>
        static WxPayData PayCall(string path, WxPayData data, string payKey)
        {
            data.SetValue("sign", data.MakeSign());
            string xml;
            try
            {
                using (var wc = new WebClient { Encoding = Encoding.UTF8 })
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                    xml = wc.UploadString(ApiUrl(path), data.ToXml());
                }
            }
            catch (WebException e)
            {
                throw new WxPayException("pay API unreachable: " + e.Message);
            }
            var result = new WxPayData(payKey);
            result.FromXml(xml);
            if (result.IsSet("return_code") && result.GetValue("return_code").ToString() == "SUCCESS" && !result.CheckSign())
                throw new WxPayException("pay API answer has a wrong sign");
            return result;
        }

        /// <summary>
        /// pay/unifiedorder for the account's merchant; appid is the corp id (corpId "" means _corpId).
        /// Empty optional fields are left out. Only the MD5 sign is made.
        /// </summary>
        public WxPayData PayUnifiedOrder(string corpId, string account, string openid, string body, string detail, string out_trade_no, int total_fee, string spbill_create_ip, string notify_url, string nonce_str, string device_info, string sign_type, string attach, string fee_type, string time_start, string time_expire, string goods_tag, string trade_type, string product_id, string limit_pay)
        {
            var pay = _payInfos[account];
            if (!string.IsNullOrEmpty(sign_type) && sign_type != "MD5") throw new WxPayException("sign_type " + sign_type + " is not supported");
            var data = new WxPayData(pay["PayKey"]);
            data.SetValue("appid", CorpId(corpId));
            data.SetValue("mch_id", pay["PayNum"]);
            data.SetValue("total_fee", total_fee);
            var fields = new[] { ("openid", openid), ("body", body), ("detail", detail), ("out_trade_no", out_trade_no), ("spbill_create_ip", spbill_create_ip),
                ("notify_url", notify_url), ("nonce_str", nonce_str), ("device_info", device_info), ("sign_type", sign_type), ("attach", attach), ("fee_type", fee_type),
                ("time_start", time_start), ("time_expire", time_expire), ("goods_tag", goods_tag), ("trade_type", trade_type), ("product_id", product_id), ("limit_pay", limit_pay) };
            foreach (var f in fields)
                if (!string.IsNullOrEmpty(f.Item2)) data.SetValue(f.Item1, f.Item2);
            return PayCall("pay/unifiedorder", data, pay["PayKey"]);
        }

        /// <summary>The merchant's sandbox sign key (sandboxnew/pay/getsignkey); "" when refused.</summary>
        public string GetSignKey(string account, string nonce_str)
        {
            var pay = _payInfos[account];
            var data = new WxPayData(pay["PayKey"]);
            data.SetValue("mch_id", pay["PayNum"]);
            data.SetValue("nonce_str", nonce_str);
            var result = PayCall("sandboxnew/pay/getsignkey", data, pay["PayKey"]);
            return result.IsSet("sandbox_signkey") ? result.GetValue("sandbox_signkey").ToString() : "";
        }

        /// <summary>The fields of a pay notification (XML text s); a successful one must carry the account's sign.</summary>
        public WxPayData GetNotifyData(string s, string account)
        {
            var data = new WxPayData(_payInfos[account]["PayKey"]);
            data.FromXml(s);
            if (data.IsSet("return_code") && data.GetValue("return_code").ToString() == "SUCCESS" && !data.CheckSign())
                throw new WxPayException("notification has a wrong sign");
            return data;
        }

        /// <summary>The XML answer to a pay notification. wxApp is not part of that answer.</summary>
        public string CreateWxPayData(string code, string msg, string wxApp)
        {
            var data = new WxData();
            data.SetValue("return_code", code);
            data.SetValue("return_msg", msg);
            return data.ToXml();
        }
    }
}
