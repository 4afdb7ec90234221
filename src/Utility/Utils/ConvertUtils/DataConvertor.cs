/*
 * Turns the contents of an ADO.NET DataTable or DataRow into an XML document or Newtonsoft JSON
 * objects, with every cell written as its ToString text. The methods share no state. Each builds
 * its output from scratch and wraps it under a "data" root element or property. A DBNull cell
 * therefore becomes an empty string.
 */
using System.Data;
using  System.Xml;
using System.Text;
using Newtonsoft.Json.Linq;
namespace Utility.Utils.ConvertUtils
{
    public class DataConvertor
    {
        #region 数据格式转化
        /// <summary>
        /// datatable 数据集转换为xml格式
        /// </summary>
        public XmlDocument DataTable2Xml(DataTable dt)
        {
            XmlDocument doc = new XmlDocument();
            StringBuilder strb = new StringBuilder("<data>");
            string columnName = "";
            for(int row=0;row<dt.Rows.Count;row++)
            {
                strb.Append("<item>");
                for (int col = 0; col < dt.Columns.Count; col++)
                {
                    // Column names become element names as they are, so each must be a valid XML
                    // name or LoadXml throws.
                    columnName = dt.Columns[col].ColumnName;
                    strb.Append("<");
                    strb.Append(columnName);
                    strb.Append(">");
                    // Cell text is escaped so markup characters cannot break the document, e.g.
                    // "a<b" is written as "a&lt;b".
                    strb.Append(System.Security.SecurityElement.Escape(dt.Rows[row][col].ToString()));
                    strb.Append("</");
                    strb.Append(columnName);
                    strb.Append(">");
                }
                strb.Append("</item>");
            }
            strb.Append("</data>");

            // The whole string is parsed at once; a table with no rows yields just
            // "<data></data>".
            doc.LoadXml(strb.ToString());
            return doc;
        }

        /// <summary>
        /// 转化为JSON格式
        /// </summary>
        public JObject DataTable2JSON(DataTable dt)
        {
            JArray jaData = new JArray();
            JObject fields = null;
            // A null table gives an empty object without the "data" property, unlike an empty
            // table, which gives {"data":[]}.
            if (dt == null)
                return new JObject();
            for (int row = 0; row < dt.Rows.Count; row++ )
            {
                fields = new JObject();
                for (int col = 0; col < dt.Columns.Count; col++)
                {

                    // Values are always JSON strings, so numbers and dates are written with the
                    // current culture's ToString format.
                    fields.Add(new JProperty(dt.Columns[col].ColumnName, dt.Rows[row][col].ToString()));
                }
                jaData.Add(fields);
            }
            JObject dataResult = new JObject();
            dataResult.Add(new JProperty("data", jaData));
            return dataResult;
        }

        /// <summary>
        /// 将DataRow转化为JSON
        /// </summary>
        public JObject DataRow2JSON(DataRow dr)
        {
            JObject dataObj = new JObject();
            for (int col = 0; col < dr.Table.Columns.Count; col++)
            {
                // Here "data" holds a single object, not an array as in DataTable2JSON.
                dataObj.Add(new JProperty(dr.Table.Columns[col].ColumnName, dr[col].ToString()));
            }
            JObject dataResult = new JObject();
            dataResult.Add(new JProperty("data", dataObj));
            return dataResult;
        }

        /// <summary>
        /// Reads only the first row and emits one key/value pair per column, e.g. columns Name, Age
        /// with row ("Li", 30) give
        /// {"data":[{"key":"Name","value":"Li"},{"key":"Age","value":"30"}]}. A table with columns
        /// but no rows throws at Rows[0].
        /// </summary>
        public JObject DataTable2JSONArray(DataTable dt)
        {
            JArray jaData = new JArray();
            JObject fields = null;
            for (int col = 0; col < dt.Columns.Count; col++)
            {
                fields = new JObject();
                fields.Add(new JProperty("key", dt.Columns[col].ColumnName));
                fields.Add(new JProperty("value", dt.Rows[0][col].ToString()));
                jaData.Add(fields);
            }
            JObject dataResult = new JObject();
            dataResult.Add(new JProperty("data", jaData));
            return dataResult;
        }     
        #endregion
    }
}
