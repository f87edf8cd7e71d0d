// Stand-in for the forum library's Discuz.Common.DES (not served): DES text encoding as the forum's
// sign-on cookie expects it, written from its caller (ForumBiz.AddCookie).
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Discuz.Common
{
    public static class DES
    {
        /// <summary>DES-CBC with PKCS7 padding; key and IV are the first 8 bytes of the key text; Base64 out.</summary>
        public static string Encode(string plain, string key)
        {
            byte[] k = Encoding.UTF8.GetBytes(key ?? "").Take(8).ToArray();
            if (k.Length < 8) throw new ArgumentException("the DES key text needs 8 bytes", nameof(key));
            using (var des = new DESCryptoServiceProvider { Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var e = des.CreateEncryptor(k, k))
            {
                byte[] data = Encoding.UTF8.GetBytes(plain ?? "");
                return Convert.ToBase64String(e.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
