// Stand-in for the maker's utility library MyCmn: a Dictionary whose indexer gives the default
// value for a missing key, and which clones its entries.
using System.Collections.Generic;

namespace MyCmn
{
    public class XmlDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public XmlDictionary() { }
        public XmlDictionary(IDictionary<TKey, TValue> source) : base(source) { }

        public new TValue this[TKey key]
        {
            get { TValue v; return TryGetValue(key, out v) ? v : default(TValue); }
            set { base[key] = value; }
        }

        public object Clone() => new XmlDictionary<TKey, TValue>(this);
    }
}
