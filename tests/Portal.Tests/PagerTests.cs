/*
 * Checks Pager paging over lists of one-field rows, once through the Pager HTTP route with a JSON
 * body and once by calling Pager directly. CurrentIndex is zero-based, while the page bar in msg
 * shows one-based page numbers and puts the zero-based index in each link's ref.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MyCmn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PortalBiz;
using Xunit;

namespace Portal.Tests
{
    [Collection("portal")]
    public class PagerTests
    {
        readonly PortalHost host;
        public PagerTests(PortalHost host) { this.host = host; }

        static List<XmlDictionary<string, object>> Items(int n) =>
            Enumerable.Range(0, n).Select(i => new XmlDictionary<string, object> { { "Iid", i } }).ToList();

        [Fact]
        public void Last_page_holds_the_remainder_and_the_bar_marks_it_current()
        {
            // Over HTTP the pager is made from its constructor's parameters, bound by name from a JSON body.
            var page = JObject.Parse(host.PostJson("Pager/GetCurrentIndexItems", "{\"Source\":" + JsonConvert.SerializeObject(Items(25)) + ",\"PageSize\":10,\"CurrentIndex\":2}"));
            // 25 rows at 10 per page make three pages; index 2 is the third page, holding the last
            // five rows, 20 to 24.
            Assert.Equal(new[] { 20, 21, 22, 23, 24 }, page["data"].Select(r => (int)r["Iid"]).ToArray());
            string msg = (string)page["msg"];
            Assert.StartsWith("共查询到 25 条记录,当前3/<span id='PageCount'>3</span>页", msg);
            Assert.Contains("<a ref='2' class='current'>3</a>", msg);
            Assert.Contains("<a ref='0'>1</a>", msg);
        }

        [Fact]
        public void Empty_source_and_out_of_range_index_give_empty_pages()
        {
            var empty = new Pager(Items(0)).GetCurrentIndexItems(0);
            Assert.Empty((List<XmlDictionary<string, object>>)empty.data);
            Assert.Equal("", empty.msg);

            // Index 5 on a single page returns no rows, yet msg still reports page 6 of 1.
            var beyond = new Pager(Items(10)).GetCurrentIndexItems(5);
            Assert.Empty((List<XmlDictionary<string, object>>)beyond.data);
            Assert.Contains("当前6/<span id='PageCount'>1</span>", beyond.msg);
        }
    }
}
