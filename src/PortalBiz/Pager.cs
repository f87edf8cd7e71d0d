/*
 * Splits an in-memory list of rows into fixed-size pages and returns one page as a JsonMsg, with
 * an HTML navigation bar in msg. The page count is computed once in the constructor, so it
 * reflects the source list's size at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using MyCmn;

namespace PortalBiz
{
    public class Pager
    {
        private List<XmlDictionary<string, object>> _source = null;
        private int PageSize;
        /// <summary>
        /// Stays 0 for an empty source, which suppresses the navigation bar.
        /// </summary>
        private int PageCount = 0;

        public Pager(List<XmlDictionary<string, object>> Source)
        {
            this._source = Source;
            this.PageSize = 10;
            this.GetPageCount();
        }

        public Pager(List<XmlDictionary<string, object>> Source, int PageSize)
        {
            this._source = Source;
            this.PageSize = PageSize;
            this.GetPageCount();
        }

        private void GetPageCount()
        {
            if (this._source.Count > 0)
            {
                // Ceiling division, e.g. 25 rows at size 10 give 3 pages and 20 rows give 2.
                this.PageCount = (this._source.Count % this.PageSize) == 0 ? (this._source.Count / this.PageSize) : (this._source.Count / this.PageSize + 1);
            }
        }

        public JsonMsg GetCurrentIndexItems(int CurrentIndex)
        {
            JsonMsg result = new JsonMsg();

            List<XmlDictionary<string, object>> resultList = new List<XmlDictionary<string, object>>();

            for (int i = 0; i < this._source.Count; i++)
            {
                // CurrentIndex is zero-based: index 1 at size 10 keeps rows 10 through 19, and an
                // index past the last page yields an empty data list.
                if (i >= CurrentIndex * this.PageSize && i < ((CurrentIndex + 1) * this.PageSize))
                    resultList.Add(this._source[i]);
            }
            result.data = resultList;
            if (this.PageCount > 0)
                result.msg = this.GetNaviBar(CurrentIndex,this._source.Count);
            return result;
        }

        private string GetNaviBar(int CurrentIndex,int TotalCount)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("共查询到 " + TotalCount + " 条记录,当前" + (CurrentIndex + 1) + "/<span id='PageCount'>" + this.PageCount + "</span>页&nbsp;&nbsp;&nbsp");

            // Each link's ref holds the zero-based index while its text shows the one-based
            // number; the current page gets class current.
            for (int i = 0; i < this.PageCount; i++)
            {
                if (CurrentIndex == i)
                    sb.Append("<a ref='" + i + "' class='current'>" + (i + 1) + "</a>");
                else
                    sb.Append("<a ref='" + i + "'>" + (i + 1) + "</a>");

            }
            sb.Append("&nbsp;&nbsp;&nbsp;跳转到<input type='text' id='indexInput' style='width:20px'/>页<input type='button' value='确定' id='goInput' style='width:40px'/>");

            return sb.ToString();
        }
    }
}
