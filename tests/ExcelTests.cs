/*
 * Exercises ExcelUtil07 both ways: exporting DataTables to an .xlsx workbook, and loading a
 * workbook from a stream or file to read it back as DataSets, DataTables and single cells, or to
 * edit cells and write it out again. Workbook() builds the export that the import and edit tests
 * start from, copying its bytes into a fresh MemoryStream so the reader starts at position zero.
 * One ExcelUtil07 instance holds the loaded workbook, so each successful FromStream call replaces
 * what later reads see.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using CommUtility.Utils.OfficeUtils;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Tests
{
    public class ExcelTests
    {
        private static DataTable Table()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("name");
            // The int column lets the tests check how numbers come back as cell text.
            dt.Columns.Add("count", typeof(int));
            dt.Rows.Add("apple", 3);
            dt.Rows.Add("pear", 5);
            return dt;
        }

        private static MemoryStream Workbook()
        {
            ExcelUtil07 export = new ExcelUtil07("Acme", "fruit");
            export.AddSheet(Table(), "plain");
            // The third argument puts a title row above the header, so on this sheet the header
            // sits on row 1 and the data starts on row 2.
            export.AddSheet(Table(), "titled", "Fruit");
            return new MemoryStream(export.WriteToStream().ToArray());
        }

        [Fact]
        public void ExportWritesTheTableUnderItsTitle()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            ExcelUtil07 export = new ExcelUtil07("Acme", "fruit");
            export.AddSheet(Table(), "plain");
            export.AddSheet(Table(), "titled", "Fruit");
            // Save reports success as a bool instead of throwing.
            Assert.True(export.Save(path));
            XSSFWorkbook book = new XSSFWorkbook(path);
            Assert.Equal("Acme", book.GetProperties().ExtendedProperties.GetUnderlyingProperties().Company);
            Assert.Equal("fruit", book.GetProperties().CoreProperties.Title);
            Assert.Equal("name", book.GetSheet("plain").GetRow(0).GetCell(0).StringCellValue);
            // Row 0 is the header, so row 2 is the second data row, and the int 5 was written as a
            // string cell.
            Assert.Equal("5", book.GetSheet("plain").GetRow(2).GetCell(1).StringCellValue);
            Assert.Equal("Fruit", book.GetSheet("titled").GetRow(0).GetCell(0).StringCellValue);
            // The title cell is merged across both table columns, A1 to B1.
            Assert.Equal("A1:B1", book.GetSheet("titled").GetMergedRegion(0).FormatAsString());
            // On the titled sheet the rows are title, header, then data, so row 3 holds the second
            // data row.
            Assert.Equal("pear", book.GetSheet("titled").GetRow(3).GetCell(0).StringCellValue);
            // A path below an existing file cannot be created, so Save returns false.
            Assert.False(export.Save(Path.Combine(path, "no", "such.xlsx")));
        }

        [Fact]
        public void ImportReadsSheetsAsTables()
        {
            ExcelUtil07 excel = new ExcelUtil07();
            Assert.True(excel.FromStream(Workbook()));
            // Header row 0 is used, and true makes that row name the columns. Each sheet becomes
            // one table.
            DataSet ds = excel.GetDataSet(0, true);
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal("count", ds.Tables[0].Columns[1].ColumnName);
            Assert.Equal("3", ds.Tables[0].Rows[0]["count"]);
            // Starting at header row 1 skips the title on the titled sheet, which leaves two data
            // rows. Sheets can also be picked by name.
            DataTable titled = excel.GetDataTable(1, true, "titled");
            Assert.Equal(2, titled.Rows.Count);
            Assert.Equal("pear", titled.Rows[1]["name"]);
            // Without a header the columns are named by their index as text, and the header row
            // counts as data, giving three rows.
            DataTable noHead = excel.GetDataTable(0, false, 0);
            Assert.Equal(new[] { "0", "1" }, new[] { noHead.Columns[0].ColumnName, noHead.Columns[1].ColumnName });
            Assert.Equal(3, noHead.Rows.Count);
            Assert.Equal("Fruit", excel.ReadCell(1, 0, 0));
            // The sheet name lookup is case-sensitive, and an unknown name gives null.
            Assert.Null(excel.GetDataTable(0, true, "Titled"));
            // Bytes that are not a workbook make FromStream return false.
            Assert.False(excel.FromStream(new MemoryStream(Encoding.UTF8.GetBytes("no workbook"))));
            // The failed load left the earlier workbook in place.
            Assert.Equal("apple", excel.ReadCell(0, 1, 0));
            // Leading blank rows, a header from the third column with a gap and a number in it, and an empty sheet.
            XSSFWorkbook book = new XSSFWorkbook();
            IRow head = book.CreateSheet("gaps").CreateRow(2);
            head.CreateCell(2).SetCellValue("name");
            head.CreateCell(4).SetCellValue(2024);
            IRow data = book.GetSheet("gaps").CreateRow(3);
            data.CreateCell(2).SetCellValue("apple");
            data.CreateCell(3).SetCellValue("x");
            data.CreateCell(4).SetCellValue(7);
            book.CreateSheet("empty");
            MemoryStream file = new MemoryStream();
            book.Write(file);
            Assert.True(excel.FromStream(new MemoryStream(file.ToArray())));
            ds = excel.GetDataSet(0, true);
            // The header starts at its first filled cell and the blank header cell in column 3 is
            // left out, so the x below it is dropped. The numeric header becomes the text 2024.
            Assert.Equal(new[] { "name", "2024" }, new[] { ds.Tables[0].Columns[0].ColumnName, ds.Tables[0].Columns[1].ColumnName });
            // Cell values come back as strings, so the number 7 reads as "7".
            Assert.Equal(new object[] { "apple", "7" }, ds.Tables[0].Rows[0].ItemArray);
            // A sheet with no rows gives a table with no columns.
            Assert.Empty(ds.Tables[1].Columns);
            // Without a header the column names follow the sheet's column indexes, here 2, and the
            // two blank leading rows are skipped, so table row 1 is the data row.
            Assert.Equal("7", excel.GetDataTable(0, false, 0).Rows[1]["2"]);
        }

        [Fact]
        public void EditedWorkbookReadsBack()
        {
            ExcelUtil07 excel = new ExcelUtil07();
            excel.FromStream(Workbook());
            excel.WriteCell(0, 1, 0, "plum");
            // AddRow writes the list into sheet row 3, starting at column 0.
            excel.AddRow(0, 3, new List<string> { "fig", "7" });
            excel.AddCell(0, 4, 1, "9");
            // The first AddCell creates row 4, and this call adds a cell at a lower column to that
            // existing row; both values read back.
            excel.AddCell(0, 4, 0, "8");
            ExcelUtil07 reread = new ExcelUtil07();
            // The bytes from WriteToStream are copied into a new stream so that a second instance
            // reloads the edits.
            Assert.True(reread.FromStream(new MemoryStream(excel.WriteToStream().ToArray())));
            Assert.Equal("plum", reread.ReadCell(0, 1, 0));
            Assert.Equal("7", reread.ReadCell(0, 3, 1));
            Assert.Equal("9", reread.ReadCell(0, 4, 1));
            Assert.Equal("8", reread.ReadCell(0, 4, 0));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            Assert.True(excel.Save(path));
            // Close comes after Save, and the test then reopens the saved file from disk.
            excel.Close();
            Assert.True(reread.FromStream(File.OpenRead(path)));
            Assert.Equal("fig", reread.ReadCell(0, 3, 0));
        }
    }
}
