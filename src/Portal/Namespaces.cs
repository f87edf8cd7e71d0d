// Namespaces of the product that the first commit's files import but take nothing from.
namespace MyEnt { }
namespace MyCon.Init { }
namespace MyCon.Common { }
namespace MyRes { }
namespace MyDb.Res { }
namespace MyDao { }
namespace MyBooks { }
namespace CommBase { }
namespace WebNative { }
namespace PortalEnt { }
namespace PortalCmn { }
namespace PortalCmn.Const { }
namespace PortalType { }
namespace Portal.Models { }
namespace Portal.Core { }
namespace Portal.Areas.Mobile.Models { }
namespace Portal.Areas.DORVOLIO.Models { }
namespace PortalBiz.Models { }
namespace Activiti.RESTSevice.Models { }

// Namespaces of outside libraries (stand-ins in stubs/) that the files import before the stand-ins hold types there.
namespace MyOql { }
namespace MyCmn.Log { }
namespace MyCmn.Web { }
namespace MyCmn.Ofc { }
namespace Discuz.Common { }
namespace Discuz.Common.Generic { }
namespace Aliyun.Acs.Core.Http { }
namespace MyEnt.MyEnum { }
namespace MyEnt.MyObj { }
namespace MyOql.Extension { }
namespace MyOql.SQL { }
