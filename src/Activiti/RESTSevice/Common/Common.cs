/*
 * Defines data-contract classes for key/value pairs, process variables and variable query
 * conditions, which are serialized to and from JSON, plus two string helpers. ParsedURL splits a
 * URL at its first '?' into a base URL and a parameter dictionary. Properties holds a description
 * and a list of KeyValue entries. Its toStr method and its string constructor convert it to and
 * from a single-quoted JSON form. Its get and set methods read or write one named value, either
 * directly or through an indexed comma-separated list. Common.FormatDateTime trims an ISO-style
 * timestamp down to whole seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MyCmn;
using Net.HTTP;
using Serialization.Json;
using System.Runtime.Serialization;
namespace Activiti.RESTSevice.Common
{
	/// <summary>
    /// 键值对列表，在各类中用于替换已有属性字典，以保证其结构的统一性
    /// </summary>
    [DataContractAttribute]
    public class KeyValue
    {
        private string _key;
        private string _value;

        [DataMemberAttribute]
        public string key
        {
            get { return _key; }
            set { _key = value; }
        }

        [DataMemberAttribute]
        public string value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Both arguments are optional, and any that are omitted become empty strings.
        /// </summary>
        public KeyValue(string key_="", string value_="")
        {
            key = key_;
            value = value_;
        }
    }

    /// <summary>
    /// 键值对列表2，在各类中用于替换已有属性字典
    /// </summary>
    [DataContractAttribute]
    public class KeyValue2
    {
        private string _id;
        private string _name;

        [DataMemberAttribute]
        public string id
        {
            get { return _id; }
            set { _id = value; }
        }

        [DataMemberAttribute]
        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Unlike KeyValue, both arguments are required, and the pair is stored under id and name
        /// rather than key and value.
        /// </summary>
        public KeyValue2(string id_, string name_)
        {
            id = id_;
            name = name_;
        }
    }

    [DataContractAttribute]
    public class Variable
    {
        private string _name;
        private string _value;
        private string _type;
        private string _scope;

        [DataMemberAttribute]
        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMemberAttribute]
        public string value
        {
            get { return _value; }
            set { _value = value; }
        }

        [DataMemberAttribute]
        public string type
        {
            get { return _type; }
            set { _type = value; }
        }

        [DataMemberAttribute]
        public string scope
        {
            get { return _scope; }
            set { _scope = value; }
        }

        /// <summary>
        /// An omitted type and scope default to "string" and "local". The parameterless constructor
        /// below instead sets all four fields to empty strings.
        /// </summary>
        public Variable(string name_, string value_, string type_ = "string", string scope_ = "local")
        {
            name = name_;
            value = value_;
            scope = scope_;
            type = type_;
        }

        public Variable()
        {
            name = "";
            value = "";
            scope = "";
            type = "";
        }
    }

    [DataContractAttribute]
    public class QueryVariable
    {
        private string _name;
        private string _value;
        private string _operation;
        private string _type;

        [DataMemberAttribute]
        public string name
        {
            get { return _name; }
            set { _name = value; }
        }

        [DataMemberAttribute]
        public string value
        {
            get { return _value; }
            set { _value = value; }
        }

        [DataMemberAttribute]
        public string operation
        {
            get { return _operation; }
            set { _operation = value; }
        }

        [DataMemberAttribute]
        public string type
        {
            get { return _type; }
            set { _type = value; }
        }

        /// <summary>
        /// An omitted operation and type default to "equals" and "string", so QueryVariable("x",
        /// "5") describes the condition that x equals the string "5".
        /// </summary>
        public QueryVariable(string name_, string value_, string operation_ = "equals", string type_ = "string")
        {
            name = name_;
            value = value_;
            operation = operation_;
            type = type_;
        }
    }


    /// <summary>
    /// url解析类，将带参数的url解析为不带参数的url和参数字典
    /// </summary>
    public class ParsedURL
    {
        private string _url;
        private Dictionary<string, string> _parameters;
        [DataMemberAttribute]
        public string url { get { return _url; } set { _url = value; } }
        [DataMemberAttribute]
        public Dictionary<string, string> parameters { get { return _parameters; } set { _parameters = value; } }

        /// <summary>
        /// The split happens at the first '?' and only when it comes after position 0. A string
        /// with no '?', or one that starts with '?', is kept whole as url with no parameters.
        /// Example: "a/b?x=1&amp;y" gives url "a/b" and parameters {x: "1", y: ""}.
        /// </summary>
        public ParsedURL(string originalUrl)//originalUrl是传来的原始url
        {
            url = "";
            parameters = new Dictionary<string, string>();
            int index = originalUrl.IndexOf("?");
            if (index > 0)
            {
                url = originalUrl.Substring(0, index);
                string parameter = originalUrl.Substring(index + 1);
                // Values are not URL-decoded. A repeated key keeps its last value.
                foreach (string str in parameter.Split('&'))
                {
                    string[] arr;
                    arr = str.Split('=');
                    // A segment with more than one '=' keeps only the text between the first and
                    // second, so "k=a=b" stores "a" under "k".
                    if (arr.Length > 1)
                    {
                        parameters[arr[0]] = arr[1];
                    }
                    else if (arr.Length == 1)
                    {
                        // A bare key such as "flag" maps to an empty string. An empty segment,
                        // such as one from a trailing '&', gives the key "".
                        parameters[arr[0]] = "";
                    }
                }

            }
            else
            {
                url = originalUrl;
            }
        }
    }

    /// <summary>
    /// 信息结构
    /// </summary>
    [DataContractAttribute]
    public class Properties
    {
        private string _description;
        private List<KeyValue> _properties;
        [DataMemberAttribute]
        public string description
        {
            get { return _description; }
            set { _description = value; }
        }
        [DataMemberAttribute]
        public List<KeyValue> properties
        {
            get { return _properties; }
            set { _properties = value; }
        }
        /// <summary>
        /// Starts with an empty description and an empty list, so get and set can run on a new
        /// instance.
        /// </summary>
        public Properties()
        {
            description = "";
            properties = new List<KeyValue>();
        }
        public Properties(string jsonStr)
        {
            // The stored form uses single quotes, as produced by toStr, so they are turned back
            // into double quotes before parsing; an apostrophe inside a value is stored escaped
            // (\u0027) by toStr, so it is read back as it was. Newlines are stripped.
            Properties o = (Properties)(new Json(typeof(Properties))).Deserialize((jsonStr.Replace("'", "\"").Replace("\n", "")));
            this.description = o.description;
            this.properties = o.properties;
        }
        /// <summary>
        /// Produces JSON with single quotes in place of double quotes, which is the form the string
        /// constructor above expects.
        /// </summary>
        public string toStr()
        {
            Json j = new Json(typeof(Properties));
            string str = j.Serialize(this);
            // An apostrophe inside a value is escaped first, then every double quote in the JSON,
            // including any inside values, becomes a single quote. The constructor above reverses this.
            return str.Replace("'", "\\u0027").Replace("\"", "'");
        }
        /// <summary>
        /// The key "description" returns the description. Otherwise a direct match on the key wins,
        /// and failing that the value is picked from an indexed list. Example: with entries i="1"
        /// and colorStr="red,green,blue", get("color") splits the list and returns element 1,
        /// "green". An empty string is returned when neither form is present.
        /// </summary>
        public string get(string key)
        {
            string value = "";

            if (key == "description")
            {
                value = description;
            }
            else
            {


                int iValueI = -1, iValueSel = -1, iValueSelStr = -1;
                // The scan covers every entry, so when a key occurs more than once its last
                // occurrence is used.
                for (int i = 0; i < properties.Count; i++)
                {
                    KeyValue kv = properties[i];
                    if (kv.key == key) iValueSel = i;
                    else if (kv.key == "i") iValueI = i;
                    else if (kv.key == (key + "Str")) iValueSelStr = i;
                }
                if (iValueSel > -1)
                {
                    value = properties[iValueSel].value;
                }
                else if (iValueI > -1 && iValueSelStr > -1)
                {
                    // int.Parse throws if the "i" entry is not an integer, and the array index
                    // throws if it is outside the list.
                    value = properties[iValueSelStr].value.Split(',')[int.Parse(properties[iValueI].value)];
                }
            }
            return value;
        }
        /// <summary>
        /// Mirrors get: it writes the description, a directly matching entry, or the element of
        /// "&lt;key&gt;Str" that the "i" entry selects. When none of these exists, nothing changes
        /// and no entry is added.
        /// </summary>
        public void set(string key, string value)
        {

            if (key == "description")
            {
                description = value;
            }
            else
            {
                int iValueI = -1, iValueSel = -1, iValueSelStr = -1;
                for (int i = 0; i < properties.Count; i++)
                {
                    KeyValue kv = properties[i];
                    if (kv.key == key) iValueSel = i;
                    else if (kv.key == "i") iValueI = i;
                    else if (kv.key == (key + "Str")) iValueSelStr = i;
                }
                if (iValueSel > -1)
                {
                    properties[iValueSel].value = value;
                }
                else if (iValueI > -1 && iValueSelStr > -1)
                {
                    // The list is split, the chosen element is replaced, and the parts are joined
                    // back with commas. The same parse and range exceptions as in get can occur.
                    string[] tmp = properties[iValueSelStr].value.Split(',');
                    tmp[int.Parse(properties[iValueI].value)] = value;
                    properties[iValueSelStr].value = String.Join(",", tmp);
                }
            }
        }

    }
    public class Common
    {
        /// <summary>
        /// Keeps the first 19 characters of a timestamp shaped like yyyy-MM-ddTHH:mm:ss.fffZ and
        /// turns the T into a space, giving yyyy-MM-dd HH:mm:ss. Null gives null, and a string
        /// shorter than 19 characters makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        public static string FormatDateTime(string origin)
        {
            if (origin != null)
                return origin.Substring(0, 19).Replace("T", " ");
            else
                return null;
        }
    }
}
