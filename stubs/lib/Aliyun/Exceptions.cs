// Stand-in for the Aliyun SDK's exceptions (Aliyun.Acs.Core.Exceptions; the SDK is not served):
// ServerException for what the service refuses, ClientException for what the SDK cannot send.
using System;

namespace Aliyun.Acs.Core.Exceptions
{
    public class ClientException : Exception
    {
        public string ErrorCode { get; }
        public ClientException(string errorCode, string errorMessage) : base(errorCode + " : " + errorMessage) { ErrorCode = errorCode; }
    }

    public class ServerException : ClientException
    {
        public ServerException(string errorCode, string errorMessage) : base(errorCode, errorMessage) { }
    }
}
