/*
 * Holds a name and a value as two settable strings, both initially null.
 */
using MyEnt.MyEnum;
using MyEnt.MyObj;
using MyCmn;
using MyOql;
using MyOql.Extension;
using MyOql.SQL;
namespace PortalBiz {
   class RouterType  {
      public string name { get; set; }
      public string value { get; set; }
   }
}
