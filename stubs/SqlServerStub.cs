// A stand-in for SQL Server, for the tests of MsSQLUtils. It is no SQL Server: it speaks the part
// of TDS 7.4 that Mono's System.Data.SqlClient uses and runs the SQL on SQLite, so the SQL it
// takes is SQLite's. Logins are all accepted and nothing is encrypted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Stubs
{
    /// <summary>
    /// Keeps one SQLite database while it runs and gives each client connection a SQLite
    /// connection of its own, so that a transaction stays with its connection.
    /// </summary>
    public class SqlServerStub
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        // PRELOGIN options VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then their data.
        private static readonly byte[] PreLoginReply =
        {
            0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
            12, 0, 0x07, 0xD0, 0, 0, 0x02, 0, 0
        };
        private readonly int port;
        private readonly string connStr;

        public SqlServerStub(int port)
        {
            this.port = port;
            string file = Path.Combine(Path.GetTempPath(), "sqlserver-stub-" + port + ".db");
            File.Delete(file);
            connStr = "Data Source=" + file;
        }

        public void Start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)).Start();
                }
            }).Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream net = client.GetStream())
            using (SqliteConnection db = new SqliteConnection(connStr))
            {
                db.Open();
                long tranId = 0;
                byte[] msg;
                int type;
                while ((msg = ReadMessage(net, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    BinaryReader r = new BinaryReader(new MemoryStream(msg));
                    if (type == 0x12)
                    {
                        w.Write(PreLoginReply);
                    }
                    else if (type == 0x10)
                    {
                        // Whatever database the login asks for, the reply names master, unlike SQL
                        // Server, which moves the session to the login's database.
                        EnvChange(w, 1, Str("master"), Str("master"));
                        EnvChange(w, 7, Bytes(Collation), Bytes(new byte[0]));
                        EnvChange(w, 4, Str(PacketSize.ToString()), Str(PacketSize.ToString()));
                        string name = "SQL Server stand-in";
                        w.Write((byte)0xAD);
                        w.Write((ushort)(10 + name.Length * 2));
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                        w.Write(Str(name));
                        w.Write(new byte[] { 12, 0, 0x07, 0xD0 });
                        Done(w, 0xFD, 0, 0, 0);
                    }
                    else if (type == 0x01)
                    {
                        r.BaseStream.Position = r.ReadInt32();
                        string sql = Encoding.Unicode.GetString(r.ReadBytes(msg.Length));
                        Execute(db, sql, new Dictionary<string, object>(), w, 0xFD);
                        Done(w, 0xFD, 0, 0, 0);
                    }
                    else if (type == 0x03)
                    {
                        Rpc(db, r, w);
                    }
                    else if (type == 0x0E)
                    {
                        r.BaseStream.Position = r.ReadInt32();
                        int request = r.ReadUInt16();
                        byte[] id = BitConverter.GetBytes(request == 5 ? ++tranId : tranId);
                        // Any request other than begin (5) or commit (7) runs ROLLBACK, and a
                        // begin's isolation level and name are not read, whereas SQL Server
                        // applies the isolation level it is sent.
                        string sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK";
                        new SqliteCommand(sql, db).ExecuteNonQuery();
                        if (request == 5)
                        {
                            EnvChange(w, 8, Bytes(id), Bytes(new byte[0]));
                        }
                        else
                        {
                            EnvChange(w, (byte)(request == 7 ? 9 : 10), Bytes(new byte[0]), Bytes(id));
                        }
                        Done(w, 0xFD, 0, 0, 0);
                    }
                    else if (type == 0x06)
                    {
                        // The attention is only acknowledged, because each request is answered in
                        // full before the next is read; SQL Server would cancel the running batch.
                        Done(w, 0xFD, 0x20, 0, 0);
                    }
                    Send(net, reply.ToArray());
                }
            }
        }

        /// <summary>
        /// sp_executesql runs its statement with the named parameters that follow it; QueryPage
        /// gives the query's columns, its page and row counts, and the rows of one page.
        /// </summary>
        private static void Rpc(SqliteConnection db, BinaryReader r, BinaryWriter w)
        {
            r.BaseStream.Position = r.ReadInt32();
            int nameLength = r.ReadUInt16();
            // Of the procedures a client can name by number, only 10, sp_executesql, is known
            // here; any other becomes '?' and gets the not-found error, while SQL Server runs
            // them.
            string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?")
                : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            List<bool> outputs = new List<bool>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                names.Add(Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)));
                outputs.Add((r.ReadByte() & 1) == 1);
                values.Add(ReadValue(r));
            }
            Dictionary<string, object> args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < names.Count; i++)
            {
                args[names[i]] = values[i];
            }
            if (proc == "sp_executesql")
            {
                args.Remove("");
                // The declarations string goes with the other nameless parameters, so SQLite gets
                // each value as ReadValue typed it, not as declared, where SQL Server would follow
                // the declarations.
                Execute(db, (string)values[0], args, w, 0xFF);
            }
            else if (proc.Equals("QueryPage", StringComparison.OrdinalIgnoreCase) || proc.Equals("dbo.QueryPage", StringComparison.OrdinalIgnoreCase))
            {
                string query = " FROM (" + args["@SqlStr"] + ")";
                Dictionary<string, object> page = new Dictionary<string, object>();
                page["@size"] = args["@PageSize"];
                page["@current"] = args["@PageCurrent"];
                string sql = "SELECT *" + query + " LIMIT 0; SELECT (COUNT(*) + @size - 1) / @size AS PageCount, COUNT(*) AS RecordCount"
                    + query + "; SELECT *" + query + " LIMIT @size OFFSET (@current - 1) * @size";
                object pageCount = Execute(db, sql, page, w, 0xFF);
                int index = names.FindIndex(n => n.Equals("@PageCount", StringComparison.OrdinalIgnoreCase));
                if (pageCount != null && index >= 0 && outputs[index])
                {
                    // A RETURNSTATUS token is written only here, before the @PageCount output;
                    // sp_executesql and the not-found path send none, while SQL Server returns a
                    // status for each procedure it runs.
                    w.Write((byte)0x79);
                    w.Write(0);
                    w.Write((byte)0xAC);
                    w.Write((ushort)index);
                    w.Write(Str(names[index]));
                    w.Write((byte)1);
                    w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0x26, 4, 4 });
                    w.Write(Convert.ToInt32(pageCount));
                }
            }
            else
            {
                Error(w, 2812, "Could not find stored procedure '" + proc + "'.");
            }
            Done(w, 0xFE, 0, 0, 0);
        }

        /// <summary>
        /// Runs the SQL and writes each result set and the affected-row count; an engine error
        /// becomes an ERROR token. Gives the first cell of the second result set, if any.
        /// </summary>
        private static object Execute(SqliteConnection db, string sql, Dictionary<string, object> args, BinaryWriter w, byte done)
        {
            object second = null;
            try
            {
                using SqliteCommand cmd = new SqliteCommand(sql, db);
                foreach (KeyValuePair<string, object> arg in args)
                {
                    cmd.Parameters.AddWithValue(arg.Key, arg.Value);
                }
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    int results = 0;
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }
                        bool hasRow = reader.Read();
                        if (++results == 2 && hasRow)
                        {
                            second = reader.GetValue(0);
                        }
                        char[] kinds = new char[reader.FieldCount];
                        w.Write((byte)0x81);
                        w.Write((ushort)kinds.Length);
                        for (int i = 0; i < kinds.Length; i++)
                        {
                            string decl = reader.GetDataTypeName(i).ToLowerInvariant();
                            // Only integer, bit and floating column types keep a type of their
                            // own; every other declared SQLite type, dates and decimals included,
                            // goes out as NVARCHAR text, where SQL Server would send its own type.
                            kinds[i] = decl.Contains("bigint") ? 'l' : decl.Contains("int") ? 'i' : decl.Contains("bit") ? 'b'
                                : decl.Contains("float") || decl.Contains("real") || decl.Contains("double") ? 'f' : 's';
                            w.Write(0);
                            w.Write((ushort)1);
                            if (kinds[i] == 's')
                            {
                                w.Write((byte)0xE7);
                                w.Write((ushort)8000);
                                w.Write(Collation);
                            }
                            else
                            {
                                w.Write(kinds[i] == 'b' ? (byte)0x68 : kinds[i] == 'f' ? (byte)0x6D : (byte)0x26);
                                w.Write((byte)(kinds[i] == 'b' ? 1 : kinds[i] == 'i' ? 4 : 8));
                            }
                            w.Write(Str(reader.GetName(i)));
                        }
                        int rows = 0;
                        for (; hasRow; hasRow = reader.Read(), rows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < kinds.Length; i++)
                            {
                                WriteValue(w, kinds[i], reader.GetValue(i));
                            }
                        }
                        Done(w, done, 0x11, 0xC1, rows);
                    }
                    while (reader.NextResult());
                    if (reader.RecordsAffected >= 0)
                    {
                        Done(w, done, 0x11, 0xC3, reader.RecordsAffected);
                    }
                }
            }
            catch (SqliteException ex)
            {
                // Every SQLite error goes out as number 50000 with severity 16, instead of the
                // number SQL Server would give that error.
                Error(w, 50000, ex.Message);
                Done(w, done, 0x03, 0, 0);
            }
            return second;
        }

        private static void WriteValue(BinaryWriter w, char kind, object value)
        {
            if (value is DBNull)
            {
                w.Write(kind == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
            }
            else if (kind == 's')
            {
                byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((ushort)text.Length);
                w.Write(text);
            }
            else if (kind == 'b')
            {
                w.Write((byte)1);
                w.Write(Convert.ToBoolean(value));
            }
            else if (kind == 'i')
            {
                w.Write((byte)4);
                w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
            }
            else
            {
                w.Write((byte)8);
                if (kind == 'f')
                {
                    w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                }
                else
                {
                    w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Reads one RPC parameter's TYPE_INFO and value: INTN, BITN, FLTN, the character types
        /// (PLP included) and TEXT/NTEXT.
        /// </summary>
        private static object ReadValue(BinaryReader r)
        {
            int type = r.ReadByte();
            if (type == 0x26 || type == 0x68 || type == 0x6D)
            {
                r.ReadByte();
                int length = r.ReadByte();
                if (length == 0)
                {
                    return DBNull.Value;
                }
                if (type == 0x68)
                {
                    return r.ReadByte() != 0;
                }
                if (type == 0x6D)
                {
                    return length == 4 ? r.ReadSingle() : r.ReadDouble();
                }
                return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : r.ReadInt64();
            }
            byte[] data = null;
            if (type == 0xE7 || type == 0xEF || type == 0xA7 || type == 0xAF)
            {
                int max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    int length = r.ReadUInt16();
                    data = length == 0xFFFF ? null : r.ReadBytes(length);
                }
                else if (r.ReadUInt64() != ulong.MaxValue)
                {
                    MemoryStream plp = new MemoryStream();
                    for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
                    {
                        plp.Write(r.ReadBytes(chunk));
                    }
                    data = plp.ToArray();
                }
            }
            else if (type == 0x63 || type == 0x23)
            {
                r.ReadBytes(9);
                int length = r.ReadInt32();
                data = length == -1 ? null : r.ReadBytes(length);
            }
            else
            {
                // Other parameter types, such as dates, decimals, binary and GUIDs, throw here,
                // while SQL Server takes them.
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
            if (data == null)
            {
                return DBNull.Value;
            }
            // VARCHAR, CHAR and TEXT data is decoded as Latin-1 whatever the collation, where SQL
            // Server uses the collation's code page.
            return type == 0xE7 || type == 0xEF || type == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
        }

        private static void Error(BinaryWriter w, int number, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + message.Length * 2));
            w.Write(number);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write(new byte[] { 0, 0 });
            w.Write(1);
        }

        private static void Done(BinaryWriter w, byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] value, byte[] old)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + value.Length + old.Length));
            w.Write(type);
            w.Write(value);
            w.Write(old);
        }

        /// <summary>
        /// B_VARCHAR: the length in characters, then UTF-16.
        /// </summary>
        private static byte[] Str(string s)
        {
            byte[] b = new byte[1 + s.Length * 2];
            b[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
            return b;
        }

        private static byte[] Bytes(byte[] value)
        {
            byte[] b = new byte[1 + value.Length];
            b[0] = (byte)value.Length;
            value.CopyTo(b, 1);
            return b;
        }

        /// <summary>
        /// Reads the packets of one message until the one that ends it; null when the client has
        /// gone.
        /// </summary>
        private static byte[] ReadMessage(NetworkStream net, out int type)
        {
            MemoryStream msg = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(net, header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(net, body))
                {
                    return null;
                }
                msg.Write(body);
            }
            while ((header[1] & 1) == 0);
            return msg.ToArray();
        }

        private static bool ReadFully(NetworkStream net, byte[] buffer)
        {
            try
            {
                net.ReadExactly(buffer);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the reply as tabular-result packets of at most PacketSize bytes.
        /// </summary>
        private static void Send(NetworkStream net, byte[] reply)
        {
            int offset = 0;
            byte packet = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, reply.Length - offset);
                bool last = offset + length == reply.Length;
                net.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
                net.Write(reply, offset, length);
                offset += length;
            }
            while (offset < reply.Length);
        }
    }
}
