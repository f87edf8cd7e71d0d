/*
 * Static data-access helpers for the portal. They read attachment records as JSON for two download
 * pages, link and unlink attachments to a business record, and read or upsert per-user
 * configuration values. All database work goes through the MyOql dbo entry point with the MyEnt
 * rules.
 */
using System;
using System.Linq;
using MyOql;
using MyCmn;

namespace PortalBiz
{
    public class FMBiz
    {
        /// <summary>
        /// 获取附件
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static string GetAnnexes(string ids)
        {
            // Null or empty ids return an empty string rather than an empty JSON array.
            if (ids != null && ids != "")
            {
                // Each row carries Id, a Name joined from name and extension, Size, and a download
                // Url built from the id; ids such as "3,7" are split on commas and matched with
                // In.
                var list = dbo.Select<MyEnt.AnnexRule>(MyEnt.dbr.Annex, o => new ColumnClip[]{
                o.Id.As("Id"),
                (o.Name+o.Ext).As("Name"),
                o.Size.As("Size"),
                ("/Portal/OA/FM/Download.aspx?id="+o.Id).As("Url"),
            }).Where(o => o.Id.In(ids.Split(','))).SkipPower()
                  .ToDictList();
                var JList = Newtonsoft.Json.Linq.JArray.FromObject(list);
                var result = MyCmn.JsonHelper.ToJson(JList);
                // The serialized keys are renamed to lower case by plain text replacement of the
                // quoted names, e.g. "Name":"a.txt" becomes "name":"a.txt".
                result = result.Replace("\"Id\"", "\"id\"");
                result = result.Replace("\"Name\"", "\"name\"");
                result = result.Replace("\"Size\"", "\"size\"");
                result = result.Replace("\"Url\"", "\"url\"");
                return result;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 获取附件
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public static string GetAnnexes5(string ids)
        {
            // Same query and renaming as GetAnnexes; only the download Url points under
            // /Portal/OA5.
            if (ids != null && ids != "")
            {
                var list = dbo.Select<MyEnt.AnnexRule>(MyEnt.dbr.Annex, o => new ColumnClip[]{
                o.Id.As("Id"),
                (o.Name+o.Ext).As("Name"),
                o.Size.As("Size"),
                ("/Portal/OA5/FM/Download.aspx?id="+o.Id).As("Url"),
            }).Where(o => o.Id.In(ids.Split(','))).SkipPower()
                  .ToDictList();
                var JList = Newtonsoft.Json.Linq.JArray.FromObject(list);
                var result = MyCmn.JsonHelper.ToJson(JList);
                result = result.Replace("\"Id\"", "\"id\"");
                result = result.Replace("\"Name\"", "\"name\"");
                result = result.Replace("\"Size\"", "\"size\"");
                result = result.Replace("\"Url\"", "\"url\"");
                return result;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 批量添加业务附件
        /// </summary>
        /// <param name="businessType">业务类型</param>
        /// <param name="businessId">业务ID</param>
        /// <param name="annexes">附件ID串，逗号分割</param>
        public static void InsertBusinessAnnexes(string businessType, long businessId, string annexes)
        {
            // Any failure, such as a non-numeric id or a failing insert, is thrown on; rows
            // inserted before the failure stay in place. No ids means nothing to insert.
            try
            {
                // RemoveEmptyEntries drops gaps, so "12,,15," inserts rows for 12 and 15 only,
                // each with its own Execute.
                string[] strList = (annexes ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var str in strList)
                {
                    long annexId = long.Parse(str);
                    var mod = new MyEnt.SysGroup.TsBusinessAnnexRule.Entity()
                    {
                        BusinessId = businessId,
                        Type = businessType,
                        AnnexId = annexId
                    };
                    dbo.Insert<MyEnt.SysGroup.TsBusinessAnnexRule>(MyEnt.dbr.Sys.TsBusinessAnnex, mod).Execute();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// 删除业务附件
        /// </summary>
        /// <param name="businessType">业务类型</param>
        /// <param name="businessId">业务ID</param>
        public static void DeleteBusinessAnnexes(string businessType, long businessId)
        {
            // Removes every link row that matches both the business type and the business id.
            dbo.Delete<MyEnt.SysGroup.TsBusinessAnnexRule>(MyEnt.dbr.Sys.TsBusinessAnnex,
                o => o.Type == businessType & o.BusinessId == businessId).Execute();
        }

        public static string GetUserConfig(int userId, string key, string defaultValue = "")
        {
            // Reads the first matching value, with defaultValue passed to IsNull for the selected
            // column; when no row matches, the null scalar is also mapped to defaultValue.
            string value = (string)dbo.Select<MyEnt.SysGroup.TsUserConfigRule>(MyEnt.dbr.Sys.TsUserConfig, o => o.Value.IsNull(defaultValue))
                .Where(o => o.UserId == userId & o.Key == key).SkipPower().Take(1).ToScalar();
            return value == null ? defaultValue : value;
        }

        public static int UpdateUserConfig(long userId, string key, string value)
        {
            int result = 0;
            // Upsert: the update runs first, and a new row for this user and key is inserted only
            // when the update touches no row.
            result = dbo.Update<MyEnt.SysGroup.TsUserConfigRule>(MyEnt.dbr.Sys.TsUserConfig, o => o.Value == value,
                o => o.UserId == userId & o.Key == key).Execute();

            if (result == 0)
            {
                var mod = new MyEnt.SysGroup.TsUserConfigRule.Entity();
                mod.Key = key;
                mod.UserId = userId;
                mod.Value = value;
                result = dbo.Insert<MyEnt.SysGroup.TsUserConfigRule>(MyEnt.dbr.Sys.TsUserConfig, mod).Execute();
            }
            // The return is inverted from the row count: 0 means exactly one row was updated or
            // inserted, and 1 means any other count, e.g. an update that matched two rows.
            if (result == 1)
                return 0;
            else
                return 1;
        }
    }
}
