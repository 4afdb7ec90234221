/*
 * Implements the database contract for SQL Server over one SqlConnection that Connect opens and
 * Close closes. Every other method runs on that connection, so Connect must be called first.
 * Queries either fill a DataTable through SqlDataAdapter or return an open SqlDataReader. Paging
 * takes two paths: the two Select overloads without arguments call the QueryPage stored procedure,
 * while the other query methods wrap the SQL in a ROWNUM range. Parameters come from DbArg entries
 * whose ArgType is cast to SqlDbType.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Data.Common;
using Utility.Utils.DbUtils;

namespace Utility.Utils.DbUtils.MsSQL
{
    public class MsSQLUtils : IDbUtil
    {
        /// <summary>
        /// Null until Connect runs; every command in the class is bound to this connection.
        /// </summary>
        private SqlConnection conn;
        private string connStr = string.Empty;
        /// <summary>
        /// Only stores the connection string; no connection is opened here.
        /// </summary>
        public MsSQLUtils(string connStr)
        {
            this.connStr = connStr;
            this.conn = null;
        }

        public void Connect()
        {
            conn = new SqlConnection(connStr);
            conn.Open();
        }

        public Dictionary<string, int> GetColumnList(string tableName)
        {
            Dictionary<string, int> columns = new Dictionary<string, int>();
            // A query that returns no rows still carries the column metadata; ProviderType holds
            // the column's SqlDbType as an int, as DbArg.ArgType does.
            SqlCommand cmd = new SqlCommand("SELECT * FROM " + tableName + " WHERE 1 = 0", conn);
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                foreach (DataRow row in reader.GetSchemaTable().Rows)
                {
                    // Assignment by indexer, so a repeated column name keeps the last column's
                    // type instead of throwing.
                    columns[row["ColumnName"].ToString()] = (int)row["ProviderType"];
                }
            }
            return columns;
        }

        /// <summary>
        /// With a page size or index of zero or less, the command's full result is returned.
        /// Otherwise QueryPage does the paging.
        /// </summary>
        public DataTable Select(string command, int pageSize, int pageIndex)
        {
            DataTable dt = null;
            if (pageSize <= 0 || pageIndex <= 0)
            {
                dt = new DataTable();
                SqlCommand sc = new SqlCommand(command, conn);
                SqlDataAdapter adapter = new SqlDataAdapter(sc);
                adapter.Fill(dt);
                return dt;
            }
           
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = "QueryPage";
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Connection = conn;
            IDataParameter[] parameters ={
                                                 new SqlParameter("@SqlStr",SqlDbType.NText),
                                                 new SqlParameter("@PageCurrent",SqlDbType.Int,4),
                                                 new SqlParameter("@PageSize",SqlDbType.Int,4),
                                                 new SqlParameter("@PageCount",SqlDbType.Int,4)};
            parameters[0].Value = command;
            parameters[1].Value = pageIndex;
            parameters[2].Value = pageSize;
            // @PageCount is filled by the procedure, but the method returns only the rows.
            parameters[3].Direction = ParameterDirection.Output;
            parameters[3].Value = 0;
            cmd.Parameters.Add(parameters[0]);
            cmd.Parameters.Add(parameters[1]);
            cmd.Parameters.Add(parameters[2]);
            cmd.Parameters.Add(parameters[3]);
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            sda.Fill(ds);
            // The page is the procedure's third result set, so QueryPage must return at least
            // three or this indexer throws.
            return ds.Tables[2];
        }    

        /// <summary>
        /// A null transaction is replaced by a newly begun one on this connection and returned
        /// through ref, which leaves the caller to commit or roll it back.
        /// </summary>
        public DataTable Select(ref DbTransaction tran, string command, int pageSize, int pageIndex)
        {
            DataTable dt = null;
            if (tran == null)
            {
                tran = conn.BeginTransaction();
            }
            if (pageSize <= 0 || pageIndex <= 0)
            {
                dt = new DataTable();
                SqlCommand sc = new SqlCommand(command, conn);
                // The transaction must be a SqlTransaction of this connection. Otherwise "as"
                // yields null, and SqlClient rejects a command without a transaction while one is
                // pending on the connection.
                sc.Transaction = tran as SqlTransaction;
                SqlDataAdapter adapter = new SqlDataAdapter(sc);
                adapter.Fill(dt);
                return dt;
            }

            SqlCommand cmd = new SqlCommand();
            cmd.Transaction = tran as SqlTransaction;
            cmd.CommandText = "QueryPage";
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.Connection = conn;
            IDataParameter[] parameters ={
                                                 new SqlParameter("@SqlStr",SqlDbType.NText),
                                                 new SqlParameter("@PageCurrent",SqlDbType.Int,4),
                                                 new SqlParameter("@PageSize",SqlDbType.Int,4),
                                                 new SqlParameter("@PageCount",SqlDbType.Int,4)};
            parameters[0].Value = command;
            parameters[1].Value = pageIndex;
            parameters[2].Value = pageSize;
            parameters[3].Direction = ParameterDirection.Output;
            parameters[3].Value = 0;
            cmd.Parameters.Add(parameters[0]);
            cmd.Parameters.Add(parameters[1]);
            cmd.Parameters.Add(parameters[2]);
            cmd.Parameters.Add(parameters[3]);
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            sda.Fill(ds);
            return ds.Tables[2];
        }   

        public DataTable Select(string command, int pageSize, int pageIndex, Dictionary<string, DbArg> args)
        {
            DataTable dt = null;
            SqlCommand cmd = null;
            SqlParameter sp = null;
            bool isPage = false;

            if(pageIndex>0 && pageSize>0)
            {
                // Keeps rows pageSize*(pageIndex-1)+1 through pageSize*pageIndex of the wrapped
                // query. For example, pageSize 10 and pageIndex 3 give ROWNUM <= 30 and CG_COMM_RN
                // >= 21, i.e. rows 21 to 30.
                command = "SELECT * FROM ( SELECT A.*, ROWNUM CG_COMM_RN FROM (" + command +
                                ") A WHERE ROWNUM <= " + (pageSize * pageIndex) +
                                ") WHERE CG_COMM_RN >= " + ((pageSize * (pageIndex - 1)) + 1) + "";
                isPage = true;
            }
           
            cmd = new SqlCommand(command, conn);
            // The dictionary must be non-null but may be empty; each key becomes the parameter
            // name as written.
            foreach (KeyValuePair<string, DbArg> kv in args)
            {
                sp = new SqlParameter();
                sp.ParameterName = kv.Key;
                sp.SqlDbType = (SqlDbType)kv.Value.ArgType;
                // A size of -1 or less leaves the size to the provider, which infers it from the
                // value.
                if (kv.Value.ArgSize > -1)
                    sp.Size = kv.Value.ArgSize;
                sp.Value = kv.Value.ArgValue;
                cmd.Parameters.Add(sp);
            }
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            dt = new DataTable();
            sda.Fill(dt);
            if(isPage)
            {
                // Drops the helper row-number column so the caller sees only the query's own
                // columns.
                dt.Columns.Remove("CG_COMM_RN");
            }
            return dt;
        }

        /// <summary>
        /// Uses the same ROWNUM paging as Select. The caller owns the returned open reader. Closing
        /// it does not close the connection, and while it stays open other commands on the
        /// connection fail unless the connection string allows multiple active result sets.
        /// </summary>
        public DbDataReader Query(string command, int pageSize, int pageIndex)
        {
            if (pageIndex > 0 && pageSize > 0)
            {
                command = "SELECT * FROM ( SELECT A.*, ROWNUM CG_COMM_RN FROM (" + command +
                                ") A WHERE ROWNUM <= " + (pageSize * pageIndex) +
                                ") WHERE CG_COMM_RN >= " + ((pageSize * (pageIndex - 1)) + 1) + "";
            }

            SqlCommand cmd = new SqlCommand(command, conn);
            return cmd.ExecuteReader();
        }

        /// <summary>
        /// Parameterized form of Query; the same paging rule and reader ownership apply.
        /// </summary>
        public DbDataReader Query(string command, int pageSize, int pageIndex, Dictionary<string, DbArg> args)
        {
            SqlCommand cmd = null;
            SqlParameter sp = null;
            if (pageIndex > 0 && pageSize > 0)
            {
                command = "SELECT * FROM ( SELECT A.*, ROWNUM CG_COMM_RN FROM (" + command +
                                ") A WHERE ROWNUM <= " + (pageSize * pageIndex) +
                                ") WHERE CG_COMM_RN >= " + ((pageSize * (pageIndex - 1)) + 1) + "";
            }
            cmd = new SqlCommand(command, conn);
            foreach (KeyValuePair<string, DbArg> kv in args)
            {
                sp = new SqlParameter();
                sp.ParameterName = kv.Key;
                sp.SqlDbType = (SqlDbType)kv.Value.ArgType;
                if (kv.Value.ArgSize > -1)
                    sp.Size = kv.Value.ArgSize;
                sp.Value = kv.Value.ArgValue;
                cmd.Parameters.Add(sp);
            }
            return  cmd.ExecuteReader();
        }

        /// <summary>
        /// A blank separator runs the command as one statement without a transaction. Otherwise the
        /// pieces run inside one transaction and the affected row counts are summed.
        /// </summary>
        public int Update(string command, string separator)
        {
            SqlCommand cmd = null;
            int result = 0;
            // A null separator throws here.
            if (separator.Trim() == "")
            {
                cmd = new SqlCommand(command, conn);
                result = cmd.ExecuteNonQuery();
                return result;
            }

            SqlTransaction trans = null;
            // Each character of the separator splits on its own, e.g. ";\n" splits on ';' and on
            // newline. So "A;B;" with ";" gives "A", "B" and an empty piece, which the loop skips.
            string[] cmds = command.Split(separator.ToCharArray());
            
            try
            {
                trans = conn.BeginTransaction();
                for (int i = 0; i < cmds.Length; i++)
                {
                    if (cmds[i].Trim() != "")
                    {
                        cmd = new SqlCommand(cmds[i], conn);
                        cmd.Transaction = trans;
                        // ExecuteNonQuery returns -1 for statements that affect no rows by count,
                        // such as DDL, which lowers the sum.
                        result += cmd.ExecuteNonQuery();
                    }
                }
                trans.Commit();
            }
            catch
            {
                result = 0;
                // Any failing piece undoes all earlier pieces before the exception propagates.
                trans.Rollback();
                throw;
            }
            return result;
        }

        /// <summary>
        /// Unlike the overload without a transaction, this one never commits; the caller decides
        /// when the work is committed.
        /// </summary>
        public int Update(ref DbTransaction tran, string command, string separator)
        {
            SqlCommand cmd = null;
            int result = 0;
            if (separator.Trim() == "")
            {
                cmd = new SqlCommand(command, conn);
                // In the single-statement path a null tran stays null, so the statement runs
                // outside any transaction.
                cmd.Transaction = tran as SqlTransaction;
                result = cmd.ExecuteNonQuery();
                return result;
            }
            string[] cmds = command.Split(separator.ToCharArray());
            // Only the split path begins a transaction for a null tran and returns it through ref.
            if (tran == null)
            {
                tran = conn.BeginTransaction();
            }
            for (int i = 0; i < cmds.Length; i++)
            {
                if (cmds[i].Trim() != "")
                {
                    cmd = new SqlCommand(cmds[i], conn);
                    cmd.Transaction = tran as SqlTransaction;
                    result += cmd.ExecuteNonQuery();
                }
            }
            return result;
        }

        /// <summary>
        /// Runs one parameterized statement without a transaction and returns its affected row
        /// count.
        /// </summary>
        public int Update(string command, Dictionary<string, DbArg> args)
        {
            SqlCommand cmd = null;
            SqlParameter sp = null;
            cmd = new SqlCommand(command, conn);
            foreach (KeyValuePair<string, DbArg> kv in args)
            {
                sp = new SqlParameter();
                sp.ParameterName = kv.Key;
                sp.SqlDbType = (SqlDbType)kv.Value.ArgType;
                if (kv.Value.ArgSize > -1)
                    sp.Size = kv.Value.ArgSize;
                sp.Value = kv.Value.ArgValue;
                cmd.Parameters.Add(sp);
            }
           return  cmd.ExecuteNonQuery();
        }

        public DataSet RunProcedure(string procedureName, Dictionary<string, DbArg> args)
        {
            SqlParameter sp = null;
            SqlCommand cmd = new SqlCommand(procedureName, conn);
            cmd.CommandType = CommandType.StoredProcedure;
            // Parameters keep the default Input direction, so procedure output values are not read
            // back.
            foreach (KeyValuePair<string, DbArg> kv in args)
            {
                sp = new SqlParameter();
                sp.ParameterName = kv.Key;
                sp.SqlDbType = (SqlDbType)kv.Value.ArgType;
                if (kv.Value.ArgSize > -1)
                    sp.Size = kv.Value.ArgSize;
                sp.Value = kv.Value.ArgValue;
                cmd.Parameters.Add(sp);
            }
            // Every result set of the procedure becomes one table of the DataSet.
            SqlDataAdapter sda = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            sda.Fill(ds);
            return ds;
        }

        /// <summary>
        /// Calling this before Connect throws, since conn is still null. A later Connect creates a
        /// fresh connection.
        /// </summary>
        public void Close()
        {
            conn.Close();
        }
    }
}
