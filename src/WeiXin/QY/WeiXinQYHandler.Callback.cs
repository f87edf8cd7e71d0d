using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Newtonsoft.Json.Linq;
using WxPayAPI;

namespace WeiXin.QY
{
    /// <summary>
    /// Callback messages of an app: msg_signature = sha1 of token, timestamp, nonce and the encrypted
    /// text sorted; AES-256-CBC with key Base64(EncodingAESKey + "="), IV its first 16 bytes, PKCS#7
    /// padding to 32; plain text = 16 random bytes, 4-byte big-endian length, message, receive id
    /// (the corp id). Token and EncodingAESKey come from the app's Attr JSON in _attrs.
    /// </summary>
    public partial class WeiXinQYHandler
    {
        public const int ValidateSignatureError = -40001, ParseXmlError = -40002, IllegalAesKey = -40004, ValidateCorpIdError = -40005, DecryptAesError = -40007;

        /// <summary>URL check: sEchoStr is the decrypted echostr when the answer is 0.</summary>
        public int ReceiveCheck(string corpId, string appId, string msg_signature, string timestamp, string nonce, string echostr, ref string sEchoStr)
        {
            string plain;
            int r = Decrypt(CorpId(corpId), appId, msg_signature, timestamp, nonce, echostr, out plain);
            if (r == 0) sEchoStr = plain;
            return r;
        }

        /// <summary>A callback's POST body s (XML with Encrypt): wx gets the decrypted message's fields when the answer is 0.</summary>
        public int ReceiveMsg(string s, string corpId, string appId, string msg_signature, string timestamp, string nonce, ref WxData wx)
        {
            string encrypt, plain;
            try
            {
                var doc = new XmlDocument { XmlResolver = null };
                doc.LoadXml(s);
                encrypt = doc.DocumentElement["Encrypt"]?.InnerText;
            }
            catch (XmlException) { return ParseXmlError; }
            if (encrypt == null) return ParseXmlError;
            int r = Decrypt(CorpId(corpId), appId, msg_signature, timestamp, nonce, encrypt, out plain);
            if (r != 0) return r;
            try { wx.FromXml(plain); }
            catch (WxPayException) { return ParseXmlError; }
            return 0;
        }

        int Decrypt(string corpId, string appId, string msg_signature, string timestamp, string nonce, string encrypt, out string plain)
        {
            plain = null;
            string attr;
            if (!_attrs.TryGetValue(appId + "@" + corpId, out attr) || string.IsNullOrEmpty(attr)) return IllegalAesKey;
            JObject o;
            try { o = JObject.Parse(attr); }
            catch (Newtonsoft.Json.JsonReaderException) { return IllegalAesKey; }
            string token = (string)o["Token"], aesKey = (string)o["EncodingAESKey"];
            var parts = new[] { token, timestamp, nonce, encrypt }.OrderBy(p => p, StringComparer.Ordinal);
            if (Sha1Hex(string.Concat(parts)) != msg_signature) return ValidateSignatureError;
            byte[] key, text;
            try { key = Convert.FromBase64String(aesKey + "="); }
            catch (FormatException) { return IllegalAesKey; }
            if (key.Length != 32) return IllegalAesKey;
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.None;
                    using (var d = aes.CreateDecryptor(key, key.Take(16).ToArray()))
                    {
                        byte[] cipher = Convert.FromBase64String(encrypt);
                        text = d.TransformFinalBlock(cipher, 0, cipher.Length);
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException) { return DecryptAesError; }
            int pad = text.Length == 0 ? 0 : text[text.Length - 1];
            if (pad < 1 || pad > 32 || text.Length < 20 + pad) return DecryptAesError;
            int length = (text[16] << 24) | (text[17] << 16) | (text[18] << 8) | text[19];
            if (length < 0 || 20 + length > text.Length - pad) return DecryptAesError;
            if (Encoding.UTF8.GetString(text, 20 + length, text.Length - pad - 20 - length) != corpId) return ValidateCorpIdError;
            plain = Encoding.UTF8.GetString(text, 20, length);
            return 0;
        }
    }
}
