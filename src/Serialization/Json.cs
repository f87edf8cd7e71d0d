using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Serialization.Json
{
    /// <summary>
    /// JSON text of DataContract types (DataContractJsonSerializer): only DataMember members are
    /// written and read, and constructors do not run on Deserialize.
    /// </summary>
    public class Json
    {
        readonly DataContractJsonSerializer serializer;

        public Json(Type type)
        {
            serializer = new DataContractJsonSerializer(type);
        }

        public string Serialize(object o)
        {
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, o);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public object Deserialize(string s)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(s)))
            {
                return serializer.ReadObject(stream);
            }
        }
    }
}
