/*
 * Builds a two-column table of cities, prints it as compact JSON, writes it to cities.xlsx in the
 * temp folder, then loads that file into a second ExcelUtil07 and prints each row it reads back.
 * Export and import use separate instances, so the saved file is the only link between them.
 */
using System;
using System.Data;
using System.IO;
using CommUtility.Utils.OfficeUtils;
using Utility.Utils.ConvertUtils;

namespace Example
{
    /// <summary>
    /// Turns a small table into JSON, saves it as an xlsx and reads the sheet back.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("city");
            dt.Columns.Add("people");
            dt.Rows.Add("Lyon", "522250");
            dt.Rows.Add("Nantes", "320732");
            Console.WriteLine("JSON: " + new DataConvertor().DataTable2JSON(dt).ToString(Newtonsoft.Json.Formatting.None));

            string path = Path.Combine(Path.GetTempPath(), "cities.xlsx");
            ExcelUtil07 export = new ExcelUtil07("Example", "cities");
            export.AddSheet(dt, "cities", "Cities");
            Console.WriteLine("Saved " + path + ": " + export.Save(path));

            ExcelUtil07 import = new ExcelUtil07();
            using (FileStream file = File.OpenRead(path))
            {
                import.FromStream(file);
            }
            DataTable back = import.GetDataTable(1, true, "cities");
            foreach (DataRow row in back.Rows)
            {
                // Columns are looked up by the names written on export, so the table read back
                // must carry city and people as its column names.
                Console.WriteLine("Read back: " + row["city"] + " " + row["people"]);
            }
        }
    }
}
