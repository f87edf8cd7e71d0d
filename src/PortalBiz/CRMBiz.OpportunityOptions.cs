/*
 * Builds dropdown option lists and edit-form payloads for sales opportunities and batch passes.
 * The list methods all read TsBizParamOption rows picked by a ParamName key and, for most, a scope
 * id, and return them as a JSON array of Value/Text pairs headed by a blank entry.
 * GetOpportionForEdit resolves the project and customer of an opportunity, then merges customer,
 * customer-attribute and opportunity columns into one dictionary for the form. ExecBatchPass and
 * SaveBatchPass first require the CrmFinance project grant for the session user. They then write
 * inside a new ten-minute transaction and return the refreshed record from GetBatchPassForEdit.
 */
using Discuz.Common;
using MyCmn;
using MyCon;
using MyEnt;
using MyEnt.CrmGroup;
using MyEnt.FinGroup;
using MyEnt.SysGroup;
using MyEnt.ViewGroup;
using MyOql;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;

namespace PortalBiz
{
    public partial class CRMBiz
    {
        public static string GetMtDlLst()
        {
            // Unlike the other lists, this filter has no scope id, so options for s_CognizeAve
            // come from every scope.
            var w = new WhereClip();
            w &= dbr.Sys.TsBizParamOption.ParamName == "s_CognizeAve";
            // The Dual row adds a leading placeholder with an empty Value and a full-width space
            // as Text, so the dropdown can show "no selection"; the option rows use ParamValue for
            // both Value and Text.
            var dts = dbo.Select(dbr.Dual, o => new ColumnClip[]
            {
                new ConstColumn("").As("Value"),
                new ConstColumn("　").As("Text")
            })
            .Union(dbo.Select(dbr.Sys.TsBizParamOption, o => new ColumnClip[]
            {
                o.ParamValue.As("Value"),
                o.ParamValue.As("Text")
            }).Where(w))
            .SkipPower()
            .ToDictList();
            // The literal "[]" is returned only when the query yields no rows at all; otherwise
            // every dictionary becomes one JSON object.
            if (dts.Count == 0)
                return "[]";
            var js1 = JArray.FromObject(dts);
            return js1.ToJson();
        }

        public static string GetMtZlLst(int ouid, string parentname = "")
        {
            var w = new WhereClip();
            // Rows match only when the scope is the given organisation id and Parentname equals
            // parentname, with a null Parentname treated as "". Rows with a null Isvalue count as
            // 0, and only Isvalue 0 is kept. With the default parentname "", only top-level rows
            // are listed.
            w &= dbr.Sys.TsBizParamOption.ScopeID == ouid & dbr.Sys.TsBizParamOption.ParamName == "s_Medium" & dbr.Sys.TsBizParamOption.Parentname.IsNull<string>("") == parentname
                & dbr.Sys.TsBizParamOption.Isvalue.IsNull<int>(0) == 0;
            var dts = dbo.Select(dbr.Dual, o => new ColumnClip[]
            {
                new ConstColumn("").As("Value"),
                new ConstColumn("　").As("Text")
            })
            .Union(dbo.Select(dbr.Sys.TsBizParamOption, o => new ColumnClip[]
            {
                o.ParamValue.As("Value"),
                o.ParamValue.As("Text")
            }).Where(w))
            .SkipPower()
            .ToDictList();
            if (dts.Count == 0)
                return "[]";
            var js1 = JArray.FromObject(dts);
            return js1.ToJson();
        }

        public static string GetProjMtZlLst(int projid, string parentname = "")
        {
            var w = new WhereClip();
            // Same filtering as GetMtZlLst, but the scope is a project id and the key is
            // s_ProjMedium.
            w &= dbr.Sys.TsBizParamOption.ScopeID == projid & dbr.Sys.TsBizParamOption.ParamName == "s_ProjMedium" & dbr.Sys.TsBizParamOption.Parentname.IsNull<string>("") == parentname
                & dbr.Sys.TsBizParamOption.Isvalue.IsNull<int>(0) == 0;
            var dts = dbo.Select(dbr.Dual, o => new ColumnClip[]
            {
                new ConstColumn("").As("Value"),
                new ConstColumn("　").As("Text")
            })
            .Union(dbo.Select(dbr.Sys.TsBizParamOption, o => new ColumnClip[]
            {
                o.ParamValue.As("Value"),
                o.ParamValue.As("Text")
            }).Where(w))
            .SkipPower()
            .ToDictList();
            if (dts.Count == 0)
                return "[]";
            var js1 = JArray.FromObject(dts);
            return js1.ToJson();
        }

        /// <summary>
        /// 工作阶段
        /// </summary>
        /// <returns></returns>
        public static string GetGzjgLst(int projid)
        {
            var w = new WhereClip();
            // No Parentname filter here, so options at every parent level under the project are
            // listed together.
            w &= dbr.Sys.TsBizParamOption.ScopeID == projid & dbr.Sys.TsBizParamOption.ParamName == "s_Gzjg" & dbr.Sys.TsBizParamOption.Isvalue.IsNull<int>(0) == 0;
            var dts = dbo.Select(dbr.Dual, o => new ColumnClip[]
            {
                new ConstColumn("").As("Value"),
                new ConstColumn("　").As("Text")
            })
            .Union(dbo.Select(dbr.Sys.TsBizParamOption, o => new ColumnClip[]
            {
                o.ParamValue.As("Value"),
                o.ParamValue.As("Text")
            }).Where(w))
            .SkipPower()
            .ToDictList();
            if (dts.Count == 0)
                return "[]";
            var js1 = JArray.FromObject(dts);
            return js1.ToJson();
        }

        /// <summary>
        /// 工作渠道
        /// </summary>
        /// <param name="projid">项目</param>
        /// <returns></returns>
        public static string GetGzqsLst(int projid)
        {
            var w = new WhereClip();
            // Same shape as GetGzjgLst, keyed by s_Gzqs.
            w &= dbr.Sys.TsBizParamOption.ScopeID == projid & dbr.Sys.TsBizParamOption.ParamName == "s_Gzqs" & dbr.Sys.TsBizParamOption.Isvalue.IsNull<int>(0) == 0;
            var dts = dbo.Select(dbr.Dual, o => new ColumnClip[]
            {
                new ConstColumn("").As("Value"),
                new ConstColumn("　").As("Text")
            })
            .Union(dbo.Select(dbr.Sys.TsBizParamOption, o => new ColumnClip[]
            {
                o.ParamValue.As("Value"),
                o.ParamValue.As("Text")
            }).Where(w))
            .SkipPower()
            .ToDictList();
            if (dts.Count == 0)
                return "[]";
            var js1 = JArray.FromObject(dts);
            return js1.ToJson();
        }

        /// <summary>
        /// 决策点数
        /// </summary>
        public static string GetJzdsLst(int projid)
        {
            var w = new WhereClip();
            // Same shape as GetGzjgLst, keyed by s_Jzds.
            w &= dbr.Sys.TsBizParamOption.ScopeID == projid & dbr.Sys.TsBizParamOption.ParamName == "s_Jzds" & dbr.Sys.TsBizParamOption.Isvalue.IsNull<int>(0) == 0;
            var dts = dbo.Select(dbr.Dual, o => new ColumnClip[]
            {
                new ConstColumn("").As("Value"),
                new ConstColumn("　").As("Text")
            })
            .Union(dbo.Select(dbr.Sys.TsBizParamOption, o => new ColumnClip[]
            {
                o.ParamValue.As("Value"),
                o.ParamValue.As("Text")
            }).Where(w))
            .SkipPower()
            .ToDictList();
            if (dts.Count == 0)
                return "[]";
            var js1 = JArray.FromObject(dts);
            return js1.ToJson();
        }

        public static string GetHomeAreaLst(int projid)
        {
            var w = new WhereClip();
            w &= dbr.Sys.TsBizParamOption.ScopeID == projid & dbr.Sys.TsBizParamOption.ParamName == "s_Area" & dbr.Sys.TsBizParamOption.Isvalue.IsNull<int>(0) == 0;
            // Value and Text join parent and option with "--", a null parent becoming "". For
            // example, Parentname null and ParamValue "A" give "--A", and both empty give "--",
            // which GetOpportionForEdit blanks out.
            var dts = dbo.Select(dbr.Dual, o => new ColumnClip[]
            {
                new ConstColumn("").As("Value"),
                new ConstColumn("　").As("Text")
            })
            .Union(dbo.Select(dbr.Sys.TsBizParamOption, o => new ColumnClip[]
            {
                (o.Parentname.IsNull<string>("") + "--" + o.ParamValue).As("Value"),
                (o.Parentname.IsNull<string>("") + "--" + o.ParamValue).As("Text")
            }).Where(w))
            .SkipPower()
            .ToDictList();
            if (dts.Count == 0)
                return "[]";
            var js1 = JArray.FromObject(dts);
            return js1.ToJson();
        }

        #region 销售机会
        /// <summary>
        /// 获取销售机会
        /// </summary>
        /// <param name="id">销售机会的id</param>
        /// <returns>销售机会详细信息</returns>
        public static JsonMsg GetOpportionForEdit(int id, int projid = 0, int cstid = 0)
        {
            // On failure only msg is set and the method returns early; on success msg stays unset
            // and data holds the merged dictionary.
            var m = new JsonMsg();
            var ouid = 0;
            #region 当本机会是旧机会的话

            if (id > 0)//如果机会id被传进来的话，要找出机会是来自那一个项目，然后这项目id，如果没传进来的话，项目id与客户id只用本身所带的
            {
                // Reads the opportunity's project and the customer linked with CstNum 1; for an
                // existing opportunity these stored values replace the projid and cstid arguments.
                var o1 = dbo.Select(dbr.Crm.TrOpportunity, o => new ColumnClip[] { o.ProjID })
                    .Join(dbr.Crm.TrOpp2Cst, (a, b) => a.Iid == b.OppID & b.CstNum == 1, b => new ColumnClip[]
                    {
                        b.CstID
                    })
                    .Where(dbr.Crm.TrOpportunity.Iid == id)
                    .SkipPower().ToDictionary();
                // ToDictionary yields null when the inner join finds no row, either because the
                // opportunity is missing or because no CstNum 1 link exists.
                if (o1 == null)
                {
                    m.msg = "没找到销售机会";
                    return m;
                }
                projid = o1["ProjID"].AsInt();
                cstid = o1["CstID"].AsInt();
            }
            #endregion
            // The project must exist even for a new opportunity, so a caller passing id 0 must
            // supply a valid projid.
            var pj = dbr.Fin.TkProject.FindByIid(projid);//根据项目穿过来的项目id这到的项目
            if (pj == null)
            {
                m.msg = "没找到项目";
                return m;
            }
            ouid = pj.Buid;//把项目的组织id找出来                  

            #region 当客户信息
            // Selecting from Dual with left joins always produces one row, even when cstid matches
            // no customer. The IsNull defaults then fill the blank form, for example IsGfJcz 2 and
            // IsYz 0.
            var cst = dbo.Select(dbr.Dual, o => new ColumnClip[0])
                        .LeftJoin(dbr.Crm.TrCustomer, (a, b) => b.Iid == cstid, o => new ColumnClip[]
                        {
                            o.DataSource.IsNull<string>(""),//客户来源
                            o.SurName.IsNull<string>(""),//姓
                            o.GivenName.IsNull<string>(""),  //名
                            o.CstName.IsNull<string>(""),  //单位名称
                            o.Gender.IsNull<string>(""),  //性别
                            o.MobileTel.IsNull<string>(""), //手机
                            o.OfficeTelQh.IsNull<string>(""), //单位电话区号
                            o.OfficeTel.IsNull<string>(""),  //单位电话
                            o.OfficeTelFj.IsNull<string>(""),  //单位电话副机
                            o.HomeTel.IsNull<string>(""),  //住宅电话
                            o.HomeTelQh.IsNull<string>(""), //住宅电话区号
                            o.CstCode.IsNull<string>(""),  //客户代码
                            o.Preferred.IsNull<string>(""), //最佳联系时间
                            o.Email.IsNull<string>(""),  //电子邮件
                            o.IsGfJcz.IsNull<int>(2),  //优尚会员
                            o.Country.IsNull<string>(""),  //国籍
                            o.BirthDate,  //出生日期
                            o.CardID.IsNull<string>(""), //证件号码
                            o.Address.IsNull<string>(""), //联系地址
                            o.PostCode.IsNull<string>(""), //邮政编码
                            o.IsYZ.IsNull<int>(0).As("IsYz"), //是否业主
                            o.CardType.IsNull<string>("身份证"), //证件类型
                            o.Iid.IsNull<int>(0).As("CstID"), //id
                            o.CstType.IsNull<string>("个人"), //客户类型
                            o.BizLicence.IsNull<string>(""), //营业执照号
                            o.Corporation.IsNull<string>(""), //法人代表
                        }).LeftJoin(dbr.Crm.TrCstAttribute, (a, b) => dbr.Crm.TrCstAttribute.CstID == dbr.Crm.TrCustomer.Iid, o => new ColumnClip[]
                        {
                            o.JzYt.IsNull<string>(""), //居住用途
                            o.Family.IsNull<string>(""), //家庭结构
                            o.Znsl.IsNull<string>(""), //子女数量
                            o.BuyHouseTimes.IsNull<string>(""), //购房次数
                            o.Work.IsNull<string>(""), //职业
                            o.EduLevel.IsNull<string>(""), //教育水平
                            o.IsBmTz.IsNull<string>("")
                        })
                        .SkipPower().ToDictionary();
            // The numeric owner flag is replaced by a display label: 1 becomes the owner text and
            // any other value the non-owner text.
            if (cst["IsYz"].AsInt() == 1)
                cst["IsYz"] = "业主";
            else
                cst["IsYz"] = "非业主";
            #endregion

            #region 当销售机会是旧机会时
            // The same Dual/left-join pattern gives one row for id 0 too. Columns from
            // TrOpportunity are joined after the view, so same-named keys take the later join's
            // value.
            var rpt = dbo.Select(dbr.Dual, o => new ColumnClip[0])
                .LeftJoin(dbr.View.VrClientOpp, (a, b) => b.Iid == id, o => o.GetColumns())
                .LeftJoin(dbr.Crm.TrOpportunity, (a, b) => b.Iid == id, o => o.GetColumns())
                .SkipPower().ToDictionary();
            // Customer values overwrite any same-named opportunity or view keys, so the customer
            // record wins for shared fields.
            foreach (var k in cst.Keys) rpt[k] = cst[k];
            // Dates are trimmed to yyyy-MM-dd for the form inputs; BirthDate is also null-checked
            // because it is selected without an IsNull default.
            if (cst["BirthDate"] != null && cst["BirthDate"].ToString() != "")
                rpt["BirthDate"] = DateTime.Parse(cst["BirthDate"].ToString()).ToString("yyyy-MM-dd");
            if (rpt["CreatedOn"].ToString() != "")
                rpt["CreatedOn"] = DateTime.Parse(rpt["CreatedOn"].ToString()).ToString("yyyy-MM-dd");
            if (rpt["StartDatetimeActive"].ToString() != "")
                rpt["StartDatetimeActive"] = DateTime.Parse(rpt["StartDatetimeActive"].ToString()).ToString("yyyy-MM-dd");
            if (rpt["NextGjDate"].ToString() != "")
                rpt["NextGjDate"] = DateTime.Parse(rpt["NextGjDate"].ToString()).ToString("yyyy-MM-dd");
            // "--" is what an area holds when both its parent and option parts were empty, so it
            // is shown as no selection.
            if (rpt["WorkArea"].ToString() == "--")
                rpt["WorkArea"] = "";
            if (rpt["HomeArea"].ToString() == "--")
                rpt["HomeArea"] = "";
            // The previous next-follow-up content moves into GjNr, and the next follow-up starts
            // empty. This prepares the form for recording a new follow-up.
            rpt["GjNr"] = rpt["NextGjNr"];
            rpt["NextGjNr"] = "";
            // Overrides the date formatted above: the proposed next follow-up is always seven days
            // after the current day.
            rpt["NextGjDate"] = DateTime.Now.AddDays(7).ToString("yyyy-MM-dd");
            m.data = rpt;
            #endregion
            return m;
        }
        #endregion

        #region 报表批量传递
        /// <summary>
        /// 批量传递
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static JsonMsg ExecBatchPass(int id)
        {
            var m = new JsonMsg();
            var bp = dbr.Crm.TrBatchPass.FindByIid(id);
            if (bp == null)
            {
                m.msg = "没找到传递对象";
                return m;
            }
            // The session user id is checked against the batch's stored project, so the grant
            // comes from the database record rather than the caller.
            if (!AdminBiz.HasProjPower(ValueProc.AsInt(MySession.Get(MySessionKey.me, true)), bp.ProjID.AsInt(), (int)EGrant.CrmFinance))
            {
                m.msg = "不是财务收支，不能操作";
                return m;
            }
            // RequiresNew runs these writes in their own transaction, separate from any ambient
            // one. Leaving the block without Complete rolls it back.
            using (var sc = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.RequiresNew,
                            new System.Transactions.TransactionOptions() { Timeout = new TimeSpan(0, 10, 0) }))
            {
                // Every linked fee row must have IsPass 1; All returns true for an empty set, so a
                // batch with no linked fees passes this check.
                if (!dbo.SelectWhere(dbr.Crm.TrBatchPass2Trade, o => o.PassId == id)
                    .SkipPower().ToEntityList<TrBatchPass2TradeRule.Entity>(o1 => o1._).All(o => o.IsPass == 1))
                {
                    m.msg = "有费用未标记传递,不能传递.";
                    return m;
                }
                // PassOn is stored as a yyyy-MM-dd string of the current day.
                dbo.Update(dbr.Crm.TrBatchPass, o1 => o1.PassOn == DateTime.Now.ToString("yyyy-MM-dd"),
                        o => o.Iid == id)
                    .Execute();
                // After the batch is stamped, every linked fee row has IsPass set back to 0.
                dbo.Update(dbr.Crm.TrBatchPass2Trade, o1 => o1.IsPass == 0,
                        o => o.PassId == id)
                    .Execute();
                sc.Complete();
            }
            // The refreshed batch is returned in the same shape the editor loads.
            return GetBatchPassForEdit(id);
        }

        /// <summary>
        /// 批量传递
        /// </summary>
        public static ActionResult SaveBatchPass(TrBatchPassRule.Entity frm, List<TrBatchPass2TradeRule.Entity> fees)
        {
            var jm = new JsonMsg();
            // The first check uses the project submitted in the form; the stored record's project
            // is checked again below, so neither a new nor a changed project skips the grant.
            if (!AdminBiz.HasProjPower(ValueProc.AsInt(MySession.Get(MySessionKey.me, true)), frm.ProjID.AsInt(), (int)EGrant.CrmFinance))
            {
                jm.msg = "不是财务收支，不能操作";
                return jm;
            }
            // A batch is never saved without at least one fee, so empty or null lists are refused
            // before any write.
            if (fees == null || fees.Count == 0)
            {
                jm.msg = "没有费用";
                return jm;
            }
            var bp = dbr.Crm.TrBatchPass.FindByIid(frm.Iid);
            if (bp != null)
            {
                if (!AdminBiz.HasProjPower(ValueProc.AsInt(MySession.Get(MySessionKey.me, true)), bp.ProjID.AsInt(), (int)EGrant.CrmFinance))
                {
                    jm.msg = "不是财务收支，不能操作";
                    return jm;
                }
                // Once PassDate is set, the stored batch is read-only here.
                if (bp.PassDate != null)
                {
                    jm.msg = "已传递,不能保存.";
                    return jm;
                }
            }
            using (var sc = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.RequiresNew,
                            new System.Transactions.TransactionOptions() { Timeout = new TimeSpan(0, 10, 0) }))
            {
                // Whether the batch row exists decides insert or update; the form's Iid is the key
                // either way.
                if (bp == null)
                {
                    var res = dbo.Insert(dbr.Crm.TrBatchPass, frm).Execute();
                }
                else
                {
                    var res = dbo.Update(dbr.Crm.TrBatchPass, frm).Execute();
                }
                // The fee links are replaced, not merged: all rows for this batch are deleted,
                // then the submitted list is inserted.
                dbo.Delete(dbr.Crm.TrBatchPass2Trade, o1 => o1.PassId == frm.Iid).Execute();
                // All works as a loop that sets each fee's PassId to the batch id before inserting
                // it. It stops at the first insert that does not report exactly one affected row.
                fees.All(o => { o.PassId = frm.Iid; return dbo.Insert(dbr.Crm.TrBatchPass2Trade, o).Execute() == 1; });
                sc.Complete();
            }
            // Returns the batch as reloaded by GetBatchPassForEdit after the transaction has
            // ended.
            return GetBatchPassForEdit(frm.Iid);
        }
        #endregion
    }
}
