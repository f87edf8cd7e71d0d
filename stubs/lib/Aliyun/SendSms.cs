// Stand-in for the Aliyun SMS SDK's SendSms request and response (Aliyun.Acs.Dysmsapi V20170525; the
// SDK is not served).
namespace Aliyun.Acs.Dysmsapi.Model.V20170525
{
    public class SendSmsRequest
    {
        public string PhoneNumbers { get; set; }
        public string SignName { get; set; }
        public string TemplateCode { get; set; }
        public string TemplateParam { get; set; }
        public string OutId { get; set; }
    }

    public class SendSmsResponse
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string BizId { get; set; }
    }
}
