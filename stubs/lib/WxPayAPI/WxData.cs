// Stand-in for the WeChat Pay SDK's WxData (vendor code, not served): the fields of an XML message,
// sorted by name, as the pay API and the enterprise WeChat callbacks send them.
using System.Collections.Generic;
using System.Xml;

namespace WxPayAPI
{
    /// <summary>Fields by name in ordinal order; answered as a JSON object of the fields.</summary>
    public class WxData : SortedDictionary<string, object>
    {
        public WxData() : base(System.StringComparer.Ordinal) { }

        public void SetValue(string key, object value) { this[key] = value; }

        public object GetValue(string key)
        {
            object value;
            return TryGetValue(key, out value) ? value : null;
        }

        public bool IsSet(string key) => GetValue(key) != null;

        /// <summary>Reads the child elements of the root element, each as a text field.</summary>
        public void FromXml(string xml)
        {
            if (string.IsNullOrEmpty(xml)) throw new WxPayException("empty XML");
            var doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(xml); }
            catch (XmlException e) { throw new WxPayException("bad XML: " + e.Message); }
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                if (node is XmlElement) SetValue(node.Name, node.InnerText);
        }

        /// <summary>The fields as the pay API reads them: numbers as they are, text in CDATA.</summary>
        public string ToXml()
        {
            var xml = new System.Text.StringBuilder("<xml>");
            foreach (var pair in this)
            {
                if (pair.Value == null) throw new WxPayException("field " + pair.Key + " is null");
                if (pair.Value is int || pair.Value is long) xml.Append("<" + pair.Key + ">" + pair.Value + "</" + pair.Key + ">");
                else xml.Append("<" + pair.Key + "><![CDATA[" + pair.Value + "]]></" + pair.Key + ">");
            }
            return xml.Append("</xml>").ToString();
        }
    }
}
