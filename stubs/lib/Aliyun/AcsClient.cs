// Stand-in for the Aliyun SDK's client (Aliyun.Acs.Core; the SDK and the SMS service are not to be
// had): checks a SendSms request as the service would and delivers each message as a file to the
// outbox folder named by the appSetting SmsOutbox.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Core.Profile;
using Aliyun.Acs.Dysmsapi.Model.V20170525;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Aliyun.Acs.Core
{
    public interface IAcsClient
    {
        SendSmsResponse GetAcsResponse(SendSmsRequest request);
    }

    public class DefaultAcsClient : IAcsClient
    {
        readonly IClientProfile profile;

        public DefaultAcsClient(IClientProfile profile) { this.profile = profile; }

        /// <summary>
        /// Unlike the Aliyun SDK, which signs the request with the secret and sends it over HTTP,
        /// this stub only checks that the secret is not empty and runs the service's checks itself.
        /// </summary>
        public SendSmsResponse GetAcsResponse(SendSmsRequest request)
        {
            if (profile == null || DefaultProfile.Endpoint(profile.RegionId, "Dysmsapi") == null)
                throw new ClientException("SDK.InvalidRegionId", "Can not find endpoint to access.");
            if (string.IsNullOrEmpty(profile.AccessKeyId))
                throw new ServerException("InvalidAccessKeyId.NotFound", "Specified access key is not found.");
            if (string.IsNullOrEmpty(profile.AccessKeySecret))
                throw new ServerException("SignatureDoesNotMatch", "Specified signature is not matched with our calculation.");
            if (string.IsNullOrEmpty(request.PhoneNumbers)) throw new ServerException("MissingPhoneNumbers", "PhoneNumbers is mandatory for this action.");
            if (string.IsNullOrEmpty(request.SignName)) throw new ServerException("MissingSignName", "SignName is mandatory for this action.");
            if (string.IsNullOrEmpty(request.TemplateCode)) throw new ServerException("MissingTemplateCode", "TemplateCode is mandatory for this action.");
            var phones = request.PhoneNumbers.Split(',').Select(p => p.Trim()).ToArray();
            if (phones.Length > 1000 || phones.Any(p => !Regex.IsMatch(p, @"^(\+?86|0086)?1[3-9]\d{9}$")))
                throw new ServerException("isv.MOBILE_NUMBER_ILLEGAL", "Illegal mobile number: " + request.PhoneNumbers);
            if (!Regex.IsMatch(request.TemplateCode, @"^SMS_\d+$"))
                throw new ServerException("isv.SMS_TEMPLATE_ILLEGAL", "Illegal template code: " + request.TemplateCode);
            if (!string.IsNullOrEmpty(request.TemplateParam))
            {
                try { JObject.Parse(request.TemplateParam); }
                catch (JsonReaderException) { throw new ServerException("isv.INVALID_JSON_PARAM", "TemplateParam is not a JSON object."); }
            }
            string outbox = ConfigurationManager.AppSettings["SmsOutbox"];
            if (string.IsNullOrEmpty(outbox)) throw new ClientException("SDK.ServerUnreachable", "appSetting SmsOutbox is not set.");
            Directory.CreateDirectory(outbox);
            string bizId = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Each number becomes a file named BizId-number.json in the outbox instead of a text
            // message sent by the service.
            foreach (var phone in phones)
            {
                var message = new { PhoneNumber = phone, request.SignName, request.TemplateCode, request.TemplateParam, request.OutId, profile.AccessKeyId, BizId = bizId };
                File.WriteAllText(Path.Combine(outbox, bizId + "-" + phone + ".json"), JsonConvert.SerializeObject(message));
            }
            return new SendSmsResponse { Code = "OK", Message = "OK", BizId = bizId };
        }
    }
}
