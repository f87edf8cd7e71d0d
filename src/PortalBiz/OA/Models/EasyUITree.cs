using System.Collections.Generic;

namespace PortalBiz.OA.Models
{
    /// <summary>
    /// A node of the tree widget the portal's pages draw, serialised as it stands.
    /// </summary>
    public class EasyUITree
    {
        public string id { get; set; }
        public string text { get; set; }
        public string code { get; set; }
        public string state { get; set; }
        public string iconCls { get; set; }
        public string NoteType { get; set; }
        public string attr1 { get; set; }
        public Dictionary<string, object> attributes { get; set; }
        public List<EasyUITree> children { get; set; }
    }
}
