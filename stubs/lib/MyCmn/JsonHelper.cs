// Stand-in for the maker's utility library MyCmn: JSON text through Newtonsoft, which parses back
// with numbers, booleans and dates intact; DBNull is written as null.
using Newtonsoft.Json;

namespace MyCmn
{
    public static class JsonHelper
    {
        public static string ToJson(object value) => JsonConvert.SerializeObject(value);
    }
}
