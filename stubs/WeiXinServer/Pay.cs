// Stand-in for the WeChat Pay API's unified order and sandbox sign key (a billing service that can't be
// had): orders get a prepay id and stay unpaid; only a test's call to test/paid marks one paid. Also
// test/callback: an app's encrypted callback message, as the enterprise WeChat API would send it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace WeiXinServer
{
    partial class Server
    {
        readonly Dictionary<string, string> merchants = new Dictionary<string, string>();            // mch_id -> key
        readonly Dictionary<string, SortedDictionary<string, string>> orders = new Dictionary<string, SortedDictionary<string, string>>();  // mch_id/out_trade_no
        static readonly string[] orderFields = { "appid", "mch_id", "nonce_str", "body", "out_trade_no", "total_fee", "spbill_create_ip", "notify_url", "trade_type" };

        static string Md5Sign(SortedDictionary<string, string> fields, string key)
        {
            string text = string.Join("&", fields.Where(f => f.Key != "sign" && f.Value != "").Select(f => f.Key + "=" + f.Value)) + "&key=" + key;
            using (var md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        static SortedDictionary<string, string> ReadXml(string xml)
        {
            var fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>()) fields[e.Name] = e.InnerText;
            return fields;
        }

        /// <summary>The fields as XML, signed with the merchant's key when one is given.</summary>
        static Answer Xml(SortedDictionary<string, string> fields, string key = null)
        {
            if (key != null) fields["sign"] = Md5Sign(fields, key);
            return Answer.Text("<xml>" + string.Concat(fields.Select(f => "<" + f.Key + "><![CDATA[" + f.Value + "]]></" + f.Key + ">")) + "</xml>", "text/xml; charset=utf-8");
        }

        static SortedDictionary<string, string> Fields(params string[] pairs)
        {
            var fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0; i < pairs.Length; i += 2) fields[pairs[i]] = pairs[i + 1];
            return fields;
        }

        static Answer Fail(string message) => Xml(Fields("return_code", "FAIL", "return_msg", message));

        static string Nonce() => Guid.NewGuid().ToString("N");

        Answer HandlePay(Request r)
        {
            if (r.Path == "test/callback") return Callback(r.Query["agentid"], r.Query["msg"] ?? "");
            if (r.Path == "test/paid") return Paid(r.Query["mch_id"], r.Query["out_trade_no"]);
            if (r.Path != "pay/unifiedorder" && r.Path != "sandboxnew/pay/getsignkey") return Answer.NotFound(r.Path);
            SortedDictionary<string, string> q;
            try { q = ReadXml(r.Body); }
            catch (XmlException) { return Fail("XML format error"); }
            string mchId, key;
            q.TryGetValue("mch_id", out mchId);
            if (mchId == null || !merchants.TryGetValue(mchId, out key)) return Fail("invalid mch_id");
            // Only the MD5 signature is checked here and sign_type is ignored. The pay API also
            // accepts an HMAC-SHA256 signature when sign_type asks for one.
            if (!q.ContainsKey("sign") || q["sign"] != Md5Sign(q, key)) return Fail("sign error");
            if (r.Path == "sandboxnew/pay/getsignkey")
                return Xml(Fields("return_code", "SUCCESS", "return_msg", "OK", "mch_id", mchId, "sandbox_signkey", Md5Sign(Fields("nonce_str", q["nonce_str"]), key)), key);
            var missing = orderFields.FirstOrDefault(f => !q.ContainsKey(f) || q[f] == "");
            if (missing == null && q["trade_type"] == "JSAPI" && !q.ContainsKey("openid")) missing = "openid";
            if (missing != null) return Fail("missing field " + missing);
            if (q["appid"] != corpId) return Fail("appid and mch_id do not match");
            var answer = Fields("return_code", "SUCCESS", "return_msg", "OK", "appid", corpId, "mch_id", mchId, "nonce_str", Nonce());
            int fee;
            SortedDictionary<string, string> order;
            if (!int.TryParse(q["total_fee"], out fee) || fee <= 0) return Xml(Result(answer, "INVALID_REQUEST", "total_fee must be a positive whole number"), key);
            if (orders.TryGetValue(mchId + "/" + q["out_trade_no"], out order))
            {
                if (order.ContainsKey("paid")) return Xml(Result(answer, "ORDERPAID", "order paid"), key);
                if (order["total_fee"] != q["total_fee"]) return Xml(Result(answer, "INVALID_REQUEST", "out_trade_no used with another total_fee"), key);
            }
            else
            {
                order = q;
                order["prepay_id"] = "wx" + DateTime.Now.ToString("ddHHmmss") + Nonce().Substring(0, 20);
                orders[mchId + "/" + q["out_trade_no"]] = order;
            }
            answer["result_code"] = "SUCCESS";
            answer["prepay_id"] = order["prepay_id"];
            answer["trade_type"] = q["trade_type"];
            return Xml(answer, key);
        }

        static SortedDictionary<string, string> Result(SortedDictionary<string, string> answer, string code, string text)
        {
            answer["result_code"] = "FAIL";
            answer["err_code"] = code;
            answer["err_code_des"] = text;
            return answer;
        }

        /// <summary>Marks an order paid and answers the signed notification the pay API would post to its notify_url.</summary>
        Answer Paid(string mchId, string outTradeNo)
        {
            SortedDictionary<string, string> order;
            if (!orders.TryGetValue(mchId + "/" + outTradeNo, out order)) return Answer.NotFound("no order " + mchId + "/" + outTradeNo);
            order["paid"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            var notify = Fields("return_code", "SUCCESS", "result_code", "SUCCESS", "appid", order["appid"], "mch_id", mchId, "nonce_str", Nonce(),
                "openid", order.ContainsKey("openid") ? order["openid"] : "", "out_trade_no", outTradeNo, "total_fee", order["total_fee"], "cash_fee", order["total_fee"],
                "fee_type", "CNY", "bank_type", "CFT", "trade_type", order["trade_type"], "transaction_id", "42" + order["paid"] + Nonce().Substring(0, 12), "time_end", order["paid"]);
            if (order.ContainsKey("attach")) notify["attach"] = order["attach"];
            return Xml(notify, merchants[mchId]);
        }

        /// <summary>
        /// msg encrypted for the app as its callbacks are (AES-256-CBC, PKCS#7 to 32), with msg_signature,
        /// timestamp, nonce, encrypt (the echostr of a URL check) and xml (the POST body of a message).
        /// </summary>
        Answer Callback(string agentId, string msg)
        {
            int id;
            if (!int.TryParse(agentId, out id) || !apps.ContainsKey(id)) return Answer.NotFound("no app " + agentId);
            byte[] key = Convert.FromBase64String((string)apps[id]["aeskey"] + "="), text = Encoding.UTF8.GetBytes(msg), corp = Encoding.UTF8.GetBytes(corpId);
            var plain = new List<byte>(Guid.NewGuid().ToByteArray());
            plain.AddRange(new[] { (byte)(text.Length >> 24), (byte)(text.Length >> 16), (byte)(text.Length >> 8), (byte)text.Length });
            plain.AddRange(text);
            plain.AddRange(corp);
            int pad = 32 - plain.Count % 32;
            plain.AddRange(Enumerable.Repeat((byte)pad, pad));
            string encrypt;
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                using (var e = aes.CreateEncryptor(key, key.Take(16).ToArray())) encrypt = Convert.ToBase64String(e.TransformFinalBlock(plain.ToArray(), 0, plain.Count));
            }
            string timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(), nonce = Nonce().Substring(0, 10);
            string signed = string.Concat(new[] { (string)apps[id]["token"], timestamp, nonce, encrypt }.OrderBy(s => s, StringComparer.Ordinal));
            string signature;
            using (var sha1 = SHA1.Create()) signature = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(signed))).Replace("-", "").ToLowerInvariant();
            string xml = "<xml><ToUserName><![CDATA[" + corpId + "]]></ToUserName><AgentID><![CDATA[" + id + "]]></AgentID><Encrypt><![CDATA[" + encrypt + "]]></Encrypt></xml>";
            return Answer.Json(new JObject { ["msg_signature"] = signature, ["timestamp"] = timestamp, ["nonce"] = nonce, ["encrypt"] = encrypt, ["xml"] = xml });
        }
    }
}
