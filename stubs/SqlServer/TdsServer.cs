// Stand-in for Microsoft SQL Server: speaks as much TDS 7.4 as System.Data.SqlClient needs without
// encryption (PRELOGIN, LOGIN7 for any user, SQL batches, RPC sp_executesql) and runs the statements on
// SQLite, with the database file attached as bsUser. Not a real SQL Server: sign-in is not checked and
// only the T-SQL that SQLite lacks in the ACE queries is rewritten (TOP, CONVERT to hex).
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs.SqlServer
{
    public sealed class TdsServer : IDisposable
    {
        const int PacketSize = 4096;
        const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        const ushort SpExecuteSql = 10;
        const string ServerName = "SQL Server stand-in";
        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// Only TOP with parentheses is rewritten; TOP n without them, which SQL Server accepts,
        /// reaches SQLite unchanged.
        /// </summary>
        static readonly Regex Top = new Regex(@"\bTOP\s*\(([^()]*)\)", RegexOptions.IgnoreCase);
        static readonly Regex HexConvert = new Regex(
            @"\bCONVERT\s*\(\s*VARCHAR\s*(?:\(\s*(\d+|MAX)\s*\))?\s*,\s*([^,()]+?)\s*,\s*2\s*\)", RegexOptions.IgnoreCase);

        readonly TcpListener _listener;
        readonly string _databaseFile;

        public TdsServer(int port, string databaseFile)
        {
            _databaseFile = Path.GetFullPath(databaseFile);
            using (var db = OpenDatabase())
            using (var schema = new StreamReader(typeof(TdsServer).Assembly.GetManifestResourceStream("bsuser.sql")))
            using (var command = db.CreateCommand())
            {
                command.CommandText = schema.ReadToEnd();
                command.ExecuteNonQuery();
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        public void Dispose() => _listener.Stop();

        SqliteConnection OpenDatabase()
        {
            var db = new SqliteConnection("Data Source=:memory:;Pooling=False");
            db.Open();
            using (var attach = db.CreateCommand())
            {
                attach.CommandText = "ATTACH DATABASE @file AS bsUser";
                attach.Parameters.AddWithValue("@file", _databaseFile);
                attach.ExecuteNonQuery();
            }
            return db;
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var db = OpenDatabase())
            {
                try
                {
                    while (true)
                    {
                        var (type, message) = ReadMessage(stream);
                        var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        // Any other message type, such as an attention to cancel a request, gets
                        // an error reply here, whereas SQL Server answers an attention with a DONE
                        // token that acknowledges it.
                        if (type == PreLogin)
                            WritePreLoginReply(reply);
                        else if (type == Login7)
                            WriteLoginReply(reply);
                        else if (type == SqlBatch || type == Rpc)
                            Execute(db, new BinaryReader(new MemoryStream(message), Encoding.Unicode), type == Rpc, reply);
                        else
                            WriteError(reply, $"TDS message type 0x{type:X2} is not supported by this stand-in");
                        WriteMessage(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message, up to the one marked end of message.
        /// </summary>
        static (byte type, byte[] message) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - header.Length];
                stream.ReadExactly(body);
                message.Write(body);
                if ((header[1] & 0x01) != 0)
                    return (header[0], message.ToArray());
            }
        }

        static void WriteMessage(Stream stream, byte[] message)
        {
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(PacketSize - 8, message.Length - offset);
                var last = offset + length == message.Length;
                var total = length + 8;
                stream.Write(new byte[] { Reply, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 });
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
        }

        static void WritePreLoginReply(BinaryWriter w)
        {
            // options VERSION (6 bytes) and ENCRYPTION (1 byte), then the terminator and the data
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
            w.Write(new byte[] { 16, 0, 0, 0, 0, 0 });
            w.Write((byte)0x02); // ENCRYPT_NOT_SUP
        }

        static void WriteLoginReply(BinaryWriter w)
        {
            w.Write((byte)0xAD); // LOGINACK
            w.Write((ushort)(1 + 4 + 1 + ServerName.Length * 2 + 4));
            w.Write((byte)1); // SQL_TSQL
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, ServerName);
            w.Write(new byte[] { 16, 0, 0, 0 });
            w.Write((byte)0xE3); // ENVCHANGE: SQL collation
            w.Write((ushort)(2 + Collation.Length + 1));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            WriteDone(w, 0, 0);
        }

        /// <summary>
        /// Runs a SQL batch, or the statement of an sp_executesql call with its parameters.
        /// </summary>
        static void Execute(SqliteConnection db, BinaryReader r, bool rpc, BinaryWriter w)
        {
            var parameters = new List<SqliteParameter>();
            string sql;
            try
            {
                r.BaseStream.Position = r.ReadUInt32(); // ALL_HEADERS
                if (rpc)
                {
                    var nameLength = r.ReadUInt16();
                    var isExecuteSql = nameLength == 0xFFFF
                        ? r.ReadUInt16() == SpExecuteSql
                        : new string(r.ReadChars(nameLength)).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase);
                    // Any other procedure name is refused, whereas SQL Server runs whichever
                    // procedure the RPC names.
                    if (!isExecuteSql)
                        throw new NotSupportedException("only sp_executesql is supported by this stand-in");
                    r.ReadUInt16(); // option flags
                    while (r.BaseStream.Position < r.BaseStream.Length)
                    {
                        var name = new string(r.ReadChars(r.ReadByte()));
                        r.ReadByte(); // status flags
                        parameters.Add(new SqliteParameter(name, ReadParameterValue(r) ?? DBNull.Value));
                    }
                    // @stmt, then @params with the declarations, then the values
                    sql = (string)parameters[0].Value;
                    parameters.RemoveRange(0, Math.Min(2, parameters.Count));
                }
                else
                {
                    sql = new string(r.ReadChars((int)(r.BaseStream.Length - r.BaseStream.Position) / 2));
                }
            }
            catch (NotSupportedException e)
            {
                WriteError(w, e.Message);
                return;
            }

            var results = new MemoryStream();
            try
            {
                using (var command = db.CreateCommand())
                {
                    command.CommandText = Translate(sql);
                    command.Parameters.AddRange(parameters);
                    using (var reader = command.ExecuteReader())
                    {
                        var rw = new BinaryWriter(results, Encoding.Unicode);
                        do
                        {
                            if (reader.FieldCount > 0)
                                WriteResultSet(reader, rw);
                        } while (reader.NextResult());
                        var affected = reader.RecordsAffected;
                        WriteDone(rw, affected >= 0 ? DoneCount : (ushort)0, Math.Max(affected, 0));
                    }
                }
            }
            catch (SqliteException e)
            {
                WriteError(w, e.Message);
                return;
            }
            w.Write(results.ToArray());
        }

        static object ReadParameterValue(BinaryReader r)
        {
            var type = r.ReadByte();
            // Only NVARCHAR, NTEXT and INTN parameters are read; others SQL Server takes, such as
            // BIT, DATETIME or VARBINARY, end in an error here.
            switch (type)
            {
                case 0xE7: // NVARCHAR
                    var maxLength = r.ReadUInt16();
                    r.ReadBytes(Collation.Length);
                    if (maxLength == 0xFFFF)
                        return ReadPlp(r);
                    var length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                case 0x63: // NTEXT
                    r.ReadInt32();
                    r.ReadBytes(Collation.Length);
                    var textLength = r.ReadInt32();
                    return textLength < 0 ? null : Encoding.Unicode.GetString(r.ReadBytes(textLength));
                case 0x26: // INTN
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return null;
                        case 1: return (long)r.ReadByte();
                        case 2: return (long)r.ReadInt16();
                        case 4: return (long)r.ReadInt32();
                        default: return r.ReadInt64();
                    }
                default:
                    throw new NotSupportedException($"parameter type 0x{type:X2} is not supported by this stand-in");
            }
        }

        static string ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var bytes = new MemoryStream();
            for (var chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
                bytes.Write(r.ReadBytes((int)chunk));
            return Encoding.Unicode.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Rewrites the T-SQL that SQLite lacks: TOP (n) becomes LIMIT n at the end of the same SELECT,
        /// and CONVERT(VARCHAR[(n|MAX)], expr, 2) the uppercase hex of expr, cut to n characters (30 by default).
        /// </summary>
        public static string Translate(string sql)
        {
            sql = HexConvert.Replace(sql, m =>
            {
                var hex = $"hex({m.Groups[2].Value})";
                var length = m.Groups[1].Value;
                return length.Equals("MAX", StringComparison.OrdinalIgnoreCase)
                    ? hex
                    : $"substr({hex}, 1, {(length.Length == 0 ? "30" : length)})";
            });
            for (var m = Top.Match(sql); m.Success; m = Top.Match(sql))
            {
                var start = m.Index + m.Length;
                var end = EndOfSelect(sql, start);
                sql = sql.Substring(0, m.Index) + sql.Substring(start, end - start) + $" LIMIT {m.Groups[1].Value} " + sql.Substring(end);
            }
            return sql;
        }

        /// <summary>
        /// Where the SELECT that holds position i ends: at the ')' that closes it, a ';' or the end of the text.
        /// </summary>
        static int EndOfSelect(string sql, int i)
        {
            var depth = 0;
            for (; i < sql.Length; i++)
            {
                var c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    i = sql.IndexOf(c == '[' ? ']' : c, i + 1);
                    if (i < 0)
                        return sql.Length;
                }
                else if (c == '(')
                    depth++;
                else if ((c == ')' && depth-- == 0) || (c == ';' && depth == 0))
                    return i;
            }
            return sql.Length;
        }

        enum Kind { NVarChar, Int, BigInt, Float, VarBinary, DateTime }

        static void WriteResultSet(SqliteDataReader reader, BinaryWriter w)
        {
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (var i = 0; i < row.Length; i++)
                {
                    row[i] = reader.IsDBNull(i) ? null
                        : reader.GetDataTypeName(i).Equals("DATETIME", StringComparison.OrdinalIgnoreCase) ? reader.GetDateTime(i)
                        : reader.GetValue(i);
                }
                rows.Add(row);
            }

            var kinds = new Kind[reader.FieldCount];
            w.Write((byte)0x81); // COLMETADATA
            w.Write((ushort)kinds.Length);
            for (var i = 0; i < kinds.Length; i++)
            {
                var values = rows.Select(row => row[i]).Where(v => v != null).ToList();
                // Types are guessed from the values returned: a column with no rows or only nulls
                // is sent as nvarchar(max), and integers as int or bigint by range, whereas SQL
                // Server sends each column's declared type whatever the data.
                kinds[i] = values.Count == 0 || values.Any(v => v is string) ? Kind.NVarChar
                    : values.Any(v => v is byte[]) ? Kind.VarBinary
                    : values.Any(v => v is double) ? Kind.Float
                    : values.Any(v => v is DateTime) ? Kind.DateTime
                    : values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? Kind.Int
                    : Kind.BigInt;
                w.Write(0u); // user type
                w.Write((ushort)0x0001); // nullable
                switch (kinds[i])
                {
                    case Kind.NVarChar:
                        w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                        w.Write(Collation);
                        break;
                    case Kind.VarBinary:
                        w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                        break;
                    case Kind.Int:
                        w.Write(new byte[] { 0x26, 4 });
                        break;
                    case Kind.BigInt:
                        w.Write(new byte[] { 0x26, 8 });
                        break;
                    case Kind.Float:
                        w.Write(new byte[] { 0x6D, 8 });
                        break;
                    case Kind.DateTime:
                        w.Write(new byte[] { 0x6F, 8 });
                        break;
                }
                var name = reader.GetName(i); // SQLite names an expression by its text; SQL Server's names are at most 128
                WriteBVarChar(w, name.Substring(0, Math.Min(name.Length, 128)));
            }

            foreach (var row in rows)
            {
                w.Write((byte)0xD1); // ROW
                for (var i = 0; i < kinds.Length; i++)
                    WriteValue(w, kinds[i], row[i]);
            }
            WriteDone(w, DoneMore | DoneCount, rows.Count);
        }

        static void WriteValue(BinaryWriter w, Kind kind, object value)
        {
            if (kind == Kind.NVarChar || kind == Kind.VarBinary)
            {
                // PLP: total length, one chunk, terminator
                if (value == null)
                {
                    w.Write(ulong.MaxValue);
                    return;
                }
                var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0)
                {
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
                w.Write(0);
                return;
            }
            if (value == null)
            {
                w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case Kind.Int:
                    w.Write((byte)4);
                    w.Write((int)(long)value);
                    break;
                case Kind.BigInt:
                    w.Write((byte)8);
                    w.Write((long)value);
                    break;
                case Kind.Float:
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                case Kind.DateTime:
                    // days since 1900-01-01, then 1/300 seconds since midnight
                    var date = (DateTime)value;
                    w.Write((byte)8);
                    w.Write((int)(date.Date - new DateTime(1900, 1, 1)).TotalDays);
                    w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
            }
        }

        static void WriteError(BinaryWriter w, string message)
        {
            w.Write((byte)0xAA); // ERROR
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + ServerName.Length * 2 + 1 + 4));
            w.Write(50000);
            w.Write((byte)1); // state
            w.Write((byte)16); // class
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            WriteBVarChar(w, ServerName);
            WriteBVarChar(w, "");
            w.Write(1); // line
            WriteDone(w, DoneError, 0);
        }

        static void WriteDone(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
