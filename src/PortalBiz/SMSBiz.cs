/*
 * Sends verification-code text messages through the Aliyun SMS API using settings stored as JSON
 * in the system config table. The SMSHandler constructor loads credentials, sign names and
 * template codes into public fields. SendVCode fills the template parameter and hands off to
 * SendSMS, which builds a client and request and returns a JsonMsg. SMSBiz creates a new handler
 * for each send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyEnt;
using MyEnt.SysGroup;
using MyOql;
using System.Web.Mvc;
using Newtonsoft.Json.Linq;
using Aliyun.Acs.Core;
using Aliyun.Acs.Core.Profile;
using Aliyun.Acs.Core.Exceptions;
using Aliyun.Acs.Dysmsapi.Model.V20170525;

namespace PortalBiz
{
    public class SMSHandler
    {

        public string _accessKeyId;
        public string _accessKeySecret;
        public List<string> _signNames;
        public Dictionary<string,string> _templateIds;

        public SMSHandler()
        {            
            // Any exception from the query, the parsing or the casts is caught and ignored, so a
            // missing or malformed config leaves every field not yet assigned at null.
            try
            {
                // The Value column is read for the row keyed Aliyun_SMS_Config; a null result
                // skips loading entirely.
                var config = dbo.SkipPower(dbo.Select<TsConfigRule>(dbr.Sys.TsConfig, o => o.Value).Where(o => o.Key== "Aliyun_SMS_Config")).ToScalar();
                if (config != null)
                {
                    var data = JObject.Parse((string)config);
                    _accessKeyId = (string)data["AccessKeyId"];
                    _accessKeySecret= (string)data["AccessKeySecret"];

                    _signNames =new List<string>();
                    var r = (JArray)data["SignNames"];
                    // All is used only for its side effect: the lambda always returns true, so
                    // every array element is visited and appended in order.
                    r.All(o => { _signNames.Add((string)o); return true; });

                    _templateIds = new Dictionary<string, string>();
                    var t = (JObject)data["TemplateIds"];
                    // Each TemplateIds property maps a template key, such as VCode used below, to
                    // its template code.
                    foreach (var ro in t)
                    { 
                        _templateIds.Add(ro.Key,(string)ro.Value);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private JsonMsg SendSMS(string Mobiles, string SignName, string TemplateCode, string TemplateParam, string OutId="",string AccessKeyId="", string AccessKeySecret="")
        {
             var data = new JsonMsg();

            String productName = "Dysmsapi";
            String domain = "dysmsapi.aliyuncs.com";
            // Empty or omitted credentials fall back to the values loaded by the constructor.
            if (string.IsNullOrEmpty(AccessKeyId)) { AccessKeyId = _accessKeyId; }
            if (string.IsNullOrEmpty(AccessKeySecret)) { AccessKeySecret = _accessKeySecret; };

            IClientProfile profile = DefaultProfile.GetProfile("cn-hangzhou", AccessKeyId, AccessKeySecret);
            // The endpoint for the product is registered for the region before the client is
            // created from the profile.
            DefaultProfile.AddEndpoint("cn-hangzhou", "cn-hangzhou", productName, domain);
            IAcsClient acsClient = new DefaultAcsClient(profile);
            SendSmsRequest request = new SendSmsRequest();
            try
            {
                //组装请求对象-具体描述见控制台-文档部分内容
                //必填:待发送手机号
                request.PhoneNumbers = Mobiles;
                //必填:短信签名-可在短信控制台中找到
                request.SignName = SignName;
                //必填:短信模板-可在短信控制台中找到
                request.TemplateCode = TemplateCode;
                //可选:模板中的变量替换JSON串,如模板内容为"亲爱的${name},您的验证码为${code}"时,此处的值为"{\"name\":\"Tom\", \"code\":\"123\"}"
                request.TemplateParam = TemplateParam;
                //可选:outId为提供给业务方扩展字段,最终在短信回执消息中将此值带回给调用者
                request.OutId = OutId;
                // Only exceptions produce a non-empty msg; any response received is returned in
                // data with msg empty, whatever its Message says.
                var sendSmsResponse = acsClient.GetAcsResponse(request);
                data.msg = "";
                data.data = sendSmsResponse.Message;
            }
            catch (ServerException e)
            {
                data.msg = e.Message;
            }
            catch (ClientException e)
            {
                data.msg = e.Message;
            }
            catch (Exception e)
            {
                data.msg = e.Message;
            }
        
            return data;
        }

        //验证码   
        public JsonMsg SendVCode(string Mobiles, string vCode)
        {
            JsonMsg data = new JsonMsg();
            // For vCode 1234 this yields {"code":"1234"}, filling the template's code variable.
            var TemplateParam="{\"code\":\""+vCode+"\"}";
            // Uses the first configured sign name and the template code stored under the VCode
            // key.
            data = SendSMS(Mobiles, _signNames[0], _templateIds["VCode"], TemplateParam);

            return data;
        }

    }

    public class SMSBiz
    {
        public static JsonMsg SendVCode(string Mobiles, string vCode)
        {
            JsonMsg data = new JsonMsg();
            // Because a new handler is built on each call, the config is read from the database
            // every time.
            SMSHandler sh = new SMSHandler();
            data = sh.SendVCode(Mobiles, vCode);
            return data;
        }
    }
}
