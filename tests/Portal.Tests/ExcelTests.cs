/*
 * Tests Excel import and export through the portal with NPOI. Write builds a workbook in a temp
 * file and Read asks the portal to load it by path, returning rows as a JSON array of
 * header-to-value objects. The export tests post JSON, then open the file the portal wrote or the
 * bytes it returned with NPOI and check single cells. Files are passed by path, so the portal
 * reads the same file system as the test process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Portal.Tests
{
    /// <summary>NPOIBiz: Excel files made here with NPOI, read by the portal; its exports read back here.</summary>
    [Collection("portal")]
    public class ExcelTests
    {
        /// <summary>
        /// The shared PortalHost of the "portal" collection.
        /// </summary>
        readonly PortalHost host;
        public ExcelTests(PortalHost host) { this.host = host; }

        /// <summary>
        /// Writes every value as a string cell, in row i and column j, on a sheet named "班期". The
        /// caller passes an ext that matches the workbook type, since the portal chooses its reader
        /// by suffix.
        /// </summary>
        static string Write(IWorkbook book, string ext, params string[][] rows)
        {
            ISheet sheet = book.CreateSheet("班期");
            for (int i = 0; i < rows.Length; i++)
            {
                IRow row = sheet.CreateRow(i);
                for (int j = 0; j < rows[i].Length; j++) row.CreateCell(j).SetCellValue(rows[i][j]);
            }
            // A Guid name keeps parallel and repeated runs from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + ext);
            // Disposing the stream closes the file before the portal is asked to read it.
            using (var fs = File.Create(path)) book.Write(fs);
            return path;
        }

        /// <summary>
        /// A header row and two data rows. The spaces around " L1 " show whether a reader trims
        /// text.
        /// </summary>
        static string[][] Table => new[] { new[] { "日期", "线别" }, new[] { "2026-03-01", " L1 " }, new[] { "2026-03-02", "L2" } };

        /// <summary>
        /// Both the path and the sheet name are URI-escaped because they may hold slashes and
        /// non-ASCII text. With haveHeader=true and headerRowIndex=0, the first row supplies the
        /// keys.
        /// </summary>
        string Read(string path, string sheet = "班期") =>
            host.GetText("NPOIBiz/RenderDataTableFromExcel?fileFullUrl=" + Uri.EscapeDataString(path) + "&sheetName=" + Uri.EscapeDataString(sheet) + "&headerRowIndex=0&haveHeader=true");

        [Fact]
        public void Import_xlsx_and_xls_and_validate_against_the_template()
        {
            var xlsx = JArray.Parse(Read(Write(new XSSFWorkbook(), "xlsx", Table)));
            // The xlsx reader keeps the surrounding spaces.
            Assert.Equal(new[] { " L1 ", "L2" }, xlsx.Select(r => (string)r["线别"]));
            // The xls reader trims the text.
            var xls = JArray.Parse(Read(Write(new HSSFWorkbook(), "xls", Table)));
            Assert.Equal(new[] { "L1", "L2" }, xls.Select(r => (string)r["线别"]));
            // The date is a text cell and comes back unchanged.
            Assert.Equal("2026-03-02", (string)xls[1]["日期"]);

            // The sheet record's Meaning equals the sheet name that Write uses, tying the imported
            // rows to template 9300001.
            PortalHost.Sql(@"INSERT INTO ""TsExcelSheet"" (""Iid"", ""Name"", ""Meaning"", ""HeadIndex"", ""TemplateId"") VALUES (9300001, 'bq', '班期', 1, 9300001)");
            string cells = "[{\"Name\":\"日期\",\"SheetId\":9300001},{\"Name\":\"班次\",\"SheetId\":9300001},{\"Name\":\"数量\",\"SheetId\":9300001}]";
            var msg = JObject.Parse(host.PostText("NPOIBiz/validateSheetHead", new Dictionary<string, string> { { "sheetDT", xls.ToString() }, { "cells", cells } }));
            // The expected message names sheet bq once, then each missing column followed by
            // "</br>". '日期' is present and so is not listed.
            Assert.Equal("表格bq未找到班次列</br>未找到数量列</br>", (string)msg["msg"]);
        }

        [Fact]
        public void Import_refuses_a_missing_file_another_format_and_answers_null_for_a_missing_sheet()
        {
            // A missing file is reported in the response body, read here whatever the status code.
            Assert.Contains("未找到文件", host.Get("NPOIBiz/RenderDataTableFromExcel?fileFullUrl=/tmp/none.xlsx&sheetName=a&headerRowIndex=0&haveHeader=true").Content.ReadAsStringAsync().Result);
            string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            File.WriteAllText(csv, "a,b");
            Assert.Contains("只能导入后缀名为xls和xlsx格式的excel文件", host.Get("NPOIBiz/RenderDataTableFromExcel?fileFullUrl=" + csv + "&sheetName=a&headerRowIndex=0&haveHeader=true").Content.ReadAsStringAsync().Result);
            // A sheet name not in the workbook gives the JSON literal "null".
            Assert.Equal("null", Read(Write(new XSSFWorkbook(), "xlsx", Table), "其他"));
        }

        [Fact]
        public void Export_a_table_to_a_file_and_a_template_to_bytes()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            // The portal writes the JSON table to the given path as xlsx. The number 5 is stored
            // as the text cell "5".
            host.PostText("NPOIBiz/RenderDataTableToExcel", new Dictionary<string, string> { { "SourceTable", "[{\"线别\":\"L1\",\"数量\":5}]" }, { "FileName", file } });
            using (var fs = File.OpenRead(file))
            {
                ISheet sheet = new XSSFWorkbook(fs).GetSheetAt(0);
                Assert.Equal("线别", sheet.GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal("5", sheet.GetRow(1).GetCell(1).StringCellValue);
            }

            // The template's sheet has Meaning '计划' and HeadIndex 2. Cell '数量' is Decimal, and
            // '线别' has no CellType.
            PortalHost.Sql(@"INSERT INTO ""TsExcelTemplate"" (""Iid"", ""Name"", ""Type"") VALUES (9300010, 'T9300010', 'bq');
INSERT INTO ""TsExcelSheet"" (""Iid"", ""Name"", ""Meaning"", ""HeadIndex"", ""TemplateId"") VALUES (9300010, 'plan', '计划', 2, 9300010);
INSERT INTO ""TsExcelCell"" (""SheetId"", ""Name"", ""ObjProperty"", ""CellType"", ""OrderIndex"") VALUES (9300010, '线别', 'Line', NULL, '1'), (9300010, '数量', 'Qty', 'Decimal', '2')");
            var response = host.Client.PostAsync("NPOIBiz/RendeXmlDictionaryToExcel", new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
                { { "SourceTable", "{\"plan\":[{\"Line\":\"L1\",\"Qty\":2.5},{\"Line\":\"L2\",\"Qty\":4}]}" }, { "templeteName", "T9300010" } })).Result;
            // The answer is xls bytes, and the sheet is named after Meaning.
            ISheet xls = new HSSFWorkbook(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)).GetSheet("计划");
            Assert.Equal("数量", xls.GetRow(1).GetCell(1).StringCellValue);
            Assert.Equal("L2", xls.GetRow(3).GetCell(0).StringCellValue);
            // With HeadIndex 2 the header lands on row index 1, so the records fill rows 2 and 3,
            // and the Decimal column is numeric.
            Assert.Equal(2.5, xls.GetRow(2).GetCell(1).NumericCellValue);

            // A workbook of header rows only, from the template's name and type; none for an empty name.
            var bytes = host.Get("NPOIBiz/createWorkbookByTemplate?name=T9300010&type=bq").Content.ReadAsByteArrayAsync().Result;
            // This workbook names its sheet after Name, and its header sits on row index 2.
            Assert.Equal("线别", new HSSFWorkbook(new MemoryStream(bytes)).GetSheet("plan").GetRow(2).GetCell(0).StringCellValue);
            Assert.Equal("null", host.GetText("NPOIBiz/createWorkbookByTemplate?name=&type="));
        }

        [Fact]
        public void Import_a_header_after_the_first_column_a_text_formula_and_no_header()
        {
            // The same sheet is built and read in both formats.
            foreach (IWorkbook book in new IWorkbook[] { new XSSFWorkbook(), new HSSFWorkbook() })
            {
                ISheet sheet = book.CreateSheet("i35");
                IRow head = sheet.CreateRow(0), data = sheet.CreateRow(1);
                // The header starts at column 1, so the '备注' value in column 0 of the data row has
                // no header.
                head.CreateCell(1).SetCellValue("日期");
                head.CreateCell(2).SetCellValue("线别");
                data.CreateCell(0).SetCellValue("备注");
                data.CreateCell(1).SetCellValue("2026-03-01");
                // A formula that joins text, so the reader has to use its cached result.
                data.CreateCell(2).SetCellFormula("\"L\"&\"1\"");
                IRow plain = sheet.CreateRow(2);
                plain.CreateCell(1).SetCellValue(5);
                plain.CreateCell(3).SetCellValue("x");
                // EvaluateAll stores each formula's result in the file, and the import then sees
                // "L1".
                book.GetCreationHelper().CreateFormulaEvaluator().EvaluateAll();
                string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + (book is HSSFWorkbook ? ".xls" : ".xlsx"));
                using (var fs = File.Create(path)) book.Write(fs);
                var rows = JArray.Parse(Read(path, "i35"));
                Assert.Equal("2026-03-01|L1", rows[0]["日期"] + "|" + rows[0]["线别"]);
                // Without a header, the first row may hold numbers and gaps.
                var noHeader = JArray.Parse(host.GetText("NPOIBiz/RenderDataTableFromExcel?fileFullUrl=" + Uri.EscapeDataString(path) + "&sheetName=i35&headerRowIndex=2&haveHeader=false"));
                // The third row returned is sheet row 2. f1, f2 and f3 hold 5, the empty cell and
                // x.
                Assert.Equal("5||x", noHeader[2]["f1"] + "|" + noHeader[2]["f2"] + "|" + noHeader[2]["f3"]);
            }
        }

        [Fact]
        public void Export_a_list_with_a_null_value()
        {
            // Column b is null in the posted list.
            var response = host.Client.PostAsync("NPOIBiz/RendeListXmlToExcelWorkBook", new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
                { { "SourceTable", "[{\"a\":\"L1\",\"b\":null,\"c\":5}]" }, { "sheetName", "i35" } })).Result;
            IRow row = new HSSFWorkbook(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)).GetSheet("i35").GetRow(1);
            // The header takes row 0, so the record is on row 1. Cells 0 and 2 hold L1 and 5 as
            // text, with the null value between them.
            Assert.Equal("L1|5", row.GetCell(0).StringCellValue + "|" + row.GetCell(2).StringCellValue);
        }
    }
}
