/*
 * Saves or resets the sale-service records of the CRM, reads one back for editing, and builds JSON
 * option lists for banks, parameter options, progress steps and service items. The two write
 * methods check the session user's CrmSale power on the project, write inside a new ten-minute
 * transaction scope, and then reload the record so the caller receives the stored state. The list
 * methods run their selects through SkipPower and return JSON strings. Two of them union a
 * placeholder row from Dual ahead of the table rows, with an empty code and a full-width-space
 * label.
 */
using System;
using System.Linq;
using System.Web.Mvc;
using MyCmn;
using MyCon;
using MyOql;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MyEnt;
namespace PortalBiz
{
  public partial class CRMBiz
  {
    /// <summary>
    /// Despite the save name, this clears the progress fields of one service, chosen by its stored
    /// ServiceItem. Of the six handled items, four also clear the matching fields on the contract
    /// row. Any other ServiceItem updates nothing, but the scope still completes and the record is
    /// still reloaded.
    /// </summary>
    public static ActionResult SaveVesSaleService (MyEnt.ViewGroup.VesSaleServiceRule.Entity frm)
    {
    // 取服务
    var ret = new JsonMsg();
    // First power check uses the project sent in the request; a failure returns the message with
    // no data.
    if (!AdminBiz.HasProjPower(MySession.Get(MySessionKey.LoginUSRID).AsInt(),frm.ProjID.AsInt(), (int)EGrant.CrmSale))
    {
      ret.msg = "不是销支，不能删除服务";
      return ret;
    }
      
    // The service is read from the view so that its ServiceItem, ContractID and stored ProjID are
    // known before anything is written.
    var ent = dbr.View.VesSaleService.FindBySaleServiceID (frm.SaleServiceID);
    if (ent == null) {
			ret.msg = "没找到服务";
      return ret;
    }
    // Checked again against the stored project, so a request that names a project the user has
    // power on cannot reach a service belonging to another project.
    if (!AdminBiz.HasProjPower(MySession.Get(MySessionKey.LoginUSRID).AsInt(),ent.ProjID.AsInt(), (int)EGrant.CrmSale))
    {
      ret.msg = "不是销支，不能删除服务";
      return ret;
    }
 		// RequiresNew gives these updates their own transaction, apart from any ambient one, so
 		// the service-row and contract-row resets commit together or not at all; the work may run
 		// for up to ten minutes.
 		var options = new System.Transactions.TransactionOptions();
	  options.Timeout = new TimeSpan(0, 10, 0);
	  using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.RequiresNew, options))
		{
    		var ret2 = 0;
      	// Each branch compares the exact stored string; the ifs are independent, but one value can
      	// match at most one branch.
      	if (ent.ServiceItem == "按揭贷款") {
      	// Mortgage reset on the service row: strings become "", dates and numbers become null, and
      	// ServiceName is cleared as well.
      	ret2 = dbo.Update (dbr.Crm.TrSaleService, a => new {
											AjState = "",
											AjLoanDate = (DateTime?)null,
											Ajhth = "",
											Ajft = (int?)null,
											Ajnx = (int?)null,
											Ajlx = (int?)null,
											Ajjezc = (int?)null,
											Api = (double?)null,
											Ajqsffyh = (int?)null,
											ServiceName = "",
											Jkfx = ""
     					 }, a => a.Iid == ent.SaleServiceID).Execute ();
     				// The same contract row holds the progress fields of other services on that
     				// contract, so only its loan fields (mortgage, provident fund, release) are reset.
     				ret2 = dbo.Update (dbr.Crm.TrContract, x => new {
                    GjjLoanNo = "",
                    GjjNextDate = (DateTime?)null,
                    GjjMemo = "",
                    GjjState = "",
                    GjjDate = (DateTime?)null,
                  
                    AjLoanNo = "",
                    AjNextDate = (DateTime?)null,
                    AjMemo = "",
                    AjState = "",
                    AjDate = (DateTime?)null,
                   
                    GjjBorrowerState = "",
                    GjjFddbState = "",
                    
                    // 放款状态
                    FkXj = "",
                    FkDk =  "",
                    FkJj = "",
                    FkSjdk = "",

                    BankJbr = "",
              
                    Bank = "",
                    PublicFunds = (decimal?)null
     					 }, x => x.Iid == ent.ContractID).Execute ();

      	}
      	// Both rows get the same fields here except ServiceName, which exists only on the service
      	// row; HbId is reset to 0 rather than null.
      	if (ent.ServiceItem == "抵押登记") {
      	ret2 = dbo.Update (dbr.Crm.TrSaleService, a => new {
											BRcvState = "",
											BRcvNextDate = (DateTime?)null,
											BRcvMemo = "",
											BRcvDate = (DateTime?)null,
											BqdyfkJbr = "",
											BDate = (DateTime?)null,
											HbId = 0,
											IsGjjdk = "",
											ServiceName = ""
     					 }, a => a.Iid == ent.SaleServiceID).Execute ();
     				ret2 = dbo.Update (dbr.Crm.TrContract, x => new {
                  BRcvState = "",
                  BRcvNextDate = (DateTime?)null,
                  BRcvMemo = "",
                  BRcvDate = (DateTime?)null,
                  BqdyfkJbr = "",
                  BDate = (DateTime?)null,
                  HbId = 0,
                  IsGjjdk = ""
     					 }, x => x.Iid == ent.ContractID).Execute ();
      	}

        // The contract update that follows repeats this field list without ServiceName.
        if (ent.ServiceItem == "合同登记") {
        ret2 = dbo.Update (dbr.Crm.TrSaleService, a => new {
											CState = "",
											CFilingDate = (DateTime?)null,
											Sqyj = "",
											Wzhfond = (Decimal?)null,
											Wsfyws = (Decimal?)null,
											Bbcrkr = "",
											SqzAddress = "",
											Qzms = "",
											Ghk = "",
											Jkf = "",
											Fhf = "",
											Ghksllx = "",
											Jkfsllx = "",
											Fhfsllx = "",
											ServiceName = ""
     					 }, a => a.Iid == ent.SaleServiceID).Execute ();
     				ret2 = dbo.Update (dbr.Crm.TrContract, x => new {
							// 状态
							CState = "",
							CFilingDate = (DateTime?)null,
							// 签字义见：申请人，申请编号，收取万元基金，交易鉴证费，不动产权证，资料上传审批费
							Sqyj = "",
							Wzhfond = (decimal?)null,
							Wsfyws = (decimal?)null,
							Bbcrkr = "",
							SqzAddress = "",
							Qzms = "",
							Ghk = "",
							Jkf = "",
							Fhf = "",
							Ghksllx = "",
							Jkfsllx = "",
							Fhfsllx = ""
     					 }, x => x.Iid == ent.ContractID).Execute ();
      	}

      	// The service row also clears ServiceName, while the contract row gets every other field
      	// in this list, Sqwtskzk included.
      	if (ent.ServiceItem == "入伙服务") {
     	ret2 = dbo.Update (dbr.Crm.TrSaleService, a => new {
											RHRcvState = "",
											RHRcvNextDate = (DateTime?)null,
											SuperviseNo = "",
											SuperviseBank = "",
											RHMemo = "",
											RHRcvDate = (DateTime?)null,
											TaxRaiseDate = (DateTime?)null,
											TaxCompleteDate = (DateTime?)null,
											TaxState = "",
											TaxMemo = "",
											TaxReceiveDate = (DateTime?)null,
											TaxNotPayReason = "",
											TaxOver3Y2Y = "",
											BcdknsjClFinishDate = (DateTime?)null,
											BcdknsjFpQuZfFinishDate = (DateTime?)null,
											BcdknsjState = "",
											BcdknsjMemo = "",
											BcdknsjReceiveDate = (DateTime?)null,
											BcdknsjNotPayReason = "",
											Ycsprxx = "",
											Rhfhyy = "",
											PayBank = "",
											OverRate = (decimal?)null,
											DongchaCode =  "",
											BankGetFund = (decimal?)null,
											DongchaDate = (DateTime?)null,
											IsSendxxCb = "",
											IsRevertCb = "",
											Jrkys = (decimal?)null,
											ServiceName = "",
											Sqwtskzk = ""
     					 }, a => a.Iid == ent.SaleServiceID).Execute ();
     				ret2 = dbo.Update (dbr.Crm.TrContract, x => new {
    						RHRcvState = "",
								RHRcvNextDate = (DateTime?)null,
								SuperviseNo = "",
								SuperviseBank = "",
								RHMemo = "",
								RHRcvDate = (DateTime?)null,
								TaxRaiseDate = (DateTime?)null,
								TaxCompleteDate = (DateTime?)null,
								TaxState = "",
								TaxMemo = "",
								TaxReceiveDate = (DateTime?)null,
								TaxNotPayReason = "",
								TaxOver3Y2Y = "",
								BcdknsjClFinishDate = (DateTime?)null,
								BcdknsjFpQuZfFinishDate = (DateTime?)null,
								BcdknsjState = "",
								BcdknsjMemo = "",
								BcdknsjReceiveDate = (DateTime?)null,
								BcdknsjNotPayReason = "",
								Ycsprxx = "",
								Rhfhyy = "",
								PayBank = "",
								OverRate = (decimal?)null,
								DongchaCode =  "",
								BankGetFund = (decimal?)null,
								DongchaDate = (DateTime?)null,
								IsSendxxCb = "",
								IsRevertCb = "",
								Jrkys = (decimal?)null,
								Sqwtskzk = ""
     					 }, x => x.Iid == ent.ContractID).Execute ();
      	}
      	// Only the service row is reset for this item; the contract row keeps its values, and
      	// BankJbr is cleared on the service row alone.
      	if (ent.ServiceItem == "预告登记") {
      	ret2 = dbo.Update (dbr.Crm.TrSaleService, a => new {
											YRcvState = "",
											YRcvNextDate = (DateTime?)null,
											YGDJRcvDate = (DateTime?)null,
											YGDJMemo = "",
											YGDJRcvDate2 = (DateTime?)null,
											BankJbr = "",
											YGDJRcvDate3 = (DateTime?)null,
											Dytsfdh = "",
											Dytsjjh = "",
											Dytsdjjg = "",
											Djygt = "",
											Dyfqr = "",
											Dyfqrzjzl = "",
											Dytsdzblr = "",
											Dytsdzblrzjzl = "",
											WfSjr = "",
											WfSjrzjzl = "",
											Cqzh = "",
											Dbwzcfy = "",
											Djfj = "",
											Djhtbh = "",
											SwzcState = "",
											SwzcNextDate = (DateTime?)null,
											SwzcDate = (DateTime?)null,
											SwzcMemo = "",
											SwzcBbspzh = "",
											SwzcFddbrxm = "",
											SwzcPzjejsr = (DateTime?)null,
											SwzcFkr = "",
											SwzcPzylsr = (DateTime?)null,
											SwzcJe = (decimal?)null,
											HkzzsDzpzh = "",
											HkzzsDzzzlsh = "",
											DzpzNo = "",
											DzsphzNo = "",
											Dzsphzlsh = "",
											SwsjNo = "",
											ServiceName = ""
     					 }, a => a.Iid == ent.SaleServiceID).Execute ();
      	}
      	// As with the previous item, only the service row is touched.
      	if (ent.ServiceItem == "产权服务") {
      	ret2 = dbo.Update (dbr.Crm.TrSaleService, a => new {
											YaYrcvState = "",
											YaYrcvDate = (DateTime?)null,
											YaYrcvNextDate = (DateTime?)null,
											YaYrcvMemo = "",
											BankJbr = "",
											Yajzrq = (DateTime?)null,
											Yazdr = "",
											Yawr = "",
											Yadzzj = (DateTime?)null,
											Zydah = (DateTime?)null,
											Yasl = "",
											Ysqzsd = "",
											HkzzsDzpzh = "",
											HkzzsDzzzlsh = "",
											Zjsf = "",
											Sfsh = "",
											DzpzNo = "",
											Sffh = "",
											Hzdjf = "",
											Gbssj = "",
											ServiceName = ""
     					 }, a => a.Iid == ent.SaleServiceID).Execute ();
      	}
    		// If an update throws, this line is never reached and disposing the scope rolls back
    		// every update made above.
    		scope.Complete();
      }
      
    	// The reply is whatever the reload yields, so the caller sees the cleared fields, or the
    	// not-found message if the row no longer comes back.
    	ret = GetVesSaleServiceForEdit(frm.SaleServiceID);
      return ret;
   }
   // 获取出售服务，包括销售进度的信息
   public static JsonMsg GetVesSaleServiceForEdit(int saleserviceid)
    {
    		var ret = new JsonMsg();
    		// Reads one view row by id and joins the project table on ProjID only to add its Buid
    		// column; AjBank, GjjBank and NotRcvFile are wrapped in IsNull("") so they come back
    		// as "" instead of null.
    		var s = dbo.SkipPower(dbo.Select(dbr.View.VesSaleService,o => new ColumnClip[] {
				                                             o.SaleServiceID,
                                             o.ProjID,
                                             o.ServiceItem,
                                             o.ContractID,
                                						 o.BgnDate, o.EndDate, o.ServiceProc, o.IsFull, o.CompleteDate, o.ServiceMemo,
                                             o.CstName, o.CstTel, o.FcInfo, o.ContractNO, o.PayformName, o.QSDate,
                                             o.HtTotal, o.Bz, o.AjBank.IsNull(""), o.AjTotal, o.AjYear, o.GjjBank.IsNull(""), o.GjjTotal, o.GjjYear,
                                             o.Saler,
                                             o.HtBaNo, o.BaDate, o.NotRcvFile.IsNull(""), o.Yhbl, o.Yhfht, o.Khgz, o.Gsfsl,
                                             o.BankJbr,
                                             o.SjjfDate, o.JFDate, o.SjjfScDate, o.SjjfShState,
                                             o.BldArea, o.TnArea,
                                             o.Cqblfs, o.Cqjzh, o.Cqqzh, o.Cqbdcfph, o.Cqfflx, o.Cqlqr, o.Cqstbh, o.Cqzjrq,
                                             o.TradeID, o.Amount, o.Ye
		                          }).Join(dbr.Fin.TkProject, (a, b) => a.ProjID == b.Iid, o => new ColumnClip[] {o.Buid}).Where(dbr.View.VesSaleService.SaleServiceID == saleserviceid)).ToDictionary();
        // ToDictionary yields null when the id matches no row.
        if (s == null)
        {
			ret.msg = "没找到服务";
			return ret;        	
        }
        // Json日期处理
        if (s["QSDate"].ToString() != "") s["QSDate"] = DateTime.Parse(s["QSDate"].ToString()).ToString("yyyy-MM-dd");
        // Each date entry with a non-empty text form is parsed and re-emitted as yyyy-MM-dd, so a
        // stored value with a time part reaches the JSON as the date alone; an entry whose text is
        // empty is left untouched.
        if (s["BgnDate"].ToString() != "") s["BgnDate"] = DateTime.Parse(s["BgnDate"].ToString()).ToString("yyyy-MM-dd");
        if (s["EndDate"].ToString() != "") s["EndDate"] = DateTime.Parse(s["EndDate"].ToString()).ToString("yyyy-MM-dd");

        // Yhfht and Gsfsl are handled as dates here, and must hold text that DateTime.Parse
        // accepts, or the call throws.
        if (s["Yhfht"].ToString() != "") s["Yhfht"] = DateTime.Parse(s["Yhfht"].ToString()).ToString("yyyy-MM-dd");
        if (s["Gsfsl"].ToString() != "") s["Gsfsl"] = DateTime.Parse(s["Gsfsl"].ToString()).ToString("yyyy-MM-dd");
        
        if (s["BaDate"].ToString() != "") s["BaDate"] = DateTime.Parse(s["BaDate"].ToString()).ToString("yyyy-MM-dd");
        
        if (s["JFDate"].ToString() != "") s["JFDate"] = DateTime.Parse(s["JFDate"].ToString()).ToString("yyyy-MM-dd");
        if (s["SjjfDate"].ToString() != "") s["SjjfDate"] = DateTime.Parse(s["SjjfDate"].ToString()).ToString("yyyy-MM-dd");
        if (s["SjjfScDate"].ToString() != "") s["SjjfScDate"] = DateTime.Parse(s["SjjfScDate"].ToString()).ToString("yyyy-MM-dd");
        
        if (s["Cqzjrq"].ToString() != "") s["Cqzjrq"] = DateTime.Parse(s["Cqzjrq"].ToString()).ToString("yyyy-MM-dd");
        
        // The whole dictionary is the payload, keyed by the selected column names plus Buid.
        ret.data = s;
    		return ret;
      
    }
    
    /// <summary>
    /// Lists the banks of organization ouid whose BankCode is not "0", behind one placeholder row.
    /// </summary>
    public static string GetBankLst(int ouid, int projid = 0)//参数：操作者的组织ID
    {
			var where = new MyOql.WhereClip();
			where &= dbr.Crm.TrBank.Buid == ouid
				& dbr.Crm.TrBank.BankCode != "0";
			// A projid of 0 or less leaves out the project filter, so every matching bank of the
			// organization is listed.
			if (projid > 0)
			{
				where &= dbr.Crm.TrBank.ProjID == projid;
			}
	
			// The placeholder has Iid 0, an empty BankCode and a full-width space as its name. For
			// real banks, BankName is returned under BankCode too, so the code field carries the
			// name.
			var lst2 = dbo.SkipPower(dbo.Select(dbr.Dual, o => new ColumnClip[] {
		                                    new ConstColumn(0).As("Iid"),new ConstColumn("").As("BankCode"),new ConstColumn("　").As("BankName"),
		                                           }).Union(dbo.Select(dbr.Crm.TrBank,o => new ColumnClip[] {
		                                                     o.Iid,o.BankName.As("BankCode"),o.BankName,
		                                                   }).Where(where)
		                                                   )).ToDictList();
	
			// An empty list is returned as the literal "[]" without going through the serializer.
			if (lst2.Count == 0)
				return "[]";
			var rsl2 = JArray.FromObject(lst2);
			return MyCmn.JsonHelper.ToJson(rsl2);
    }

    /// <summary>
    /// ty is matched against ParamName, and ouid against ScopeID, in the business parameter
    /// options.
    /// </summary>
    public static string GetNotRcvFileLst(int ouid,string ty)//参数：操作者的组织ID
    {
			var where = new MyOql.WhereClip();
			where &= dbr.Sys.TsBizParamOption.ScopeID == ouid
				& dbr.Sys.TsBizParamOption.ParamName == ty;
			// ParamValue is returned three times, as itself, as id and as text, and the
			// placeholder mirrors that shape with empty values and a full-width-space text.
			var lst2 = dbo.SkipPower(dbo.Select(dbr.Dual, o => new ColumnClip[] {
			                                    new ConstColumn(0).As("ParamID"),new ConstColumn("").As("ParamCode"),new ConstColumn("").As("ParamValue"),new ConstColumn("").As("id"),new ConstColumn("　").As("text"),
			                                           }).Union(dbo.Select(dbr.Sys.TsBizParamOption,o => new ColumnClip[] {
                                                  			o.ParamID, o.ParamCode, o.ParamValue, o.ParamValue.As("id"), o.ParamValue.As("text"),
		                                                   }).Where(where)
		                                                   )).ToDictList();
	
			if (lst2.Count == 0)
				return "[]";
			var rsl2 = JArray.FromObject(lst2);
			var rsl = MyCmn.JsonHelper.ToJson(rsl2);
			// Any quoted key or value that is exactly "Id", "Text" or "State" is rewritten to
			// lower case, so the output carries lower-case id, text and state keys even if the
			// serializer capitalizes them.
			rsl = rsl.Replace("\"Id\"","\"id\"").Replace("\"Text\"","\"text\"").Replace("\"State\"","\"state\"");
			return rsl;
    }
    
    
    /// <summary>
    /// Lists the progress steps of one service item in one project, by joining the step table to
    /// the service set on ServiceID and sorting by Sequence.
    /// </summary>
    public static string GetSaleServiceProcSetLst(int projid, string serviceitem)
    {
			var where = new MyOql.WhereClip();
			where &= dbr.Crm.TrSaleServiceSet.ProjID == projid
				& dbr.Crm.TrSaleServiceSet.ServiceItem == serviceitem;
			var lst2 = dbo.SkipPower(dbo.Select(dbr.Crm.TrSaleServiceProcSet, o => new ColumnClip[] {
			                                     o.Sequence,o.ServiceProc,
		                                          }
		                                          ).Join(dbr.Crm.TrSaleServiceSet, (a, b) => a.ServiceID == b.Iid, o => new ColumnClip[0])
		                        	.Where(where).OrderBy(dbr.Crm.TrSaleServiceProcSet.Sequence.Asc)).ToDictList();
			// The extra entry is appended after the sorted query, so it always comes last whatever
			// its Sequence of 100 would sort as.
			var ent = new MyCmn.XmlDictionary<string, object>();
			ent["Sequence"] = 100;
			ent["ServiceProc"] = "所有数据";
			lst2.Add(ent);
			
			if (lst2.Count == 0)
				return "[]";
			var rsl2 = JArray.FromObject(lst2);
			return MyCmn.JsonHelper.ToJson(rsl2);
    }
    
    /// <summary>
    /// Lists the service items configured for a project in Iid order, each with its Iid,
    /// ServiceItem and Action.
    /// </summary>
    public static string GetSaleServiceSet(int projid)
    {
			var lst2 = (dbo.SkipPower(dbo.Select(dbr.Crm.TrSaleServiceSet, o => new ColumnClip[] {
		                                     o.Iid,o.ServiceItem,o.Action
		                                          }).Where(dbr.Crm.TrSaleServiceSet.ProjID == projid
		                                                   ).OrderBy(dbr.Crm.TrSaleServiceSet.Iid.Asc))).ToDictList();
			// Unlike the other list methods, there is no "[]" shortcut here, so an empty list goes
			// straight to the serializer.
			var rsl2 = JArray.FromObject(lst2);
			return MyCmn.JsonHelper.ToJson(rsl2);
    }
    /// <summary>
    /// 保存服务进度
    /// </summary>
    /// <param name="frm"></param>
    /// <returns></returns>
    public static ActionResult SaveSaleService(MyEnt.CrmGroup.TrSaleServiceRule.Entity frm)
    {
			// Inserts a new service, with its first progress step and a history row, or updates an
			// existing one, then returns the reloaded data.
			var ret = new JsonMsg();
			// The project sent in the request is checked first; an existing row's stored project
			// is checked again further down.
			if (!AdminBiz.HasProjPower(MySession.Get(MySessionKey.LoginUSRID).AsInt(),frm.ProjID.AsInt(), (int)EGrant.CrmSale))
			{
				ret.msg = "不是销支，不能删除服务";
				return ret;
			}
			// Counts other services on the same contract with the same ServiceItem. Example: if
			// row 3 on contract 7 has item X, saving row 5 with item X on contract 7 gives a count
			// of 1 and is refused. Saving row 3 itself excludes its own row, so the count is 0.
			object count = dbo.Select(dbr.Crm.TrSaleService, o => new ColumnClip[] {o.Count()}).Where(dbr.Crm.TrSaleService.Iid != frm.Iid 
																						   & dbr.Crm.TrSaleService.ContractID == frm.ContractID
																						   & dbr.Crm.TrSaleService.ServiceItem == frm.ServiceItem
			                                                                           ).ToScalar();
			// A refusal sets data to -1 so the caller can tell a duplicate apart from a power
			// failure, which leaves data unset.
			if (int.Parse(count.ToString()) > 0)
			{
				ret.data = -1;
				ret.msg = "已存在的服务.";
				return ret;
			}
	
		 		var options = new System.Transactions.TransactionOptions();
			  options.Timeout = new TimeSpan(0, 10, 0);
			  using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.RequiresNew, options))
				{
					// Whether a row already exists with this Iid decides between the insert path
					// and the update path.
					var ent = dbr.Crm.TrSaleService.FindByIid (frm.Iid);
					int ret2;
					if (ent ==  null) {
						// A new service starts at the step whose Sequence is 1 for its project and
						// item, so step numbering in TrSaleServiceProcSet must begin at 1.
						string sp = dbo.Select(dbr.Crm.TrSaleServiceProcSet,x => new ColumnClip[] {x.ServiceProc})
											   .Join(dbr.Crm.TrSaleServiceSet, (a,b) => a.ServiceID == b.Iid, x => new ColumnClip[0])
											   .Where(dbr.Crm.TrSaleServiceProcSet.Sequence == 1 & dbr.Crm.TrSaleServiceSet.ProjID == frm.ProjID & dbr.Crm.TrSaleServiceSet.ServiceItem == frm.ServiceItem).ToScalar().AsString();
						frm.ServiceProc = sp;
						ret2 = dbo.Insert (dbr.Crm.TrSaleService, frm).Execute ();
						// The history row links to frm.Iid, takes today's date as CompleteDate,
						// the full current time as CreateDate and the login name as Jbr.
						var ent2 = new MyEnt.CrmGroup.TrSaleServiceProcRule.Entity () {
							                         SaleServiceID = frm.Iid,
							                         ServiceProc = frm.ServiceProc,
							                         CompleteDate = new MyDate (DateTime.Now.ToString ("yyyy-MM-dd")),
							                         Jbr = MySession.Get (MySessionKey.LoginName).AsString(),
							                         CreateDate = (MyDate)DateTime.Now
						                         };
						ret2 = dbo.Insert (dbr.Crm.TrSaleServiceProc, ent2).Execute ();
					}else {
						// Returning here leaves the scope without Complete, so it rolls back;
						// nothing has been written yet on this path.
						if (!AdminBiz.HasProjPower(MySession.Get(MySessionKey.LoginUSRID).AsInt(),ent.ProjID.AsInt(), (int)EGrant.CrmSale))
						{
							ret.msg = "不是销支，不能删除服务";
							return ret;
						}
						// The whole submitted entity is written over the stored row.
						ret2 = dbo.Update (dbr.Crm.TrSaleService, frm).Execute ();
					}
			    scope.Complete();
			}
		  // Only data is taken from the reload; msg stays unset on success.
		  ret.data = GetSaleServiceForEdit(frm.Iid).data;
			return ret;
    }
    
  }
  
}// end ns
