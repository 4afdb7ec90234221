/*
 * Lists the database kinds the utilities can target, and declares the contract a per-database
 * helper implements. That contract covers opening a connection, reading column types, and paging
 * queries into tables or readers. It also covers batched or parameterized updates, optionally on a
 * caller's transaction, stored procedure calls, and closing.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.Common;
using System.Data.OracleClient;

namespace Utility.Utils.DbUtils
{
    public enum Database
    {
        ORACLE9I,
        ORACLE,
        MSSQL,
        MYSQL,
        DB2,
        OLEDB
    }

    interface IDbUtil
    {
        void Connect();

        Dictionary<string, int> GetColumnList(string tableName);

        DataTable Select(string command, int pageSize, int pageIndex);

        /// <summary>
        /// The ref transaction lets an implementation begin one when given null and hand it back;
        /// the caller then commits or rolls it back.
        /// </summary>
        DataTable Select(ref DbTransaction tran, string command, int pageSize, int pageIndex);

        DataTable Select(string command, int pageSize, int pageIndex, Dictionary<string, DbArg> args);

        DbDataReader Query(string command, int pageSize, int pageIndex);

        DbDataReader Query(string command, int pageSize, int pageIndex, Dictionary<string, DbArg> args);

        /// <summary>
        /// The separator splits the command into several statements run as a batch.
        /// </summary>
        int Update(string command, string separator);

        int Update(ref DbTransaction tran, string command, string separator);

        int Update(string command, Dictionary<string, DbArg> args);

        DataSet RunProcedure(string procedureName, Dictionary<string, DbArg> args);

        /// <summary>
        /// 关闭连接
        /// </summary>
        void Close();
        
    }
}
