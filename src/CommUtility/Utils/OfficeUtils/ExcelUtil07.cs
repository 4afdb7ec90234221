using System;
using System.Collections.Generic;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.HPSF;
using System.Data;
using System.IO;
using NPOI.XSSF.UserModel;
using NPOI;

namespace CommUtility.Utils.OfficeUtils
{
    /// <summary>
    /// Holds one workbook: a new empty one from the constructor, or the one that FromStream reads.
    /// </summary>
    public class ExcelUtil07
    {
        #region 私有变量
        private XSSFWorkbook xssfworkbook;
        #endregion

        #region 导入，导出方法

        /// <summary>
        /// 将工作簿写入内存流
        /// </summary>
        /// <returns></returns>
        public System.IO.MemoryStream WriteToStream()
        {
            System.IO.MemoryStream file = new System.IO.MemoryStream();
            xssfworkbook.Write(file);
            return file;
        }

        /// <summary>
        /// 将内容赋给一个新的EXCEL
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public bool FromStream(Stream stream)
        {
            try
            {
                // Any parse failure is swallowed and reported only as false, and the field keeps
                // its previous workbook.
                xssfworkbook = new XSSFWorkbook(stream);
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// 关闭文件
        /// </summary>
        public void Close()
        {
            // Clear empties the workbook in place; it does not close any stream passed to
            // FromStream.
            xssfworkbook.Clear();
        }

        #endregion

        #region 操作

        /// <summary>
        /// 读取EXCEL文件
        /// </summary>
        /// <param name="firstRowIdx">从第几行开始？0，自动判断，从第n行开始（label算一行）</param>
        /// <param name="needHead">是否需要label作为列名？需要则从label读取，不需要则以代号命名</param>
        /// <returns>DataSet,可用Tables[i]获得DataTable</returns>
        public System.Data.DataSet GetDataSet(int firstRowIdx, bool needHead)
        {
            DataSet ds = new DataSet();
            for (int i = 0; i < xssfworkbook.NumberOfSheets; i++)
            {
                ds.Tables.Add(GetDataTable(firstRowIdx, needHead, i));
            }

            return ds;
        }

        public System.Data.DataTable GetDataTable(int firstRowIdx, bool needHead, string sheetName)
        {
            for (int i = 0; i < xssfworkbook.NumberOfSheets; i++)
            {
                if (sheetName == xssfworkbook.GetSheetName(i))
                {
                    return GetDataTable(firstRowIdx, needHead, i);
                }
            }

            // Returns null when no sheet name matches exactly, and the comparison is
            // case-sensitive.
            return null;

        }

        /// <summary>
        /// 读取EXCEL文件的单一表单
        /// </summary>
        /// <param name="firstRowIdx">从第几行开始？0，自动判断，从第n行开始（label算一行）</param>
        /// <param name="needHead">是否需要label作为列名？需要则从label读取，不需要则以代号命名</param>
        /// <param name="sheetIdx">表单下标</param>
        /// <returns>DataTable</returns>
        public System.Data.DataTable GetDataTable(int firstRowIdx, bool needHead, int sheetIdx)
        {
            ISheet sheet = xssfworkbook.GetSheetAt(sheetIdx);
            DataTable dt = new DataTable();
            //创建数据表
            // The head row is counted from the sheet's first row, as the data rows below are.
            IRow headRow = sheet.GetRow(sheet.FirstRowNum + firstRowIdx);
            if (headRow == null)
            {
                return dt;
            }
            // LastCellNum is one past the last cell index.
            int cellCount = headRow.LastCellNum;

            if (needHead)//设置数据表列名
            {
                for (int j = headRow.FirstCellNum; j < cellCount; j++)
                {
                    if (headRow.GetCell(j) == null)
                    {
                        // A missing header cell adds no column, and the data under it is not read.
                        continue;
                    }
                    DataColumn column = new DataColumn(headRow.GetCell(j).ToString());
                    dt.Columns.Add(column);
                }
            }
            else
            {
                for (int j = headRow.FirstCellNum; j < cellCount; j++)
                {
                    if (headRow.GetCell(j) == null)
                    {
                        continue;
                    }
                    // Columns are named by their offset from the first cell. For example, a row
                    // starting at cell 2 gives columns "0", "1", and so on.
                    DataColumn column = new DataColumn((j - headRow.FirstCellNum).ToString());
                    dt.Columns.Add(column);
                }
                
            }

            //设置数据表行
            for (int i = sheet.FirstRowNum + firstRowIdx + (needHead ? 1 : 0); i <= sheet.LastRowNum; i++)
            {
                IRow row = sheet.GetRow(i);

                // Empty rows are skipped entirely, so table row positions do not match sheet row
                // numbers.
                if (row == null) continue;

                DataRow dataRow = dt.NewRow();

                if (row != null)
                {
                    int columnIdx = 0;
                    for (int j = headRow.FirstCellNum; j < cellCount; j++)
                    {
                        if (headRow.GetCell(j) == null)
                        {
                            continue;
                        }
                        if (row.GetCell(j) != null)
                        {
                            // Each value goes into the column of the header cell above it, stored
                            // as its display string.
                            dataRow[columnIdx] = row.GetCell(j).ToString();
                        }
                        columnIdx++;
                    }

                    dt.Rows.Add(dataRow);
                }
            }
            //finish!
            return dt;
        }

        /// <summary>
        /// 读取单一表单的单一列
        /// </summary>
        /// <param name="sheetIdx">sheet的下标</param>
        /// <param name="rowNum">行号</param>
        /// <param name="columnNum">列号</param>
        /// <returns></returns>
        public string ReadCell(int sheetIdx, int rowNum, int columnNum)
        {
            ISheet sheet = xssfworkbook.GetSheetAt(sheetIdx);
            // Throws if the row or the cell does not exist; nothing is created here.
            return sheet.GetRow(rowNum).GetCell(columnNum).ToString();
        }

        /// <summary>
        /// 写入单一表单的单一列
        /// </summary>
        /// <param name="sheetIdx">sheet的下标</param>
        /// <param name="rowNum">行号</param>
        /// <param name="columnNum">列号</param>
        /// <param name="value">值</param>
        public void WriteCell(int sheetIdx, int rowNum, int columnNum, string value)
        {
            ISheet sheet = xssfworkbook.GetSheetAt(sheetIdx);
            IRow row = sheet.GetRow(rowNum) ?? sheet.CreateRow(rowNum);
            (row.GetCell(columnNum) ?? row.CreateCell(columnNum)).SetCellValue(value);
        }

        /// <summary>
        /// 单一表单添加行
        /// </summary>
        /// <param name="sheetIdx">sheet的下标</param>
        /// <param name="rowNum">行号</param>
        /// <param name="values">值</param>
        public void AddRow(int sheetIdx, int rowNum, List<string> values)
        {
            IRow row = null;
            ISheet sheet = xssfworkbook.GetSheetAt(sheetIdx);
            // CreateRow replaces any existing row at this index, dropping its other cells.
            row = sheet.CreateRow(rowNum);

            for (int i = 0; i < values.Count; i++)
            {
                row.CreateCell(i).SetCellValue(values[i]);
            }
        }

        /// <summary>
        /// 单一表单添加单元格
        /// </summary>
        /// <param name="sheetIdx">sheet的下标</param>
        /// <param name="rowNum">行号</param>
        /// <param name="columnNum">列号</param>
        /// <param name="value">值</param>
        public void AddCell(int sheetIdx, int rowNum, int columnNum, string value)
        {
            ISheet sheet = xssfworkbook.GetSheetAt(sheetIdx);
            (sheet.GetRow(rowNum) ?? sheet.CreateRow(rowNum)).CreateCell(columnNum).SetCellValue(value);
        }

        #endregion

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="company">公司名称</param>
        /// <param name="fileName">文件名称</param>
        public ExcelUtil07(string company = "", string fileName = "")
        {
            xssfworkbook = new XSSFWorkbook();
            POIXMLProperties props = xssfworkbook.GetProperties();
            props.ExtendedProperties.GetUnderlyingProperties().Company = company;
            props.CoreProperties.Title = fileName;
        }

        /// <summary>
        /// 增加工作表
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="sheetName"></param>
        public void AddSheet(DataTable dt, string sheetName)
        {
            AddSheet(dt, sheetName, "");
        }

        /// <summary>
        /// 增加工作表
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="sheetName"></param>
        /// <param name="title"></param>
        public void AddSheet(DataTable dt, string sheetName, string title)
        {
            ISheet sheet = null;
            IRow row = null;
            IFont font = null;
            //创建工作表
            sheet = xssfworkbook.CreateSheet(sheetName);
            int rowIndex = 0;
            if (title != "")
            {
                //添加表头         
                rowIndex++;
                // The title takes row 0 and pushes the column header row down to row 1.
                row = sheet.CreateRow(0);
                ICell cell = row.CreateCell(0);
                cell.SetCellValue(title);
                ICellStyle cbt = xssfworkbook.CreateCellStyle();
                cbt.Alignment = HorizontalAlignment.Center;
                font = xssfworkbook.CreateFont();
                // Font height is in twentieths of a point, so 225 gives about 11.25 pt.
                font.FontHeight = 15 * 15;
                font.Boldweight = (short)FontBoldWeight.Bold;
                font.FontName = "宋体、黑体";
                cbt.SetFont(font);
                cell.CellStyle = cbt;

                int cs = dt.Columns.Count - 1;
                // The title is merged across all table columns, where there are two or more.
                if (cs > 0)
                {
                    sheet.AddMergedRegion(new NPOI.SS.Util.CellRangeAddress(0, 0, 0, cs));
                }
            }
            //设置时间格式
            // This date style is built but never applied, because every value below is written as
            // text.
            ICellStyle cellStyle = xssfworkbook.CreateCellStyle();
            IDataFormat format = xssfworkbook.CreateDataFormat();
            cellStyle.DataFormat = format.GetFormat("yyyy-mm-dd");

            //设置表头格式
            font = xssfworkbook.CreateFont();
            font.FontName = "宋体";
            font.Color = HSSFColor.Black.Index;
            font.Boldweight = (short)FontBoldWeight.Bold;
            ICellStyle headerStyle = xssfworkbook.CreateCellStyle();
            headerStyle.SetFont(font);

            //设置列名
            row = sheet.CreateRow(rowIndex);
            rowIndex++;
            for (int j = 0; j < dt.Columns.Count; j++)
            {
                ICell cell = row.CreateCell(j);
                cell.CellStyle = headerStyle;
                cell.SetCellValue(dt.Columns[j].ColumnName);
            }

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                row = sheet.CreateRow(i + rowIndex);
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    // Values are written as strings, so numbers and dates become text in the
                    // sheet.
                    row.CreateCell(j).SetCellValue(dt.Rows[i][j].ToString());
                }
            }
        }

        /// <summary>
        /// 将内容保存到指定的路径
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool Save(string path)
        {
            FileStream file = null;
            try
            {
                //创建Excel文件的对象
                file = new FileStream(path, FileMode.Create);
                //写入Excel文件
                xssfworkbook.Write(file);
                //关闭file对象
                file.Close();
            }
            catch
            {
                if (file != null)
                {
                    file.Close();
                }
                return false;
            }
            return true;
        }
    }
}
