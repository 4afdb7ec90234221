/*
 * Checks the text-to-number extensions and the DataConvertor conversions of a DataTable into XML
 * and JSON, all built from the two-row table that Table() supplies. Each test makes its own
 * DataConvertor and table, so no state passes between tests.
 */
using System;
using System.Data;
using Utility.Utils.ConvertUtils;
using Xunit;

namespace Tests
{
    public class ConvertTests
    {
        private static DataTable Table()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("name");
            dt.Columns.Add("note");
            // The markup characters let the XML test see them escaped and the JSON tests see them
            // kept as they are, and the second row's empty note covers empty cells.
            dt.Rows.Add("x", "a<b&c");
            dt.Rows.Add("y", "");
            return dt;
        }

        [Fact]
        public void NumbersFromText()
        {
            Assert.Equal(42, "42".ToInt32());
            Assert.Equal(2.5, "2.5".ToDouble());
            Assert.Equal(3.0, ((object)3).ToDouble());
            Assert.Throws<FormatException>(() => "forty".ToInt32());
            // A comma and trailing letters make the text unparsable, so the conversion throws
            // instead of returning a default.
            Assert.Throws<FormatException>(() => "2,5x".ToDouble());
        }

        [Fact]
        public void TableToXmlEscapesCellText()
        {
            string xml = new DataConvertor().DataTable2Xml(Table()).OuterXml;
            Assert.Equal("<data><item><name>x</name><note>a&lt;b&amp;c</note></item><item><name>y</name><note></note></item></data>", xml);
            // A table with no columns and no rows still gives the data root element, just empty.
            Assert.Equal("<data></data>", new DataConvertor().DataTable2Xml(new DataTable()).OuterXml);
        }

        [Fact]
        public void TableAndRowToJson()
        {
            DataConvertor dc = new DataConvertor();
            DataTable dt = Table();
            Assert.Equal("{\"data\":[{\"name\":\"x\",\"note\":\"a<b&c\"},{\"name\":\"y\",\"note\":\"\"}]}",
                dc.DataTable2JSON(dt).ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("{\"data\":{\"name\":\"y\",\"note\":\"\"}}",
                dc.DataRow2JSON(dt.Rows[1]).ToString(Newtonsoft.Json.Formatting.None));
            // A null table gives an empty JSON object instead of throwing.
            Assert.Equal("{}", dc.DataTable2JSON(null).ToString(Newtonsoft.Json.Formatting.None));
        }

        [Fact]
        public void FirstRowAsKeyValuePairs()
        {
            DataConvertor dc = new DataConvertor();
            // Only the first row becomes key/value pairs, one per column in column order, so the
            // second row of Table() does not appear.
            Assert.Equal("{\"data\":[{\"key\":\"name\",\"value\":\"x\"},{\"key\":\"note\",\"value\":\"a<b&c\"}]}",
                dc.DataTable2JSONArray(Table()).ToString(Newtonsoft.Json.Formatting.None));
            DataTable empty = Table();
            empty.Rows.Clear();
            // With no rows the first-row lookup goes out of range, so an empty table throws rather
            // than giving an empty array.
            Assert.Throws<IndexOutOfRangeException>(() => dc.DataTable2JSONArray(empty));
        }
    }
}
