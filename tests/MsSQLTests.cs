/*
 * Drives MsSQLUtils against a SQL Server connection, covering plain and paged selects, data
 * readers, typed parameters, batches split on separator characters, caller-held transactions,
 * column metadata and stored procedures. Open() connects, creates a table named by the calling
 * test and fills it with ids 1 to 7 named n1 to n7, so each test starts from seven known rows in a
 * table of its own. Count() reads COUNT(*) back through Select to check what a batch or
 * transaction left behind. Arg() packs an SqlDbType, a size and a value into a DbArg that the
 * dictionaries key by parameter name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using Utility.Utils.DbUtils;
using Utility.Utils.DbUtils.MsSQL;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs against the SQL Server stand-in of stubs/ (or the server that MSSQL_CONNECTION names),
    /// so the SQL here is what both SQLite and SQL Server take.
    /// </summary>
    public class MsSQLTests
    {
        private static MsSQLUtils Open(string table)
        {
            // When the variable is set, it replaces the default connection string.
            string connStr = Environment.GetEnvironmentVariable("MSSQL_CONNECTION")
                ?? "Data Source=127.0.0.1,14330;User ID=sa;Password=stub;Pooling=false";
            MsSQLUtils db = new MsSQLUtils(connStr);
            db.Connect();
            // A blank separator runs the text as one statement instead of splitting it on spaces.
            db.Update("CREATE TABLE " + table + " (id int, name nvarchar(20))", " ");
            for (int i = 1; i <= 7; i++)
            {
                db.Update("INSERT INTO " + table + " VALUES (" + i + ", 'n" + i + "')", "");
            }
            return db;
        }

        private static int Count(MsSQLUtils db, string table)
        {
            // COUNT(*) comes back as an int, so the cell is cast directly.
            return (int)db.Select("SELECT COUNT(*) AS n FROM " + table, 0, 0).Rows[0]["n"];
        }

        private static DbArg Arg(SqlDbType type, int size, object value)
        {
            DbArg arg = new DbArg();
            // ArgType holds the SqlDbType as its int value.
            arg.ArgType = (int)type;
            arg.ArgSize = size;
            arg.ArgValue = value;
            return arg;
        }

        [Fact]
        public void ConnectThenSelectAndQuery()
        {
            MsSQLUtils db = Open("read5");
            // A page size and page of 0, 0 return every matching row.
            DataTable dt = db.Select("SELECT id, name FROM read5 WHERE id < 3 ORDER BY id", 0, 0);
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(2, dt.Rows[1]["id"]);
            Assert.Equal("n2", dt.Rows[1]["name"]);
            List<string> names = new List<string>();
            using (DbDataReader reader = db.Query("SELECT name FROM read5 WHERE id > 5 ORDER BY id", 0, 0))
            {
                while (reader.Read())
                {
                    names.Add(reader.GetString(0));
                }
            }
            Assert.Equal(new[] { "n6", "n7" }, names);
            db.Close();
        }

        [Fact]
        public void PagedSelectGivesThatPageOnly()
        {
            MsSQLUtils db = Open("page6");
            // A page size of 3 with page 2 skips the first three rows and gives ids 4 to 6, so
            // pages count from 1.
            DataTable page = db.Select("SELECT id, name FROM page6 ORDER BY id", 3, 2);
            Assert.Equal(new object[] { 4, 5, 6 }, new[] { page.Rows[0]["id"], page.Rows[1]["id"], page.Rows[2]["id"] });
            DbTransaction tran = null;
            // Page 3 of size 3 holds only the seventh row. A null transaction passed by ref comes
            // back opened, and the caller has to commit it.
            DataTable last = db.Select(ref tran, "SELECT id, name FROM page6 ORDER BY id", 3, 3);
            Assert.NotNull(tran);
            Assert.Equal(1, last.Rows.Count);
            Assert.Equal("n7", last.Rows[0]["name"]);
            tran.Commit();
            db.Close();
        }

        [Fact]
        public void ParametersReachTheStatement()
        {
            MsSQLUtils db = Open("args7");
            db.Update("CREATE TABLE typed7 (i int, l bigint, f float, b bit, s nvarchar(50))", " ");
            Dictionary<string, DbArg> args = new Dictionary<string, DbArg>();
            // A size of -1 is used for the fixed-size types, and only the nvarchar gets a length,
            // 50.
            args["@i"] = Arg(SqlDbType.Int, -1, 8);
            args["@l"] = Arg(SqlDbType.BigInt, -1, 5000000000L);
            args["@f"] = Arg(SqlDbType.Float, -1, 2.5);
            args["@b"] = Arg(SqlDbType.Bit, -1, true);
            args["@s"] = Arg(SqlDbType.NVarChar, 50, "plum");
            Assert.Equal(1, db.Update("INSERT INTO typed7 VALUES (@i, @l, @f, @b, @s)", args));
            // The same dictionary is passed again though only @s appears in the query.
            DataRow row = db.Select("SELECT i, l, f, b, s FROM typed7 WHERE s = @s", 0, 0, args).Rows[0];
            // Each value comes back as the CLR type of its column.
            Assert.Equal(new object[] { 8, 5000000000L, 2.5, true, "plum" }, row.ItemArray);

            Dictionary<string, DbArg> id = new Dictionary<string, DbArg>();
            id["@id"] = Arg(SqlDbType.Int, -1, 3);
            // Ids 2 and 3 match, so two rows are reported.
            Assert.Equal(2, db.Update("UPDATE args7 SET name = 'x' WHERE id <= @id AND id > 1", id));
            using (DbDataReader reader = db.Query("SELECT name FROM args7 WHERE id = @id", 0, 0, id))
            {
                Assert.True(reader.Read());
                Assert.Equal("x", reader.GetString(0));
            }
            db.Close();
        }

        [Fact]
        public void BatchUpdateRunsInOneTransaction()
        {
            MsSQLUtils db = Open("batch8");
            // Each character of the separator splits; empty pieces are skipped.
            Assert.Equal(5, db.Update("INSERT INTO batch8 VALUES (8, 'a');UPDATE batch8 SET name = 'b' WHERE id > 5|DELETE FROM batch8 WHERE id = 1;", ";|"));
            // Five rows were affected: the insert, the update of ids 6, 7 and 8, and the delete of
            // id 1. The insert and the delete cancel out, leaving seven.
            Assert.Equal(7, Count(db, "batch8"));
            // The second statement fails, so the exception reaches the caller and the DELETE
            // before it is undone.
            SqlException ex = Assert.Throws<SqlException>(() => db.Update("DELETE FROM batch8;INSERT INTO missing8 VALUES (1)", ";"));
            Assert.Contains("missing8", ex.Message);
            // All seven rows remain, because the failed batch did not keep its first statement.
            Assert.Equal(7, Count(db, "batch8"));
            db.Close();
        }

        [Fact]
        public void CallersTransactionKeepsOrUndoes()
        {
            MsSQLUtils db = Open("tran9");
            DbTransaction tran = null;
            // The null transaction comes back open, and the two deletes report 2.
            Assert.Equal(2, db.Update(ref tran, "DELETE FROM tran9 WHERE id = 1;DELETE FROM tran9 WHERE id = 2", ";"));
            Assert.NotNull(tran);
            // A blank separator joins the transaction that is passed in.
            Assert.Equal(1, db.Update(ref tran, "DELETE FROM tran9 WHERE id = 3", " "));
            // A select run inside the same transaction sees its three uncommitted deletes, leaving
            // 4.
            Assert.Equal(4, (int)db.Select(ref tran, "SELECT COUNT(*) AS n FROM tran9", 0, 0).Rows[0]["n"]);
            tran.Rollback();
            // After the rollback a count outside the transaction sees all seven rows again.
            Assert.Equal(7, Count(db, "tran9"));

            DbTransaction kept = null;
            db.Update(ref kept, "DELETE FROM tran9 WHERE id = 7", ";");
            kept.Commit();
            // The commit keeps the delete of id 7, leaving six.
            Assert.Equal(6, Count(db, "tran9"));
            db.Close();
        }

        [Fact]
        public void ColumnListGivesEachColumnsSqlDbType()
        {
            MsSQLUtils db = Open("columns10");
            // Keys are column names, and values are SqlDbType codes as ints.
            Dictionary<string, int> columns = db.GetColumnList("columns10");
            Assert.Equal(2, columns.Count);
            Assert.Equal((int)SqlDbType.Int, columns["id"]);
            Assert.Equal((int)SqlDbType.NVarChar, columns["name"]);
            db.Close();
        }

        [Fact]
        public void ProcedureResultSetsComeBackInADataSet()
        {
            MsSQLUtils db = Open("proc11");
            Dictionary<string, DbArg> args = new Dictionary<string, DbArg>();
            // Page 3 of size 2 over seven ids holds 5 and 6, and seven rows in pages of two round
            // up to a PageCount of 4.
            args["@SqlStr"] = Arg(SqlDbType.NText, -1, "SELECT id FROM proc11 ORDER BY id");
            args["@PageCurrent"] = Arg(SqlDbType.Int, -1, 3);
            args["@PageSize"] = Arg(SqlDbType.Int, -1, 2);
            args["@PageCount"] = Arg(SqlDbType.Int, -1, 0);
            DataSet ds = db.RunProcedure("QueryPage", args);
            // The second result set carries the page count and the third the page rows.
            Assert.Equal(3, ds.Tables.Count);
            Assert.Equal(4, ds.Tables[1].Rows[0]["PageCount"]);
            Assert.Equal(new object[] { 5, 6 }, new[] { ds.Tables[2].Rows[0]["id"], ds.Tables[2].Rows[1]["id"] });
            // An unknown procedure name raises the server's SqlException.
            SqlException ex = Assert.Throws<SqlException>(() => db.RunProcedure("NoSuchProcedure", new Dictionary<string, DbArg>()));
            Assert.Contains("Could not find stored procedure", ex.Message);
            db.Close();
        }
    }
}
