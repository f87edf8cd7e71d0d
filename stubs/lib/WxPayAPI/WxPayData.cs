// Stand-in for the WeChat Pay SDK's WxPayData (vendor code, not served): pay API fields with the
// merchant key they are signed with (v2 MD5 sign).
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace WxPayAPI
{
    public class WxPayData : WxData
    {
        readonly string key;

        public WxPayData() : this("") { }

        /// <param name="key">The merchant's API key (PayKey) that MakeSign appends.</param>
        public WxPayData(string key) { this.key = key ?? ""; }

        /// <summary>
        /// MD5 over the non-empty fields but sign, as key=value joined by &amp; in ordinal order, then
        /// &amp;key=PayKey; upper-case hex.
        /// </summary>
        public string MakeSign()
        {
            string text = string.Join("&", this.Where(o => o.Key != "sign" && o.Value != null && o.Value.ToString() != "")
                .Select(o => o.Key + "=" + o.Value)) + "&key=" + key;
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
        }

        /// <summary>True when the sign field equals MakeSign().</summary>
        public bool CheckSign() => IsSet("sign") && GetValue("sign").ToString() == MakeSign();

        public string ToJson() => JsonConvert.SerializeObject(this);
    }
}
