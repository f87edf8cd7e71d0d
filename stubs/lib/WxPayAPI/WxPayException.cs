// Stand-in for the WeChat Pay SDK's WxPayException (vendor code, not served).
using System;

namespace WxPayAPI
{
    public class WxPayException : Exception
    {
        public WxPayException(string message) : base(message) { }
    }
}
