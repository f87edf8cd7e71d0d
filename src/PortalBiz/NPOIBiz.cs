/*
 * Turns Excel sheets into DataTables, writes DataTables and dictionary lists out as workbooks, and
 * builds workbooks from template definitions held in database tables (a template row, its sheets,
 * and each sheet's cells ordered by OrderIndex). On import, RenderDataTableFromExcel opens the
 * file through FileToStream and picks the HSSF reader for xls or the XSSF reader for xlsx by file
 * extension; both readers close the stream they are given. validateSheetHead checks the imported
 * headers against the defined cell names using GetColumnsByDataTable and existColumn. initBqTemp
 * then maps each row into a dictionary keyed by the cells' ObjProperty. DataTable export always
 * produces xlsx, while the template-based methods produce xls workbooks.
 */
using MyCmn;
using MyEnt;
using MyEnt.SysGroup;
using MyOql;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Web.Mvc;

namespace PortalBiz
{
    /// <summary>
    /// Excel处理类
    /// </summary>
    public class NPOIBiz
    {
        /// <summary>
        /// 从本地文件中读取excel转换成DataTable
        /// </summary>
        /// <param name="fileFullUrl">本地文件的全路径</param>
        /// <param name="sheetName">表格的sheet</param>
        /// <param name="headerRowIndex">表头所在的行</param>
        /// <param name="haveHeader">excel是否包含表头数据</param>
        /// <returns></returns>
        public static DataTable RenderDataTableFromExcel(string fileFullUrl, string sheetName ,int headerRowIndex,bool haveHeader)
        {
            // Only null is rejected; an empty path goes on to the file-existence check.
            if (null == fileFullUrl)
            {
                throw new Exception("URL地址不能为空");
            }

            DataTable sheetDT = null;

            int lastPointIndex = fileFullUrl.LastIndexOf(".");
            // The suffix is the text after the last dot; "C:\data\a.XLSX" gives "XLSX", and the
            // lower-case comparison below then picks the xlsx reader.
            String suffix = fileFullUrl.Substring(lastPointIndex + 1);

            // Existence is checked before the extension, so a missing file reports "not found"
            // even when its suffix is unsupported.
            Stream stream = FileToStream(fileFullUrl);
            if (null == stream)
            {
                throw new Exception("未找到文件");
            }

            //转换excel成dataTable
            if (suffix.ToLower().Equals("xls"))
            {
                // Null comes back when the workbook has no sheet named sheetName.
                sheetDT = RenderDataTableFromExcelXLS(stream, sheetName, headerRowIndex, haveHeader);
            }
            else if (suffix.ToLower().Equals("xlsx"))
            {
                sheetDT = RenderDataTableFromExcelXLSX(stream, sheetName, headerRowIndex, haveHeader);
            }
            else
            {
                throw new Exception("只能导入后缀名为xls和xlsx格式的excel文件");
            }

            return sheetDT;
        }

        /// <summary>
        /// 一sheet格式的wps转出datatable
        /// </summary>
        /// <param name="excelFileStream"></param>
        /// <param name="sheetName"></param>
        /// <param name="haveHeader"></param>
        /// <returns></returns>
        public static DataTable RenderDataTableFromExcelXLSX(Stream excelFileStream,string sheetName, int headerRowIndex,bool haveHeader)
        {
            //Excel2007的默认文档格式是xlsx文件 
            IWorkbook workbook = new XSSFWorkbook(excelFileStream);
            XSSFSheet sheet = (XSSFSheet)workbook.GetSheet(sheetName) ;

            if (null == sheet)
            {
                return null;
            }

            DataTable dt = new DataTable();

            // The header row must exist; with a header, every cell from FirstCellNum to
            // LastCellNum - 1 must be present, because GetCell and StringCellValue are called
            // without a null check.
            XSSFRow headerRow = (XSSFRow)sheet.GetRow(headerRowIndex);
            // LastCellNum is one past the last cell index, so the loops that use it stop before
            // it.
            int cellCount = headerRow.LastCellNum;

            // Columns are added from FirstCellNum, so cell j is written to column j - FirstCellNum.
            for (int i = headerRow.FirstCellNum; i < cellCount; i++)
            {
                string name = haveHeader ? headerRow.GetCell(i).StringCellValue : null;
                // Without a header, columns are named "f" plus the cell index; a header row whose
                // cells start at column 2 gives f2, f3 and so on.
                string colName = haveHeader ? name : "f" + i;
                DataColumn dc = new DataColumn(colName);
                dt.Columns.Add(dc);
            }


            // With a header, data starts on the row after it. Without one, data starts at the
            // sheet's first row, and headerRowIndex only fixes how many columns are read.
            int startRowIndex = haveHeader ? headerRowIndex + 1 : sheet.FirstRowNum ;

            // LastRowNum is an inclusive index, so the comparison is <=. Rows that do not exist
            // are skipped and produce no DataTable row.
            for (int i = startRowIndex; i <= sheet.LastRowNum; i++)
            {   //读取每行 
                XSSFRow row = (XSSFRow)sheet.GetRow(i);

                if (null == row)
                {
                    continue;
                }

                DataRow dataRow = dt.NewRow();

                // Cells at or beyond the header's LastCellNum are dropped, so the header row fixes
                // the width of every data row.
                for (int j = row.FirstCellNum; j < cellCount; j++)
                {   //读取每列 

                    // Cells left of the header are skipped, and so is a row with no cells, whose
                    // FirstCellNum is -1.
                    if (j < headerRow.FirstCellNum || null == row.GetCell(j))
                    {
                        continue;
                    }
                    NPOI.SS.UserModel.CellType type = row.GetCell(j).CellType;
                    string cellValue = "";
                    // Formula cells are read as their cached result, text or numeric; one that
                    // yields a boolean or an error makes NumericCellValue throw.
                    if (CellType.Formula.Equals(type))
                    {
                        cellValue = CellType.String.Equals(row.GetCell(j).CachedFormulaResultType) ? row.GetCell(j).StringCellValue : row.GetCell(j).NumericCellValue.ToString();
                    }
                    else
                    {
                        // Non-formula cells take NPOI's own text form of the cell, without
                        // trimming.
                        cellValue = row.GetCell(j).ToString();
                    }
                    // Example: if the header starts at cell 1, a value in cell 3 lands in
                    // DataTable column 2.
                    dataRow[j - headerRow.FirstCellNum] = cellValue;
                }
                dt.Rows.Add(dataRow);
            }
            // Closes the caller's stream, so it cannot be read again afterwards.
            excelFileStream.Close();

            workbook = null;
            sheet = null;
            return dt;
        }

        /// <summary>
        /// 将指定的工作表转换成DataTable
        /// </summary>
        /// <param name="excelFileStream"></param>
        /// <param name="sheetName"></param>
        /// <returns></returns>
        public static DataTable RenderDataTableFromExcelXLS(Stream excelFileStream,string sheetName, int headerRowIndex, bool haveHeader)
        {


            // Same algorithm as the xlsx reader, using the HSSF classes for the older binary
            // format.
            IWorkbook workbook = new HSSFWorkbook(excelFileStream);
            HSSFSheet sheet = (HSSFSheet)workbook.GetSheet(sheetName);

            if (null == sheet)
            {
                return null;
            }

            DataTable dt = new DataTable();

            HSSFRow headerRow = (HSSFRow)sheet.GetRow(headerRowIndex);
            int cellCount = headerRow.LastCellNum;

            for (int i = headerRow.FirstCellNum; i < cellCount; i++)
            {
                string name = haveHeader ? headerRow.GetCell(i).StringCellValue : null;
                string colName = haveHeader ? name : "f" + i;
                DataColumn dc = new DataColumn(colName);
                dt.Columns.Add(dc);
            }


            int startRowIndex = haveHeader ? headerRowIndex + 1 : sheet.FirstRowNum;

            for (int i = startRowIndex; i <= sheet.LastRowNum; i++)
            {
                HSSFRow row = (HSSFRow)sheet.GetRow(i);

                if (null == row)
                {
                    continue;
                }

                DataRow dataRow = dt.NewRow();

                for (int j = row.FirstCellNum; j < cellCount; j++)
                {
                    //读取每列 

                    if (j < headerRow.FirstCellNum || null == row.GetCell(j))
                    {
                        continue;
                    }

                    string cellValue = "";

                    NPOI.SS.UserModel.CellType type = row.GetCell(j).CellType;

                    if (CellType.Formula.Equals(type))
                    {
                        cellValue = CellType.String.Equals(row.GetCell(j).CachedFormulaResultType) ? row.GetCell(j).StringCellValue : row.GetCell(j).NumericCellValue.ToString();
                    }
                    else
                    {
                        // Unlike the xlsx reader, this one trims the text, so the same cell can
                        // give different strings depending on the file format.
                        cellValue = row.GetCell(j).ToString().Trim();


                    }
                    dataRow[j - headerRow.FirstCellNum] = cellValue;
                }
                dt.Rows.Add(dataRow);
            }

            excelFileStream.Close();
            workbook = null;
            sheet = null;
            return dt;
        }

        /// <summary>
        /// 将文件不加载到内存转化为stream
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public static Stream FileToStream(string FileName)
        {
            FileInfo fi = new FileInfo(FileName);
            if (fi.Exists)
            {
                // Opened read-only. The readers above close it; other callers must close it
                // themselves.
                return new FileStream(FileName, FileMode.Open, FileAccess.Read);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// 将DataTable输出到Excel
        /// </summary>
        /// <param name="SourceTable"></param>
        /// <param name="FileName"></param>
        public static void RenderDataTableToExcel(DataTable SourceTable, string FileName)
        {
            // The Stream overload returns a MemoryStream, so this cast yields that object.
            MemoryStream ms = RenderDataTableToExcel(SourceTable) as MemoryStream;
            WriteSteamToFile(ms, FileName);
        }
        /// <summary>
        /// 将DataTable输出到MemoryStream
        /// </summary>
        /// <param name="SourceTable"></param>
        /// <returns></returns>
        public static Stream RenderDataTableToExcel(DataTable SourceTable)
        {
            // Always writes a single xlsx sheet with a default name. Row 0 holds the column names
            // at each column's ordinal, and data starts on row 1.
            IWorkbook workbook = new XSSFWorkbook();
            MemoryStream ms = new MemoryStream();
            XSSFSheet sheet = (XSSFSheet)workbook.CreateSheet();
            XSSFRow headerRow = (XSSFRow)sheet.CreateRow(0);
            #region 设置表头信息
            foreach (DataColumn column in SourceTable.Columns)
            {
                headerRow.CreateCell(column.Ordinal).SetCellValue(column.ColumnName);
            }
            #endregion
            int rowIndex = 1;
            foreach (DataRow row in SourceTable.Rows)
            {
                XSSFRow dataRow = (XSSFRow)sheet.CreateRow(rowIndex);
                foreach (DataColumn column in SourceTable.Columns)
                {
                    // Every value is written as text through ToString, so numbers become text
                    // cells and DBNull becomes an empty string.
                    dataRow.CreateCell(column.Ordinal).SetCellValue(row[column].ToString());
                }
                rowIndex++;
            }
            workbook.Write(ms);
            ms.Flush();
            sheet = null;
            headerRow = null;
            workbook = null;
            // After Write the stream position is at the end. Readers must rewind it, but
            // WriteSteamToFile uses ToArray, which ignores the position.
            return ms;
        }
        /// <summary>
        /// 将流写入到文件
        /// </summary>
        /// <param name="ms"></param>
        /// <param name="FileName"></param>
        public static void WriteSteamToFile(MemoryStream ms, string FileName)
        {
            // FileMode.Create replaces any existing file with the same name.
            FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write);
            // ToArray copies the whole buffer no matter where the stream position is.
            byte[] data = ms.ToArray();
            fs.Write(data, 0, data.Length);
            fs.Flush();
            fs.Close();
            data = null;
            ms = null;
            fs = null;
        }
        /// <summary>
        /// 将二进制流数据写入文件
        /// </summary>
        /// <param name="data"></param>
        /// <param name="FileName"></param>
        public static void WriteSteamToFile(byte[] data, string FileName)
        {
            FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write);
            fs.Write(data, 0, data.Length);
            fs.Flush();
            fs.Close();
            data = null;
            fs = null;
        }

        /// <summary>
        /// 将worbook装换成二进制流
        /// </summary>
        /// <param name="workbook"></param>
        /// <returns></returns>
        public static MemoryStream RendeXmlDictionaryToExcelStream(IWorkbook workbook)
        {
            MemoryStream ms = new MemoryStream();
            // As with RenderDataTableToExcel, the returned stream is left positioned at its end.
            workbook.Write(ms);
            ms.Flush();
            workbook = null;
            return ms;
        }
        /// <summary>
        /// dictionary字典装换成流
        /// </summary>
        /// <param name="SourceTable"></param>
        /// <returns></returns>
        public static MemoryStream RendeXmlDictionaryToExcel(Dictionary<string, List<XmlDictionary<string, object>>> SourceTable, string templeteName)
        {
            IWorkbook workbook = RendeXmlDictionaryToExcelWorkBook(SourceTable, templeteName);

            return RendeXmlDictionaryToExcelStream(workbook);
        }
        /// <summary>
        /// xmldictionary转excel的workbook类
        /// </summary>
        /// <param name="SourceTable"></param>
        /// <param name="templeteName"></param>
        /// <returns></returns>
        public static IWorkbook RendeXmlDictionaryToExcelWorkBook(Dictionary<string, List<XmlDictionary<string, object>>> SourceTable, string templeteName)
        {

            //获取sheet下的所有column  
            TsExcelTemplateRule.Entity template = dbo.Select<TsExcelTemplateRule>(dbr.Sys.TsExcelTemplate).Where(dbr.Sys.TsExcelTemplate.Name == templeteName).Take(1).ToEntity<TsExcelTemplateRule.Entity>();
            // The template is the first row whose Name matches templeteName; its sheets are found
            // through the template's Iid.
            List<TsExcelSheetRule.Entity> sheets = dbo.Select<TsExcelSheetRule>(dbr.Sys.TsExcelSheet).Where(dbr.Sys.TsExcelSheet.TemplateId == template.Iid).ToEntityList<TsExcelSheetRule.Entity>();

            IWorkbook workbook = new HSSFWorkbook();

            //将数据对应到属性中
            foreach (TsExcelSheetRule.Entity sheet in sheets)
            {
                // Sheets are titled with Meaning here, while their data is looked up in
                // SourceTable by Name.
                HSSFSheet sheetTemp = (HSSFSheet)workbook.CreateSheet(sheet.Meaning);//设置sheet的名字

                List<TsExcelCellRule.Entity> cells = dbo.Select<TsExcelCellRule>(dbr.Sys.TsExcelCell).Where(dbr.Sys.TsExcelCell.SheetId == sheet.Iid).OrderBy(dbr.Sys.TsExcelCell.OrderIndex.Asc).ToEntityList<TsExcelCellRule.Entity>();
                //创建表头            
                HSSFRow headerRowTemp = (HSSFRow)sheetTemp.CreateRow(sheet.HeadIndex - 1);
                // Header cells are placed at consecutive columns from 0 in OrderIndex order.
                int index = 0;
                foreach (TsExcelCellRule.Entity cell in cells)
                {
                    headerRowTemp.CreateCell(index).SetCellValue(cell.Name);
                    index++;
                }

                //创建内容
                int headIndex = sheet.HeadIndex;
                // HeadIndex is treated as one-based: the header goes in row HeadIndex − 1 and data
                // starts at row HeadIndex. For HeadIndex 1, the header is row 0 and the items fill
                // rows 1, 2 and so on. A sheet with no entry in SourceTable gets only its header.
                if (SourceTable.ContainsKey(sheet.Name))
                {
                    List<XmlDictionary<string, object>> sheetObj = SourceTable[sheet.Name];
                    foreach (var item in sheetObj)
                    {
                        HSSFRow contentRowTemp = (HSSFRow)sheetTemp.CreateRow(headIndex);
                        foreach (TsExcelCellRule.Entity cell in cells)
                        {
                            //找到列的index
                            int columnIndex = getCellIndex(headerRowTemp, cell.Name);
                            //滤掉空值
                            if (columnIndex >= 0 & null != item[cell.ObjProperty])
                            {
                                //写入数据
                                if (null != cell.CellType && "Decimal".Equals(cell.CellType))
                                {
                                    contentRowTemp.CreateCell(columnIndex).SetCellValue(ValueProc.AsDouble(item[cell.ObjProperty]));
                                }
                                else
                                {
                                    contentRowTemp.CreateCell(columnIndex).SetCellValue(item[cell.ObjProperty].ToString());
                                }

                            }
                        }
                        // Moves down one row for each item in the list.
                        headIndex++;
                    }
                }
                sheetTemp = null;
                headerRowTemp = null;
            }
            return workbook;
        }
        /// <summary>
        /// List<XmlDictionary<string, object>> 装换成excelbigbook
        /// </summary>
        /// <param name="SourceTable"></param>
        /// <param name="sheetName"></param>
        /// <param name="workbook"></param>
        /// <returns></returns>
        public static IWorkbook RendeListXmlToExcelWorkBook(List<XmlDictionary<string, object>> SourceTable, string sheetName, IWorkbook workbook)
        {
            //获取sheet下的所有column              
            if (null == workbook)
            {
                // With no workbook passed in, a new xls workbook is created. A workbook that is
                // passed in must be HSSF, because of the casts below.
                workbook = new HSSFWorkbook();
            }

            HSSFSheet sheet = (HSSFSheet)workbook.GetSheet(sheetName);

            if (null == sheet)
            {
                // An existing sheet of that name is reused, and the new rows are added after its
                // current last row.
                sheet = (HSSFSheet)workbook.CreateSheet(sheetName);//设置sheet的名字
            }

            //将数据对应到属性中
            SourceTable.All(o =>
            {
                HSSFRow row = (HSSFRow)sheet.CreateRow(sheet.LastRowNum + 1);

                int i = 0;
                // Columns follow the dictionary's key enumeration order starting at column 0, and
                // no header row is written.
                o.Keys.All(key =>
                {
                    // Only decimal values become numeric cells; a null value becomes an empty one.
                    if (o[key] is decimal)
                    {
                        row.CreateCell(i).SetCellValue((double)o[key].AsDecimal());
                    }
                    else
                    {
                        row.CreateCell(i).SetCellValue(o[key].AsString());
                    }

                    i++;
                    return true;
                });

                return true;
            });

            return workbook;
        }
        /// <summary>
        /// 根据模板名称创建一个workbook
        /// </summary>
        /// <param name="name">模板名称</param>
        /// <param name="type">模板类型</param>
        /// <returns></returns>
        public static IWorkbook createWorkbookByTemplate(string name, string type)
        {

            // Null or empty names give null. The type filter is added only when type is non-empty.
            if (null == name || name == "")
            {
                return null;
            }

            //获取sheet下的所有column  
            WhereClip wc = new WhereClip();
            wc &= dbr.Sys.TsExcelTemplate.Name == name;
            if (null != type && type.Length > 0)
            {
                wc &= dbr.Sys.TsExcelTemplate.Type == type;
            }
            // Takes the first template matching the name, and the type if one was given.
            TsExcelTemplateRule.Entity template = dbo.Select<TsExcelTemplateRule>(dbr.Sys.TsExcelTemplate).Where(wc).Take(1).ToEntity<TsExcelTemplateRule.Entity>();
            List<TsExcelSheetRule.Entity> sheets = dbo.Select<TsExcelSheetRule>(dbr.Sys.TsExcelSheet).Where(dbr.Sys.TsExcelSheet.TemplateId == template.Iid).ToEntityList<TsExcelSheetRule.Entity>();

            IWorkbook workbook = new HSSFWorkbook();

            //将数据对应到属性中
            foreach (TsExcelSheetRule.Entity sheet in sheets)
            {
                HSSFSheet sheetTemp = (HSSFSheet)workbook.CreateSheet(sheet.Name);//设置sheet的名字

                //创建表头
                HSSFRow headerRowTemp = (HSSFRow)sheetTemp.CreateRow(sheet.HeadIndex);

                List<TsExcelCellRule.Entity> cells = dbo.Select<TsExcelCellRule>(dbr.Sys.TsExcelCell).Where(dbr.Sys.TsExcelCell.SheetId == sheet.Iid).OrderBy(dbr.Sys.TsExcelCell.OrderIndex.Asc).ToEntityList<TsExcelCellRule.Entity>();

                //创建表头              
                int index = 0;
                foreach (TsExcelCellRule.Entity cell in cells)
                {
                    headerRowTemp.CreateCell(index).SetCellValue(cell.Name);
                    index++;
                }
                sheetTemp = null;
                headerRowTemp = null;
            }
            return workbook;
        }
        /// <summary>
        /// 通过名称获取数据在excel的位置
        /// </summary>
        /// <param name="headerRow"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private static int getCellIndex(HSSFRow headerRow, string name)
        {
            // −1 means the name was not found or there is no header row.
            int k = -1;
            if (null != headerRow)
            {
                int cellCount = headerRow.LastCellNum;
                //获取对应关系的index
                for (int i = headerRow.FirstCellNum; i < cellCount; i++)
                {
                    // Every cell between FirstCellNum and LastCellNum − 1 must exist. Headers
                    // built above are contiguous from 0, so with headers "A", "B", "C", searching
                    // "B" returns 1.
                    string headerCellValue = headerRow.GetCell(i).StringCellValue;

                    if (null != headerCellValue && headerCellValue.Equals(name))
                    {
                        k = i;
                        break;
                    }
                }
            }
            else
            {
                k = -1;
            }
            return k;
        }
        /// <summary>
        /// 获取表格大列名称
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public static string[] GetColumnsByDataTable(DataTable dt)
        {
            // A table with no columns yields null, not an empty array.
            string[] strColumns = null;

            if (dt.Columns.Count > 0)
            {
                int columnNum = 0;
                columnNum = dt.Columns.Count;

                strColumns = new string[columnNum];
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    strColumns[i] = dt.Columns[i].ColumnName;
                }
            }

            return strColumns;
        }
        /// <summary>
        /// 判断excel中是否存在需要列
        /// </summary>
        /// <param name="excelCellNames"></param>
        /// <param name="needCellNames"></param>
        /// <returns></returns>
        public static string existColumn(string[] excelCellNames, string[] needCellNames)
        {
            // Comparison is exact and case-sensitive. Each missing name adds its own message
            // ending in an HTML line break, so an empty result means every needed column was
            // found. For example, needing {"Name","Date"} against {"Name"} gives "未找到Date列</br>".
            string result = "";

            foreach (string needName in needCellNames)
            {
                bool isFind = false;
                foreach (string excelName in excelCellNames)
                {
                    if (excelName.Equals(needName))
                    {
                        isFind = true;
                        break;
                    }
                }

                if (!isFind)
                {
                    result += "未找到" + needName + "列</br>";
                }
            }

            return result;
        }
        /// <summary>
        /// 校验sheet
        /// </summary>
        /// <param name="sheetDT">sheet的datatable格式</param>
        /// <param name="cells">sheet的单元格定义信息</param>
        /// <returns></returns>
        public static JsonMsg validateSheetHead(DataTable sheetDT, List<TsExcelCellRule.Entity> cells)
        {
            //初始化error_msg
            JsonMsg resultMsg = new JsonMsg();

            // Without cell definitions, only the message is set. Without a table, the message is
            // returned unchanged.
            if (null == cells)
            {
                resultMsg.msg = "未查询到excel的表格定义";
                return resultMsg;
            }

            //获取当前sheet
            if (null == sheetDT)
            {
                return resultMsg;
            }

            //校验表格文件的名称
            string[] dt_headers = GetColumnsByDataTable(sheetDT);

            string[] excelCellNames = new string[cells.Count()];
            // The sheet id comes from the last cell in the list. With an empty list it stays 0.
            long sheetid = 0;
            for (int i = 0; i < cells.Count(); i++)
            {
                excelCellNames[i] = cells[i].Name;
                sheetid = cells[i].SheetId;
            }

            // The sheet is used only to put its Name in front of the missing-column text.
            TsExcelSheetRule.Entity sheet = dbr.Sys.TsExcelSheet.FindByIid(sheetid);

            // The imported headers are the candidates and the defined cell names are the required
            // columns.
            string whoseMiss = existColumn(dt_headers, excelCellNames);

            if (!whoseMiss.Equals(""))
            {
                whoseMiss = "表格" + sheet.Name + whoseMiss;
            }
            resultMsg.msg = whoseMiss;
            return resultMsg;

        }

        /// <summary>
        /// 班期模板专用
        /// 将表格转化为字典并填充至list
        /// </summary>
        /// <param name="sheetDT">班期模板</param>
        /// <param name="dbObj">对应的xml字典</param>
        /// <returns></returns>
        public static JsonMsg initBqTemp(DataTable sheetDT, List<XmlDictionary<string, object>> dbObj, long sheetId)
        {
            JsonMsg resultMsg = new JsonMsg();

            if (null == dbObj)
            {
                dbObj = new List<XmlDictionary<string, object>>();
            }

            //将表格的entity装入list
            DataRowCollection rows = sheetDT.Rows;
            // Only cells with an ObjProperty are mapped, in the order the query returns them.
            List<TsExcelCellRule.Entity> cells = dbo.Select<TsExcelCellRule>(dbr.Sys.TsExcelCell)
                .Where(dbr.Sys.TsExcelCell.SheetId == sheetId
                & dbr.Sys.TsExcelCell.ObjProperty != null)
                .ToEntityList<TsExcelCellRule.Entity>();

            for (int i = 0; i < rows.Count; i++)
            {
                XmlDictionary<string, object> row = new XmlDictionary<string, object>();
                cells.All(cell =>
                {
                    // Reads each DataTable column by the cell's Name, so every defined name must
                    // be a column, which validateSheetHead checks. Values are the strings the
                    // readers stored, or DBNull for cells they skipped.
                    row.Add(cell.ObjProperty, rows[i][cell.Name]);
                    return true;
                });

                // Each sheet row becomes one dictionary appended to dbObj, so a 3-row table adds 3
                // entries.
                dbObj.Add(row);
            }

            // Returned as created; no error text is set here.
            return resultMsg;
        }

    }
}
