/*
 * Saves a sales opportunity and its customer in one transaction, and returns lookup lists as JSON
 * array strings. SaveOpportion creates the customer after a duplicate check, or updates the
 * existing one. It then rewrites the customer's attribute and attach rows and runs
 * dbr.CheckCst2Trade. Next it finds or creates the active opportunity for the project, appends a
 * follow-up record, refreshes the visit totals and replaces the demand rows. Once the transaction
 * scope is disposed, it reads the result back through GetOpportionForEdit. The Get methods each
 * run one query; three of them prepend a blank option row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using MyCmn;
using MyOql;
using MyEnt;
using System.Transactions;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Collections;
using System.Web.Security;
using System.Data;
using Newtonsoft.Json.Linq;
using MyCon;
using Discuz.Common;

namespace PortalBiz
{
    public partial class CRMBiz
    {
        /// <summary>
        /// Returns a JsonMsg that carries msg when the save stops early (duplicate customer or a
        /// CheckCst2Trade error), and data when it completes. Every step after the customer part
        /// relies on frm.CstID, which is set here for a new customer and taken as given for an
        /// existing one. The final opp.Iid, found or created below, is what the read-back uses.
        /// </summary>
        public static JsonMsg SaveOpportion(CrmGroup.TrOpportunityRule.Entity opp, ViewGroup.VrClientOppRule.Entity frm, List<CrmGroup.TrOpp2XqRule.Entity> lst)
        {

            // Work-area halves for the opportunity row; they stay "" unless frm.WorkArea contains
            // "--".
            string wd1 = "";
            string wx1 = "";
            JsonMsg jm = new JsonMsg();
            // RequiresNew gives the save its own transaction with a ten-minute timeout. Writes
            // made inside it last only if Complete is reached before disposal. Both early returns
            // below leave without Complete, so by TransactionScope rules the customer inserts and
            // updates already made are rolled back.
            using (TransactionScope oTransactionScope = new TransactionScope(TransactionScopeOption.RequiresNew, new TransactionOptions { Timeout = new TimeSpan(0, 10, 0) }))
            {
                // A null result, for example when frm.CstID is 0 or unknown, takes the
                // new-customer branch.
                CrmGroup.TrCustomerRule.Entity cst = dbr.Crm.TrCustomer.FindByIid(frm.CstID);
                if (cst == null)
                {

                    // Duplicate check for a new customer: any existing customer whose mobile or ID
                    // number matches blocks creation. A blank or NULL column matches nothing, so an
                    // empty frm.MobileTel or frm.CardID finds no duplicate.
                    List<XmlDictionary<string, object>> l2 = dbo.SkipPower< SelectClip >(dbo.Select<CrmGroup.TrCustomerRule>(dbr.Crm.TrCustomer, o => new ColumnClip[] { o.CreatedBy,o.CreatedOn })
                    .Where((dbr.Crm.TrCustomer.MobileTel.IsNull("") == frm.MobileTel & dbr.Crm.TrCustomer.MobileTel != "") | (dbr.Crm.TrCustomer.CardID.IsNull("") == frm.CardID & dbr.Crm.TrCustomer.CardID != "")))
                    .OrderBy(dbr.Crm.TrCustomer.CreatedBy.Asc & dbr.Crm.TrCustomer.CreatedOn.Desc).ToDictList();

                    // Any match stops the save before anything is written. The lambda always
                    // returns true, so All visits every row and each pass overwrites jm.msg. The
                    // message therefore names CreatedBy and CreatedOn of the last row in the sort
                    // order (CreatedBy ascending, then CreatedOn newest first). With two matching
                    // rows from one creator, the older row's time is reported.
                    if (l2.Count > 0)
                    {
                        l2.All(row =>
                        {      
                            
                            jm.msg = "您填写的电话或证件号码《" + MyCmn.ValueProc.AsString(row["CreatedBy"])
                                                   + "于" + ValueProc.AsString(row["CreatedOn"])
                                                   + "已填写，请与客户咨询或者跟进以更好服务顾客。";
                            return true;
                        });
                        return jm;
                    }
                    else
                    {                   
                        // Splits the name into its first character as surname and the rest as
                        // given name; a three-character name becomes one plus two characters. This
                        // needs CstName to have at least one character, because Substring(0, 1)
                        // throws on an empty string.
                        frm.SurName = frm.CstName.Substring(0, 1);
                        frm.GivenName = frm.CstName.Substring(1);

                        // A fresh GUID is written into the new row's Token, so the select at 81
                        // can find exactly this row and learn its generated Iid.
                        string token = Guid.NewGuid().ToString();
                        dbo.Insert<CrmGroup.TrCustomerRule>(dbr.Crm.TrCustomer, o =>
                        {
                            // The insert copies ProjID and Buid from opp and the contact fields
                            // from frm. Remark is tied to a not-null check, and Nationality and
                            // VipType to not-"" checks.
                            return o.Set(o.CstName, frm.CstName)
                                .Set(o.GivenName, frm.GivenName)
                                .Set(o.SurName, frm.SurName)
                                .Set(o.Email, frm.Email)
                                .Set(o.ProjID, opp.ProjID)
                                .Set(o.Buid, opp.Buid)
                                .Set(o.Address, frm.Address)
                                .Set(o.CardID, frm.CardID)
                                .Set(o.CstType, frm.CstType)
                                .Set(o.MaritalStatus, frm.MaritalStatus)
                                .Set(o.MobileTel, frm.MobileTel)
                                .Set(o.OfficeTel, frm.OfficeTel)
                                .Set(o.Token, token)
                                .Y(frm.Remark != null, o.Set(o.Remark, frm.Remark))
                                .Y(frm.Nationality != "", o.Set(o.Nationality, frm.Nationality))
                                .Y(frm.VipType != "", o.Set(o.VipType, frm.VipType));
                        }).Execute();

                        // Reading back by token yields the new customer; its Iid becomes frm.CstID
                        // below, and that id keys the attribute row, the attach rows, the trade
                        // check, the opportunity link and the read-back.
                        cst = dbo.SelectWhere<CrmGroup.TrCustomerRule>(dbr.Crm.TrCustomer
                            , o => { return o.Token == token; }).ToEntity<CrmGroup.TrCustomerRule.Entity>(o => o._);

                        frm.CstID = cst.Iid;

                        // A new customer gets its attribute row here, filled with the same seven
                        // fields that the update branch copies at 145.
                        dbo.Insert<CrmGroup.TrCstAttributeRule>(dbr.Crm.TrCstAttribute, o =>
                        {
                            return o.Set(o.CstID, frm.CstID).Set(o.JzYt, frm.JzYt).Set(o.Family, frm.Family).Set(o.Znsl, frm.Znsl)
                                .Set(o.BuyHouseTimes, frm.BuyHouseTimes).Set(o.Work, frm.Work).Set(o.EduLevel, frm.EduLevel).Set(o.IsBmTz, frm.IsBmTz);
                        }).Execute();

                        // Each condition applies only when that file field is non-empty; it
                        // matches this customer's attach rows whose slot column is NULL or 0.
                        dbo.Delete<CrmGroup.TrCstAttachRule>(dbr.Crm.TrCstAttach, o =>
                        {
                            return o.Cond(o.CstID == frm.CstID).Cond(frm.IdCardfile != "", o.Fi1.IsNull(0) == 0)
                            .Cond(frm.CardBackfile != "", o.Fi2.IsNull(0) == 0)
                            .Cond(frm.Photofile != "", o.Fi3.IsNull(0) == 0)
                            .Cond(frm.SignFile != "", o.Fi21.IsNull(0) == 0)
                            .Cond(frm.BankCardFile != "", o.Fi22.IsNull(0) == 0);
                        }).Execute();

                        // Inserts one attach row of the customer with only the non-empty file slots set.
                        dbo.Insert<CrmGroup.TrCstAttachRule>(dbr.Crm.TrCstAttach, o =>
                        {
                            return o.Set(o.CstID, frm.CstID).Cond(frm.IdCardfile != "", o.Set(o.Fi1, frm.IdCardfile))
                            .Cond(frm.CardBackfile != "", o.Set(o.Fi2, frm.CardBackfile))
                           .Cond(frm.Photofile != "", o.Set(o.Fi3, frm.Photofile))
                            .Cond(frm.SignFile != "", o.Set(o.Fi21, frm.SignFile))
                            .Cond(frm.BankCardFile != "", o.Set(o.Fi22, frm.BankCardFile));
                        }).Execute();
                    }
                }
                else
                {
                    int ret = 0;

                    // The existing customer is updated by Iid. Unlike the insert, this leaves
                    // SurName, GivenName, ProjID, Buid and Token untouched, so a changed CstName
                    // does not re-split the name.
                    ret = dbo.Update<CrmGroup.TrCustomerRule>(dbr.Crm.TrCustomer, o =>
                    {
                        return o.Set(o.CstName, frm.CstName)
                                .Set(o.Address, frm.Address)
                                .Set(o.CardID, frm.CardID)
                                .Set(o.CstType, frm.CstType)
                                .Set(o.MaritalStatus, frm.MaritalStatus)
                                .Set(o.MobileTel, frm.MobileTel)
                                .Set(o.OfficeTel, frm.OfficeTel)
                                .Set(o.Email, frm.Email)
                                .Y(frm.Remark != null, o.Set(o.Remark, frm.Remark))
                                .Y(frm.Nationality != "", o.Set(o.Nationality, frm.Nationality))
                                .Y(frm.VipType != "", o.Set(o.VipType, frm.VipType));
                    }, o => { return o.Iid == frm.CstID; }).Execute();

                    // The attribute row is looked up by CstID. When it is missing, an empty row
                    // holding only CstID is inserted and fetched again, so the field copy and the
                    // entity update at 152 always have a row to work on.
                    CrmGroup.TrCstAttributeRule.Entity attrEnt = dbo.SelectWhere<CrmGroup.TrCstAttributeRule>(dbr.Crm.TrCstAttribute, o =>
                    {
                        return o.CstID == frm.CstID;
                    }).ToEntity<CrmGroup.TrCstAttributeRule.Entity>(o => o._);

                    if (attrEnt == null)
                    {
                        CrmGroup.TrCstAttributeRule.Entity m = new CrmGroup.TrCstAttributeRule.Entity { CstID = frm.CstID };
                        dbo.Insert<CrmGroup.TrCstAttributeRule>(dbr.Crm.TrCstAttribute, m).Execute();

                        attrEnt = dbr.Crm.TrCstAttribute.FindByCstID(m.CstID);
                    }
                    attrEnt.JzYt = frm.JzYt;
                    attrEnt.Family = frm.Family;
                    attrEnt.Znsl = frm.Znsl;
                    attrEnt.BuyHouseTimes = frm.BuyHouseTimes;
                    attrEnt.Work = frm.Work;
                    attrEnt.EduLevel = frm.EduLevel;
                    attrEnt.IsBmTz = frm.IsBmTz;
                    ret = dbo.Update<CrmGroup.TrCstAttributeRule>(dbr.Crm.TrCstAttribute, attrEnt).Execute();

                    // Same attach replacement as in the new-customer branch: for each non-empty
                    // file field, the matching empty slot rows are deleted and a new row is added
                    // with the supplied files.
                    dbo.Delete<CrmGroup.TrCstAttachRule>(dbr.Crm.TrCstAttach, o =>
                    {
                        return o.Cond(o.CstID == frm.CstID).Cond(frm.IdCardfile != "", o.Fi1.IsNull(0) == 0)
                            .Cond(frm.CardBackfile != "", o.Fi2.IsNull(0) == 0)
                             .Cond(frm.Photofile != "", o.Fi3.IsNull(0) == 0)
                            .Cond(frm.SignFile != "", o.Fi21.IsNull(0) == 0)
                            .Cond(frm.BankCardFile != "", o.Fi22.IsNull(0) == 0);
                    }).Execute();

                    dbo.Insert<CrmGroup.TrCstAttachRule>(dbr.Crm.TrCstAttach, o =>
                    {
                        return o.Set(o.CstID, frm.CstID).Cond(frm.IdCardfile != "", o.Set(o.Fi1, frm.IdCardfile))
                            .Cond(frm.CardBackfile != "", o.Set(o.Fi2, frm.CardBackfile))
                           .Cond(frm.Photofile != "", o.Set(o.Fi3, frm.Photofile))
                            .Cond(frm.SignFile != "", o.Set(o.Fi21, frm.SignFile))
                            .Cond(frm.BankCardFile != "", o.Set(o.Fi22, frm.BankCardFile));
                    }).Execute();

                }


                // Text such as "A--B" gives wd1 "A" and wx1 "B" (the first two pieces from
                // splitting on "--"). Without "--" both stay "", and the opportunity is written
                // with empty work-area columns.
                if (frm.WorkArea != null && frm.WorkArea != "" && frm.WorkArea.IndexOf("--") >= 0)
                {
                    string[] ay1 = MyCmn.ValueProc.Split(frm.WorkArea, "--").ToArray();
                    wd1 = ay1[0];
                    wx1 = ay1[1];
                }

                string hd1 = "";
                string hx1 = "";
                // Home area is split the same way into hd1 and hx1, which default to "".
                if (frm.HomeArea != null && frm.HomeArea != "" && frm.HomeArea.IndexOf("--") >= 0)
                {
                    string[] ay1 = MyCmn.ValueProc.Split(frm.HomeArea, "--").ToArray();
                    hd1 = ay1[0];
                    hx1 = ay1[1];
                }
                    string err = "";
                    // The check reports through err, passed by reference; frm.MobileTel fills two
                    // of its arguments. A non-empty err is returned as the message. Because
                    // Complete is never reached, the customer writes made above are discarded.
                    dbr.CheckCst2Trade(frm.CstID, frm.CstName, frm.MobileTel, frm.MobileTel, frm.CardID, ref err);
                    if (err != "")
                    {
                        jm.msg = err;
                        return jm;
                    }
               

                // Looks for an opportunity of this project with Status "激活" that is linked to the
                // customer through TrOpp2Cst. The first Iid found is the scalar; null is treated
                // as no such opportunity, so each customer keeps at most one active opportunity
                // per project through this path.
                object isexist = dbo.Select<CrmGroup.TrOpportunityRule>(dbr.Crm.TrOpportunity, o1 => new ColumnClip[] { o1.Iid })
                                    .Join<CrmGroup.TrOpp2CstRule>(dbr.Crm.TrOpp2Cst, (o, o2) =>
                                {
                                    return o2.Cond(o2.CstID == frm.CstID) && o.Iid == o2.OppID;
                                }).Where(dbr.Crm.TrOpportunity.Status == "激活" & dbr.Crm.TrOpportunity.ProjID == opp.ProjID)
                                .ToScalar();

                // New opportunity: Status is forced to "激活", ModifyOn keeps only the date, and
                // CreatedBy, ModifyBy and ModifyUserID come from the session login code and user
                // id.
                if (isexist == null)
                {
                    CrmGroup.TrOpportunityRule.Entity m = new CrmGroup.TrOpportunityRule.Entity
                    {
                        CognizeAve = frm.CognizeAve,
                        MtZl = frm.MtZl,
                        GfYs = frm.GfYs,
                        GfYt = frm.Gfyt,
                        XqTs = frm.XqTs,
                        GzQs = frm.GzQs,
                        GzJg = frm.GzJg,
                        Competitor = frm.Competitor,
                        XmGz1 = frm.XmGz1,
                        XmGz2 = frm.XmGz2,
                        XmGz3 = frm.XmGz3,
                        Status = "激活",
                        OppStatus = frm.OppStatus,
                        NextGjDate = frm.NextGjDate,
                        NextGjNr = frm.NextGjNr,
                        ProjID = opp.ProjID,
                        Buid = opp.Buid,
                        ModifyOn = new MyCmn.MyDate(DateTime.Now.ToString("yyyy-MM-dd")),
                        ModifyBy = ValueProc.AsString(MySession.Get(MySessionKey.LOGIN_CODE, true)),
                        ModifyUserID = ValueProc.AsInt(MySession.Get(MySessionKey.USER_ID, true)),
                        ZjGjNr = frm.GjNr, //最近跟进
                        ZJJHDate = DateTime.Now,
                        Probability = frm.Probability,
                        CreatedOn = DateTime.Now,
                        CreatedBy = ValueProc.AsString(MySession.Get(MySessionKey.LOGIN_CODE, true)),
                        Gjxw = frm.Gjxw,
                        UserID = frm.UserID,
                        HomeAreaDl = hd1,
                        HomeAreaXl = hx1,
                        WorkAreaDl = wd1,
                        WorkAreaXl = wx1,
                        OppSource = frm.OppSource,
                        ImportPc = opp.ImportPc,
                        TJRName = opp.TJRName,
                        TJRTel = opp.TJRTel,
                        Attribute1 = opp.Attribute1,
                        Attribute2 = opp.Attribute2,
                        Attribute3 = opp.Attribute3,
                        Attribute4 = opp.Attribute4,
                        Attribute5 = opp.Attribute5,
                        Attribute6 = opp.Attribute6
                    };
                    // The code takes m.Iid right after the insert as the new key, and uses it for
                    // opp.Iid, the customer link and the first follow-up.
                    dbo.Insert<CrmGroup.TrOpportunityRule>(dbr.Crm.TrOpportunity, m).Execute();

                    opp.Iid = m.Iid;
                    // Links the customer to the new opportunity, with IsValue 1.
                    dbo.Insert<CrmGroup.TrOpp2CstRule>(dbr.Crm.TrOpp2Cst, l =>
                    {
                        l.Set(l.CstID, frm.CstID)
                        .Set(l.OppID, m.Iid)
                        .Set(l.IsValue, 1);
                        return l;
                    }).Execute();

                    //客户来访登记，一定要有来访记录为准



                    dbo.Insert<CrmGroup.TrOpp2GjRule>(dbr.Crm.TrOpp2Gj, l =>
                    {
                        // First follow-up record of a new opportunity, with GjzlID 1.
                        // DateTime.Parse requires frm.GjDate to be a parseable date string;
                        // otherwise it throws and the transaction is not completed. GjZt is tied
                        // to OppStatus "有效" or "无效", so other status values are not matched by
                        // either condition.
                        l.Set(l.OppID, m.Iid)
                        .Set(l.Status, m.Status)
                        .Set(l.Probability, m.Probability)
                        .Set(l.ProjID, m.ProjID)
                        .Set(l.Buid, m.Buid)
                        .Set(l.GjDate, DateTime.Parse(frm.GjDate))
                        .Set(l.Gjr, m.ModifyBy)
                        .Set(l.GjzlID, 1)
                        .Set(l.GjFs, frm.GjFs)
                        .Set(l.GjNr, frm.GjNr)
                        .Set(l.GjNrSub, frm.GjNrSub)
                        .Set(l.NextGjDate, ValueProc.AsDateTime(frm.NextGjDate))
                        .Set(l.NextGjNr, frm.NextGjNr)
                        .Set(l.ModifyBy, m.ModifyBy)
                        .Set(l.ModifyOn, m.ModifyOn)
                        .Set(l.ModifyUserID, m.ModifyUserID)
                        .Set(l.IsValue, 1)
                        .Y(frm.OppStatus == "有效", l.Set(l.GjZt, "继续跟进"))
                        .Y(frm.OppStatus == "无效", l.Set(l.GjZt, "暂无成交"));

                        return l;
                    }).Execute();
                }
                else
                {
                    // Updates the active opportunity found above, whatever id the caller sent.
                    opp.Iid = ValueProc.AsInt(isexist);
                    // Overwrites the active opportunity's follow-up fields, status and area
                    // columns. Unlike the insert branch, it does not set ProjID, Buid, CreatedBy
                    // or UserID; UserID is handled by the update at 375.
                    dbo.Update<CrmGroup.TrOpportunityRule>(dbr.Crm.TrOpportunity
                        ,o=>{
                            return o.Set(o.CognizeAve,frm.CognizeAve)
                            .Set(o.MtZl,frm.MtZl)
                            .Set(o.GfYs,frm.GfYs)
                            .Set(o.GfYt,frm.Gfyt)
                            .Set(o.XqTs,frm.XqTs)
                            .Set(o.GzQs,frm.GzQs)
                            .Set(o.GzJg,frm.GzJg)
                            .Set(o.Competitor,frm.Competitor)
                            .Set(o.XmGz1,frm.XmGz1)
                            .Set(o.XmGz2,frm.XmGz2)
                            .Set(o.XmGz3,frm.XmGz3)
                            .Set(o.Status,"激活")
                            .Set(o.NextGjDate,frm.NextGjDate)
                            .Set(o.NextGjNr,frm.NextGjNr)
                            .Set(o.OppStatus,frm.OppStatus)
                            .Set(o.ZjGjNr,frm.GjNr)
                            .Set(o.Probability,frm.Probability)
                            .Set(o.ZJJHDate,DateTime.Now)
                            .Set(o.ModifyOn,DateTime.Now)
                            .Set(o.ModifyBy,ValueProc.AsString(MySession.Get(MySessionKey.LOGIN_CODE, true)))
                            .Set(o.ModifyUserID,ValueProc.AsInt(MySession.Get(MySessionKey.USER_ID, true)))
                            .Set(o.Gjxw,frm.Gjxw)
                            .Set(o.OppSource,frm.OppSource)
                            .Set(o.HomeAreaDl,hd1)
                            .Set(o.HomeAreaXl,hx1)
                            .Set(o.WorkAreaDl,wd1)
                            .Set(o.WorkAreaXl,wx1)
                            .Set(o.ImportPc,opp.ImportPc)
                            .Set(o.TJRName,opp.TJRName)
                            .Set(o.TJRTel,opp.TJRTel)
                            .Set(o.Attribute1,opp.Attribute1)
                            .Set(o.Attribute2,opp.Attribute2)
                            .Set(o.Attribute3,opp.Attribute3)
                            .Set(o.Attribute4,opp.Attribute4)
                            .Set(o.Attribute5,opp.Attribute5)
                            .Set(o.Attribute6,opp.Attribute6);
                        }
                        ,o=>{return o.Iid == opp.Iid;}).Execute();

                    // Counts the opportunity's existing follow-ups before the new one is added.
                    // The insert below uses that count to choose GjzlID: 1 when there are none and
                    // 2 otherwise. For example, three earlier rows give 2.
                    object cnt = dbo.Select<CrmGroup.TrOpp2GjRule>(dbr.Crm.TrOpp2Gj,o=>new ColumnClip[]{o.Count()}).Where(dbr.Crm.TrOpp2Gj.OppID == opp.Iid).ToScalar();

                    dbo.Insert<CrmGroup.TrOpp2GjRule>(dbr.Crm.TrOpp2Gj, l =>
                    {
                        // Here GjZt is chosen by a ternary, so any OppStatus other than "有效",
                        // including empty, records "暂无成交".
                        l.Set(l.OppID, opp.Iid)
                        .Set(l.Probability, frm.Probability)
                        .Set(l.ProjID, opp.ProjID)
                        .Set(l.Buid, opp.Buid)
                        .Set(l.GjDate, DateTime.Parse(frm.GjDate))
                        .Set(l.GjZt, frm.OppStatus == "有效" ? "继续跟进" : "暂无成交")
                        .Set(l.Gjr, ValueProc.AsString(MySession.Get(MySessionKey.LOGIN_CODE, true)))
                        .Set(l.GjFs, frm.GjFs) //跟进方式
                        .Set(l.GjNr, frm.GjNr) //跟进类型
                        .Set(l.GjNrSub, frm.GjNrSub) //跟进内容
                        .Set(l.NextGjDate, ValueProc.AsDateTime(frm.NextGjDate)) //下次跟进日期
                        .Set(l.NextGjNr, frm.NextGjNr) //下次跟进类型
                        .Set(l.ModifyBy, ValueProc.AsString(MySession.Get(MySessionKey.LOGIN_CODE, true))) //修改人
                        .Set(l.ModifyOn, DateTime.Now) //修改时间
                        .Set(l.ModifyUserID, ValueProc.AsInt(MySession.Get(MySessionKey.USER_ID, true))); //修改人

                        if (ValueProc.AsInt(cnt) <= 0)
                        {
                            l.Set(l.GjzlID, 1);
                        }
                        else
                        {
                            l.Set(l.GjzlID, 2);
                        }

                        return l;
                    }).Execute();

                }

                // Aggregates the follow-ups whose GjFs is "售场接待" for this opportunity, counting
                // the row just inserted in the same transaction. The result is one row keyed
                // "DfNum" (the count) and "GjDate" (the latest date).
                var entdf = dbo.SkipPower(dbo.Select<CrmGroup.TrOpp2GjRule>(dbr.Crm.TrOpp2Gj, o => new ColumnClip[]{
                o.Count().As("DfNum"),o.GjDate.Max()
                }).Where(dbr.Crm.TrOpp2Gj.OppID == opp.Iid & dbr.Crm.TrOpp2Gj.GjFs == "售场接待")).ToDictionary();

                // Both branches end here. Status is set to "激活", and the visit total and newest
                // visit date come from the aggregate. For example, two qualifying follow-ups give
                // DfNum 2 and NewestDfDate set to the later GjDate.
                dbo.Update<CrmGroup.TrOpportunityRule>(dbr.Crm.TrOpportunity, l =>
                {
                    l.Set(l.Status, "激活")
                    .Set(l.OppStatus, frm.OppStatus)
                    .Set(l.ZJJHDate, DateTime.Now)
                    .Set(l.DfNum, ValueProc.AsInt(entdf["DfNum"]))
                    .Set(l.NewestDfDate, ValueProc.AsDateTime(entdf["GjDate"]));

                    // The owner changes only for a non-null, non-zero UserID; 0 or null keeps the
                    // current one.
                    if (frm.UserID != null && frm.UserID != 0)
                    {
                        l.Set(l.UserID, frm.UserID);
                    }
                    return l;
                }, o =>
                {
                    return o.Iid == opp.Iid;
                }).Execute();

                // Demand rows are replaced as a whole: all rows of the opportunity are deleted,
                // then rebuilt from lst. An empty or null lst leaves none.
                dbo.Delete<CrmGroup.TrOpp2XqRule>(dbr.Crm.TrOpp2Xq,o=>{
                    return o.OppID == opp.Iid;
                }).Execute();


                int i = 1;
                if (lst != null)
                {
                    // The lambda always returns true, so All visits every item of lst.
                    lst.All(o =>
                    {
                        // An item is skipped only when all three fields equal ""; a null field is
                        // not equal to "", so it counts as filled.
                        if (o.XqYt != ""
                        || o.XqHx != ""
                        || o.XqMj != "")
                        {
                            dbo.Insert<CrmGroup.TrOpp2XqRule>(dbr.Crm.TrOpp2Xq, l =>
                            {
                                return l.Set(l.OppID, opp.Iid)
                                    .Set(l.Buid, opp.Buid)
                                    .Set(l.MasterId, i.ToString())
                                    .Set(l.XqYt, o.XqYt)
                                    .Set(l.XqHx, o.XqHx)
                                    .Set(l.XqMj, o.XqMj);
                            }).Execute();
                        }
                        return true;
                    });
                }


                // Marks the work done; the commit happens when the using block disposes the scope.
                oTransactionScope.Complete();

            }


            // Runs after the scope is disposed, so it reads committed data.
            jm.data = GetOpportionForEdit(opp.Iid, 0, 0).data;
            return jm;
        }

        /// <summary>
        /// Lists an opportunity's follow-ups newest first as a JSON array string, or "[]" when it
        /// has none. NULL GjZt, Status, Probability, GjNr, Gjr and Bz become "", and a NULL GjDate
        /// becomes the current time.
        /// </summary>
        public static string GetOpp2GjLst(int oppid)
        {
            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrOpp2Gj.OppID == oppid;


            List<XmlDictionary<string, object>> l2 = dbo.SkipPower(dbo.Select<CrmGroup.TrOpp2GjRule>(dbr.Crm.TrOpp2Gj, o => new ColumnClip[] { 
                o.Iid,o.GjZt.IsNull(""),o.ProjID,o.Buid,o.OppID,o.GjDate.IsNull(DateTime.Now),o.Status.IsNull(""),o.Probability.IsNull(""),
                o.GjFs,o.GjNr.IsNull(""),o.Gjr.IsNull(""),o.Bz.IsNull("")
            }).Where(wc).OrderBy(dbr.Crm.TrOpp2Gj.GjDate.Desc)).ToDictList();

            if (l2.Count == 0) return "[]";

            l2.All(o =>
            {
                // Every GjDate is reformatted to yyyy-MM-dd, dropping the time part. That includes
                // dates that were NULL in the table and were replaced by the current time.
                if (o["GjDate"].ToString() != "") o["GjDate"] = DateTime.Parse(o["GjDate"].ToString()).ToString("yyyy-MM-dd");
                return true;
            });

            JArray oj = JArray.FromObject(l2);
            return MyCmn.JsonHelper.ToJson(oj);
        }

        /// <summary>
        /// Demand-area options for a project. Each option is a ParamValue of "s_DemandArea" whose
        /// scope is the project and whose Isvalue is NULL or 0. Each row uses the same text for
        /// Value and Text, and the union adds a blank row (Value "", Text a full-width space) for
        /// an empty choice.
        /// </summary>
        public static string GetXqMjLst(int projid)
        {
            WhereClip wc = new WhereClip();
            wc &= dbr.Sys.TsBizParamOption.ScopeID == projid & dbr.Sys.TsBizParamOption.ParamName == "s_DemandArea"
                & dbr.Sys.TsBizParamOption.Isvalue.IsNull(0) == 0;

            List<XmlDictionary<string, object>> l2 = dbo.SkipPower(
                dbo.Select<DualRule>(dbr.Dual
                , o => new ColumnClip[] { new ConstColumn("").As("Value"), new ConstColumn("　").As("Text") }).Union(
                dbo.Select<SysGroup.TsBizParamOptionRule>(dbr.Sys.TsBizParamOption
                , o => new ColumnClip[] { o.ParamValue.As("Value"), o.ParamValue.As("Text") }).Where(wc))).ToDictList();

            // The "[]" branch is taken only when the query yields no rows at all.
            if (l2.Count == 0) return "[]";
            JArray oj = JArray.FromObject(l2);
            return MyCmn.JsonHelper.ToJson(oj);
        }


        /// <summary>
        /// Product-type options drawn from every TrBuildProductType row with IfEnd 1; there is no
        /// project filter. The blank row comes first in the union, as in the other option lists.
        /// </summary>
        public static string GetXqYtLst()
        {
            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrBuildProductType.IfEnd == 1;

            List<XmlDictionary<string, object>> l2 = dbo.SkipPower(
                dbo.Select<DualRule>(dbr.Dual
                , o => new ColumnClip[] { new ConstColumn("").As("Value"), new ConstColumn("　").As("Text") }).Union(
                dbo.Select<CrmGroup.TrBuildProductTypeRule>(dbr.Crm.TrBuildProductType
                , o => new ColumnClip[] { o.BProductTypeName.As("Value"), o.BProductTypeName.As("Text") }).Where(wc))).ToDictList();

            if (l2.Count == 0) return "[]";
            JArray oj = JArray.FromObject(l2);
            return MyCmn.JsonHelper.ToJson(oj);
        }

        /// <summary>
        /// Layout (HuXing) options for a project, limited to rows whose Isvalue is NULL or 0, with
        /// the same blank leading row.
        /// </summary>
        public static string GetXqHxLst(int projid)
        {
            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrHxSet.Isvalue.IsNull(0) == 0 & dbr.Crm.TrHxSet.ProjID == projid;

            List<XmlDictionary<string, object>> l2 = dbo.SkipPower(
                dbo.Select<DualRule>(dbr.Dual
                , o => new ColumnClip[] { new ConstColumn("").As("Value"), new ConstColumn("　").As("Text") }).Union(
                dbo.Select<CrmGroup.TrHxSetRule>(dbr.Crm.TrHxSet
                , o => new ColumnClip[] { o.HuXing.As("Value"), o.HuXing.As("Text") }).Where(wc))).ToDictList();

            if (l2.Count == 0) return "[]";
            JArray oj = JArray.FromObject(l2);
            return MyCmn.JsonHelper.ToJson(oj);
        }

        /// <summary>
        /// Returns the opportunity's stored demand rows as a JSON array string, or "[]" when there
        /// are none. No blank row is added. These are the rows that SaveOpportion deletes and
        /// rebuilds.
        /// </summary>
        public static string GetOpp2XqLst(int oppid)
        {
            WhereClip wc = new WhereClip();
            wc &= dbr.Crm.TrOpp2Xq.OppID == oppid;

            List<XmlDictionary<string, object>> l2 = dbo.SkipPower(
               dbo.Select<CrmGroup.TrOpp2XqRule>(dbr.Crm.TrOpp2Xq, o => new ColumnClip[] { o.Iid, o.Buid, o.ProjID, o.OppID, o.XqYt, o.XqHx, o.XqMj }).Where(wc)
               ).ToDictList();

            if (l2.Count == 0) return "[]";
            JArray oj = JArray.FromObject(l2);
            return MyCmn.JsonHelper.ToJson(oj);
        }

        /// <summary>
        /// 购房预算
        /// </summary>
        /// <param name="projid"></param>
        /// <returns></returns>
        public static string GetGfYsLst(int projid)
        {
            // Same filter as GetXqMjLst, but reading the "s_Budget" parameter options.
            WhereClip wc = new WhereClip();
            wc &= dbr.Sys.TsBizParamOption.ScopeID == projid & dbr.Sys.TsBizParamOption.ParamName == "s_Budget"
                & dbr.Sys.TsBizParamOption.Isvalue.IsNull(0) == 0;

            List<XmlDictionary<string, object>> l2 = dbo.SkipPower(
                dbo.Select<DualRule>(dbr.Dual
                , o => new ColumnClip[] { new ConstColumn("").As("Value"), new ConstColumn("　").As("Text") }).Union(
                dbo.Select<SysGroup.TsBizParamOptionRule>(dbr.Sys.TsBizParamOption
                , o => new ColumnClip[] { o.ParamValue.As("Value"), o.ParamValue.As("Text") }).Where(wc))).ToDictList();

            if (l2.Count == 0) return "[]";
            JArray oj = JArray.FromObject(l2);
            return MyCmn.JsonHelper.ToJson(oj);
        }

    }
}
