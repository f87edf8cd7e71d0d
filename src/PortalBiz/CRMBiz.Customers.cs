/*
 * Provides CRM data services in three groups. The list methods each build a WhereClip filter,
 * query through dbo with SkipPower(), turn the rows into a dictionary list and serialize it with
 * JArray and JsonHelper, returning the literal "[]" when no row comes back. The province, city and
 * district pickers cascade by name: the caller passes the chosen parent's name, and that name is
 * resolved to an id before the child rows are filtered. The write methods link users to
 * organisations, upsert daily-work rows, and reassign an opportunity's salesperson inside a
 * transaction, returning a JsonMsg.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Web;
using System.Transactions;
using System.Web.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MyCmn;
using MyCon;
using MyOql;
using MyEnt;

namespace PortalBiz
{
    public partial class CRMBiz
    {
        /*
         * 显示客户成员
         */
        public static string GetCstRelationLst(int cstid)
        {
            WhereClip wc = new WhereClip();
            // Only relations where the given customer is on the CstID1 side are listed.
            wc &= dbr.Crm.TrCstRelation.CstID1 == cstid;
            // The customer table is joined twice, once directly and once under the alias "c2", so
            // each row carries a name for both sides of the relation, as CstName1 and CstName2.
            // Null relation, memo and name columns come back as empty strings.
            var data = dbo.Select(dbr.Crm.TrCstRelation, o => new[] { o.Iid, o.CstID1, o.CstID2,o.Relation.IsNull(""), o.Memo.IsNull("") })
                .LeftJoin(dbr.Crm.TrCustomer, (a, b) => dbr.Crm.TrCustomer.Iid == dbr.Crm.TrCstRelation.CstID1,  o => new[] {o.CstName.IsNull("").As("CstName1") })
			    .Join(dbo.As(dbr.Crm.TrCustomer, "c2"), (a, b) => a.CstID2 == dbr.Crm.TrCustomer.Iid.FromTable("c2"), o => new[] { o.CstName.IsNull("").FromTable("c2").As("CstName2") })
			    .Where(wc)
			    .OrderBy(dbr.Crm.TrCstRelation.Iid.Asc)
                .SkipPower().ToDictList();

            // The early return gives callers an empty JSON array instead of serializing an empty
            // list.
            if (data.Count == 0) return "[]";
            
            
            data.All(o=>{
                return true;
            });
            var jq = JArray.FromObject(data);
            return JsonHelper.ToJson(jq);
        }

        /*
	     * 显示客户人员
	     */
        public static string GetContactLst(int cstid)
        {
            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrContact.CstID == cstid;
            // Null text columns become empty strings and a null IsPrimary becomes 0, so the JSON
            // never holds nulls for these fields. Rows are ordered by Iid ascending.
            var data = dbo.Select(dbr.Crm.TrContact, o => new[] { 
				o.Iid,o.CstID,o.ContName.IsNull(""),o.Gender.IsNull(""),o.CstRelation.IsNull(""),o.Position.IsNull(""),
				o.MobileTel.IsNull(""),o.OfficeTel.IsNull(""),o.HomeTel.IsNull(""),o.Fax.IsNull(""),
				o.IsFamily.IsNull(""),o.IsPrimary.IsNull(0),o.Address.IsNull("")})
			    .Where(wc)
			    .OrderBy(dbr.Crm.TrContact.Iid.Asc)
                .SkipPower().ToDictList();

            if (data.Count == 0) return "[]";

            data.All(o=>{
                return true;
            });
            var jq = JArray.FromObject(data);
            return JsonHelper.ToJson(jq);
        }

        /*
	     * 取当前省
	     * param[ country ]
	     */
        public static string GetProvinceLst(string country = "中国大陆")
        {
            WhereClip wc = new WhereClip();
            // For the default country the filter stays empty and every province is listed. For any
            // other country, only provinces whose ProvinceID is 0 can match.
            if (country != "中国大陆") wc &= dbr.Crm.TrProvince.ProvinceID == 0;

            // A constant row (Iid 0, empty Code, a full-width space as Name) is unioned with the
            // real rows to give the dropdown a blank entry. The Iid, Code and Name aliases make
            // both sides of the union line up, and the province name serves as both Code and Name.
            var data = dbo.Select(dbr.Dual, o => new ColumnClip [] {
					new ConstColumn(0).As("Iid"),
					new ConstColumn("").As("Code"),
					new ConstColumn("　").As("Name")
				})
			.Union(dbo.Select(dbr.Crm.TrProvince, o => new[] {
					o.ProvinceID.As("Iid"),
					o.ProvinceName.As("Code"),
					o.ProvinceName.As("Name")
				}).Where(wc))
            .SkipPower()
			.ToDictList();
            if (data.Count == 0) return "[]";

            var jq = JArray.FromObject(data);
            return JsonHelper.ToJson(jq);
        }
 
 
        /*
	     * 取 省地市下拉列表
	     */
        public static string GetCityLst(string province = "")
        {
            // The province is found by its name, not its id. If no province has that name,
            // including the default empty string, provinceid stays 0 and the city filter matches
            // ProvinceID 0.
            var rd = dbo.SelectWhere(dbr.Crm.TrProvince, o => o.ProvinceName == province).ToEntity(o => o._);

            long provinceid = 0;
            if (rd != null)
            {
                provinceid = rd.ProvinceID;
            }

            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrCity.ProvinceID == provinceid;
            // The same blank-row union as the province list, with city names in both Code and
            // Name.
            var data = dbo.Select(dbr.Dual, o => new ColumnClip [] {
					new ConstColumn(0).As("Iid"),
					new ConstColumn("").As("Code"),
					new ConstColumn("　").As("Name")
				})
			.Union(dbo.Select(dbr.Crm.TrCity, o => new[] {
					o.CityID.As("Iid"),
					o.CityName.As("Code"),
					o.CityName.As("Name")
				}).Where(wc))
            .SkipPower()
			.ToDictList();
            if (data.Count == 0) return "[]";


            var jq = JArray.FromObject(data);
            return JsonHelper.ToJson(jq);
        }

        /*
	     * 取区
	     */
        public static string GetDistrictLst(string city = "")
        {
            // The city is resolved by name. If none matches, cityid stays 0 and only districts
            // with CityID 0 are returned.
            var rd = dbo.SelectWhere(dbr.Crm.TrCity, o => o.CityName == city).ToEntity(o => o._);

            long cityid = 0;
            if (rd != null)
            {
                cityid = rd.CityID;
            }

            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrDistrict.CityID == cityid;
            var data = dbo.Select(dbr.Dual, o => new ColumnClip [] {
					new ConstColumn(0).As("Iid"),
					new ConstColumn("").As("Code"),
					new ConstColumn("　").As("Name")
				})
			.Union(dbo.Select(dbr.Crm.TrDistrict, o => new[] {
					o.DistrictID.As("Iid"),
					o.DistrictName.As("Code"),
					o.DistrictName.As("Name")
				}).Where(wc))
            .SkipPower()
			.ToDictList();
            if (data.Count == 0) return "[]";


            var jq = JArray.FromObject(data);
            return JsonHelper.ToJson(jq);
        }


        /*
         * 权限标准操作-日效表
         */
        public static JsonMsg QxBcWork(List<CrmGroup.TrBcWorkRule.Entity> works)
        {
            var jm = new JsonMsg();
            // For each entity, TrUser2Org rows are counted for its UserID and for Attr1 as the
            // BuID. A link is inserted only when the count is zero, so repeated calls add no
            // duplicate pairs. The callback always returns true, so All visits every entity. The
            // returned JsonMsg is never filled in.
            works.All(o =>
            {
                var dc = dbo.SelectCount(dbr.Sys.TrUser2Org, new[] { dbr.Sys.TrUser2Org.Iid },dbr.Sys.TrUser2Org.UserID==o.UserID & dbr.Sys.TrUser2Org.BuID==o.Attr1).Execute();
                if (dc <= 0)
                {
                    dbo.Insert(dbr.Sys.TrUser2Org, new[] { dbr.Sys.TrUser2Org.UserID.GetBy(o.UserID), dbr.Sys.TrUser2Org.BuID.GetBy(o.Attr1) }).Execute();
                }
                return true;
            });

            return jm;
        }
        /*
         * 权限标准-日效表
         */
        public static JsonMsg QxShBcWork(List<CrmGroup.TrBcWorkRule.Entity> works)
        {
            var jm = new JsonMsg();
            // Same body as QxBcWork: link each UserID to the BuID held in Attr1 when that pair is
            // not yet present.
            works.All(o =>
            {
                var dc = dbo.SelectCount(dbr.Sys.TrUser2Org, new[] { dbr.Sys.TrUser2Org.Iid }, dbr.Sys.TrUser2Org.UserID == o.UserID & dbr.Sys.TrUser2Org.BuID == o.Attr1).Execute();
                if (dc <= 0)
                {
                    dbo.Insert(dbr.Sys.TrUser2Org, new[] { dbr.Sys.TrUser2Org.UserID.GetBy(o.UserID), dbr.Sys.TrUser2Org.BuID.GetBy(o.Attr1) }).Execute();
                }

                return true;
            });
            return jm;
        }
        /*
         * 权限标准店长-日效表
         */
        public static JsonMsg CpuBcWork(List<CrmGroup.TrBcWorkRule.Entity> works)
        {
            var jm = new JsonMsg();
            // Same body again: insert a TrUser2Org link only for pairs that are not already
            // stored.
            works.All(o =>
            {
                var dc = dbo.SelectCount(dbr.Sys.TrUser2Org, new[] { dbr.Sys.TrUser2Org.Iid }, dbr.Sys.TrUser2Org.UserID == o.UserID & dbr.Sys.TrUser2Org.BuID == o.Attr1).Execute();
                if (dc <= 0)
                {
                    dbo.Insert(dbr.Sys.TrUser2Org, new[] { dbr.Sys.TrUser2Org.UserID.GetBy(o.UserID), dbr.Sys.TrUser2Org.BuID.GetBy(o.Attr1) }).Execute();
                }
                return true;
            });
            return jm;
        }

        /*
         * 日效表
         */
        public static JsonMsg SaveBcWork(List<CrmGroup.TrBcWorkRule.Entity> works)
        {
            var jm = new JsonMsg();
            works.All(o =>
            {
                // A fresh TrBcWork entity is filled from o through WithKey. When that call returns
                // true the row is updated; otherwise it is inserted with InsertEx. Each entity is
                // handled on its own, outside any transaction.
                var t = dbr.Fw.TrBcWork.NewEntity();
                if (t.WithKey(o))
                    dbr.Fw.TrBcWork.Update(t);
                else
                    dbo.InsertEx(dbr.Fw.TrBcWork, t).Execute();
                return true;
            });
            return jm;
        }



        /*
         * 指定置业顾问
         */
        public static JsonMsg AssignSaler(int oppid,int userid)
        {
            int r;
            var jm = new JsonMsg();
            var opp = dbr.Crm.TrOpportunity.FindByIid(oppid);
            // Each failed lookup returns early with its reason in msg and changes nothing in the
            // database.
            if (opp == null)
            {
                jm.msg = "no found TrOpportunity";
                return jm;
            }
            
            int days = 0;
            DateTime dt = DateTime.Now;
            // The follow-up days come from the "s_Follow" options scoped to the opportunity's
            // project. The probability is tried first; the status is tried only while days is
            // still 0. For example, a probability option with Bzts 7 gives a ValidDate seven days
            // from now. If there is no probability match and the status option has Bzts 3, it
            // gives three days. With neither, ValidDate is the current time. A null Bzts reads as
            // 0 and so falls through to the status lookup.
            if (opp.Probability != null && days == 0)
            {
                var rd = dbo.Select(dbr.Sys.TsBizParamOption, o => new [] { o.Bzts.IsNull(0),o.ParamValue.IsNull("") })
                    .Where(dbr.Sys.TsBizParamOption.ParamName == "s_Follow" & dbr.Sys.TsBizParamOption.ParamValue == opp.Probability & dbr.Sys.TsBizParamOption.ScopeID == opp.ProjID
                    ).SkipPower().ToDictionary();
                if (rd != null && days == 0)
                {
                    days = rd["Bzts"].AsInt();
                }
            }
            if (opp.OppStatus != null && days == 0)
            {
                var rd = dbo.Select(dbr.Sys.TsBizParamOption, o => new [] { o.Bzts.IsNull(0),o.ParamValue.IsNull("") })
                    .Where(dbr.Sys.TsBizParamOption.ParamName == "s_Follow" & dbr.Sys.TsBizParamOption.ParamValue == opp.OppStatus & dbr.Sys.TsBizParamOption.ScopeID == opp.ProjID
                    ).SkipPower().ToDictionary();
                if (rd != null)
                {
                    days = rd["Bzts"].AsInt();
                }
            }
            dt = dt.AddDays(days);

            // The customer is reached through the TrOpp2Cst link. Without a linked row the method
            // stops before any update.
            var rsc = dbo.Select(dbr.Crm.TrOpp2Cst, o=>new[]{ o.CstID }).Where(dbr.Crm.TrOpp2Cst.OppID == oppid).SkipPower().ToDictionary();
            if (rsc == null)
            {
                jm.msg = "no found Customer";
                return jm;
            }

            var cstid = rsc["CstID"].AsInt();

            var osaler = dbr.Sys.TsUser.FindByIid(opp.UserID);
            if (osaler == null)
            {
                jm.msg = "no found old saler.";
                return jm;
            }
            var nsaler = dbr.Sys.TsUser.FindByIid(userid);
            if (nsaler == null)
            {
                jm.msg = "no found new saler.";
                return jm;
            }

            // Reassigning to the same user returns at once with an empty msg and writes nothing.
            if (osaler.Iid == nsaler.Iid) return jm;

            TransactionOptions options = new TransactionOptions();
            options.Timeout = new TimeSpan(0, 10, 0);
            // RequiresNew gives the three writes their own transaction with a ten-minute timeout.
            // They are committed together only when Complete is reached; if anything throws first,
            // all of them roll back.
            using (var scope = new System.Transactions.TransactionScope(TransactionScopeOption.RequiresNew, options))
            {
                // Besides the user id and name, the opportunity's ValidDate is set to the date
                // computed from the follow-up days.
                r = dbo.Update(dbr.Crm.TrOpportunity, o => new { UserID = nsaler.Iid, Ysy = nsaler.UserName, o.OppZt, ValidDate = dt }, 
                        o => o.Iid == oppid
						).Execute();

                // Every TrCstAttach row of the linked customer moves to the new salesperson as
                // well.
                r = dbo.Update(dbr.Crm.TrCstAttach, o => new { UserID = nsaler.Iid, Ysy = nsaler.UserName },
                        o => o.CstID == cstid
						).Execute();

                // An assignment record with IsSy 0 is written for the new user.
                dbo.Insert(dbr.Crm.TrOpp2Fpjl,o=>new{OppID=oppid,IsSy=0,New_UserID=nsaler.Iid,New_Ysy=nsaler.UserName}).Execute();

                scope.Complete();
            }
            return jm;
        }

        /*
         * 取销售单
         */
        public static string GetXsdLst(int cstid,int oppid)
        {
            // With both ids 0 there is nothing to match, so the query is skipped.
            if (cstid==0 && oppid==0)
            {
                return "[]";
            }

            WhereClip wc = new WhereClip();
            // A row matches when its CstIDList text equals cstid as a string, or when its OppID
            // equals oppid.
            wc &= dbr.View.VrXsdClientOpp.CstIDList == cstid.ToString() | dbr.View.VrXsdClientOpp.OppID == oppid;
            var data = dbo.Select(dbr.View.VrXsdClientOpp, o=>new[]{
				o.XsdID,o.OrderType,o.Buid,o.ProjID,o.QSDate,o.Roominfo,o.Total,o.Bz,o.Ywy,o.Status,
				o.BUName,o.ProjName,o.CstName
			})
			.Where(wc)
			.OrderBy(dbr.View.VrXsdClientOpp.QSDate.Desc)
            .SkipPower().ToDictList();

            if (data.Count == 0) return "[]";
            
            data.All(o=>{
                // Non-empty QSDate values are parsed with the current culture and rewritten as
                // yyyy-MM-dd strings, so the JSON carries dates only. Rows are ordered by QSDate,
                // newest first.
                if (o["QSDate"].ToString()!="" )  o["QSDate"]=DateTime.Parse(o["QSDate"].ToString()).ToString( "yyyy-MM-dd");
                return true;
            });

            var jq = JArray.FromObject(data);
            return JsonHelper.ToJson(jq);
        }

        /*
	     * 历史跟进记录
	     */
        public static string GetHisOppGjLst(int cstid,int oppid)
        {
            WhereClip wc = new WhereClip();
            // History means the customer's other opportunities: those linked to cstid, excluding
            // the current oppid.
            wc &= dbr.Crm.TrOpp2Cst.CstID == cstid & dbr.Crm.TrOpp2Cst.OppID != oppid;
            // The TrOpp2Cst join adds no columns; it is there only so the customer filter can
            // apply. The results are sorted by business unit, project and opportunity, with the
            // newest follow-up first within each opportunity.
            var data = dbo.Select(dbr.Crm.TrOpportunity, o=>new[]{
				o.Iid.As("OppID"),o.Buid,o.ProjID
			})
			.Join(dbr.Crm.TrOpp2Cst,(a,b)=>a.Iid==b.OppID,o=>new ColumnClip[]{
				
			})
			.Join(dbr.Crm.TrOpp2Gj,(a,b)=>a.Iid==b.OppID,o=>new[]{
				o.Iid.As("GjID"),o.GjZt.IsNull(""),o.GjDate,o.Status,o.Probability,o.GjFs,o.GjNr.IsNull(""),o.Bz.IsNull("")
			})
			.Join(dbr.Fin.TkProject,(a,b)=>a.ProjID==b.Iid,o=>new[]{
				o.ProjName
			})
			.Join(dbr.Sys.TsBusinessUnit,(a,b)=>a.Buid==b.Iid,o=>new[]{
				o.BUName
			})
			.Where(wc)
			.OrderBy(dbr.Sys.TsBusinessUnit.BUName.Asc
			         &dbr.Fin.TkProject.ProjName.Asc
			         &dbr.Crm.TrOpportunity.Iid.Asc
			         &dbr.Crm.TrOpp2Gj.GjDate.Desc)
            .SkipPower().ToDictList();

            if (data.Count == 0) return "[]";
            
            data.All(o=>{
                // GjDate gets the same yyyy-MM-dd reformatting as QSDate in the sales order list.
                if (o["GjDate"].ToString()!="" )  o["GjDate"]=DateTime.Parse(o["GjDate"].ToString()).ToString( "yyyy-MM-dd");
                return true;
            });
            var jq = JArray.FromObject(data);
            return JsonHelper.ToJson(jq);
        }


    }

}
