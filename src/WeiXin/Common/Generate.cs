using System;

namespace Common
{
    /// <summary>The time stamp and nonce that a WeChat Pay JS-API package is signed with.</summary>
    public static class Generate
    {

        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public static string TimeStamp() => ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();

        /// <summary>A random 32-character hexadecimal text.</summary>
        public static string NonceStr()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
