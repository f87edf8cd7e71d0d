// Stand-in for the Aliyun SDK's client profile (Aliyun.Acs.Core.Profile; the SDK is not served):
// region and access key of a client, and the endpoints registered for a product.
using System.Collections.Generic;

namespace Aliyun.Acs.Core.Profile
{
    public interface IClientProfile
    {
        string RegionId { get; }
        string AccessKeyId { get; }
        string AccessKeySecret { get; }
    }

    public class DefaultProfile : IClientProfile
    {
        static readonly Dictionary<string, string> endpoints = new Dictionary<string, string>();

        public string RegionId { get; private set; }
        public string AccessKeyId { get; private set; }
        public string AccessKeySecret { get; private set; }

        public static IClientProfile GetProfile(string regionId, string accessKeyId, string accessKeySecret) =>
            new DefaultProfile { RegionId = regionId, AccessKeyId = accessKeyId, AccessKeySecret = accessKeySecret };

        /// <summary>Registers the host of a product in a region.</summary>
        public static void AddEndpoint(string endpointName, string regionId, string product, string domain)
        {
            lock (endpoints) endpoints[regionId + "/" + product] = domain;
        }

        internal static string Endpoint(string regionId, string product)
        {
            string domain;
            lock (endpoints) return endpoints.TryGetValue(regionId + "/" + product, out domain) ? domain : null;
        }
    }
}
