// STAND-IN FOR SQL SERVER (not part of the product): a small TDS 7.4 server on loopback for
// running and testing DongBoDuLieu where no SQL Server can be had. Mono's System.Data.SqlClient
// talks to it as to SQL Server: PRELOGIN (encryption "not supported", so no TLS), LOGIN7, SQL
// batches, RPC sp_executesql with typed parameters and transaction-manager requests. Each
// DATABASE of a connection string is the SQLite file <data folder>/<DATABASE>.db, and SQLite
// (Mono.Data.Sqlite) does the real work; only the T-SQL that the program sends is translated
// (N'' literals, TOP n, GETDATE()). Any user name and password are accepted.
// Usage: mono SqlServerStub.exe <data folder> [port, 1433 when none]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace Stubs
{
    public class SqlServerStub
    {
        static string _DataFolder;
        /// <summary>
        /// Text columns are announced with this case-insensitive collation, but SQLite compares
        /// text with its BINARY collation unless told otherwise. So 'abc' = 'ABC' is false here,
        /// while SQL Server with this collation finds the two equal.
        /// </summary>
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        public static void Main(string[] args)
        {
            _DataFolder = args.Length > 0 ? args[0] : ".";
            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, data in {1}", port, Path.GetFullPath(_DataFolder));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }

        class Session
        {
            readonly TcpClient _Client;
            readonly Stream _Stream;
            SqliteConnection _Db;
            SqliteTransaction _Transaction;
            string _DbName = "";
            MemoryStream _Out = new MemoryStream();

            public Session(TcpClient client)
            {
                _Client = client;
                _Stream = client.GetStream();
            }

            public void Run()
            {
                try
                {
                    byte type;
                    byte[] msg;
                    while ((msg = ReadMessage(out type)) != null)
                    {
                        switch (type)
                        {
                            case 0x12: PreLogin(); break;
                            case 0x10: Login(msg); break;
                            case 0x01: Batch(msg); break;
                            case 0x03: Rpc(msg); break;
                            case 0x0E: TransactionRequest(msg); break;
                            // An attention is acknowledged at once, but nothing is cancelled here,
                            // because each request has already run to its end before the next
                            // packet is read. SQL Server stops the running request.
                            case 0x06: Done(0xFD, 0x20, 0, 0); break; // attention
                            default: Error(102, 1, 16, "Unsupported packet type " + type); Done(0xFD, 0x02, 0, 0); break;
                        }
                        Send(0x04);
                    }
                }
                catch (IOException) { }
                catch (Exception ex) { Console.Error.WriteLine(ex); }
                finally
                {
                    if (_Db != null) _Db.Dispose();
                    _Client.Close();
                }
            }

            #region Packets
            byte[] ReadMessage(out byte type)
            {
                MemoryStream body = new MemoryStream();
                byte[] header = new byte[8];
                type = 0;
                while (true)
                {
                    if (!ReadFully(header, 8)) return null;
                    type = header[0];
                    int length = (header[2] << 8) | header[3];
                    byte[] data = new byte[length - 8];
                    if (!ReadFully(data, data.Length)) return null;
                    body.Write(data, 0, data.Length);
                    if ((header[1] & 0x01) != 0) return body.ToArray();
                }
            }

            bool ReadFully(byte[] buffer, int count)
            {
                int read = 0;
                while (read < count)
                {
                    int n = _Stream.Read(buffer, read, count - read);
                    if (n <= 0) return false;
                    read += n;
                }
                return true;
            }

            void Send(byte type)
            {
                byte[] data = _Out.ToArray();
                _Out = new MemoryStream();
                int offset = 0, packetId = 1;
                do
                {
                    int size = Math.Min(4088, data.Length - offset);
                    byte[] packet = new byte[size + 8];
                    packet[0] = type;
                    packet[1] = (byte)(offset + size >= data.Length ? 0x01 : 0x00);
                    packet[2] = (byte)((size + 8) >> 8);
                    packet[3] = (byte)(size + 8);
                    packet[5] = 0x33;
                    packet[6] = (byte)packetId++;
                    Array.Copy(data, offset, packet, 8, size);
                    _Stream.Write(packet, 0, packet.Length);
                    offset += size;
                } while (offset < data.Length);
                _Stream.Flush();
            }
            #endregion

            #region Writing tokens
            void W(params byte[] bytes) { _Out.Write(bytes, 0, bytes.Length); }
            void W16(int v) { W((byte)v, (byte)(v >> 8)); }
            void W32(long v) { W16((int)(v & 0xFFFF)); W16((int)((v >> 16) & 0xFFFF)); }
            void W64(long v) { W32(v & 0xFFFFFFFF); W32(v >> 32); }
            void BVarChar(string s) { W((byte)s.Length); W(Encoding.Unicode.GetBytes(s)); }
            void USVarChar(string s) { W16(s.Length); W(Encoding.Unicode.GetBytes(s)); }

            // A token whose 2-byte length is known only after its body is written.
            void Token(byte token, Action body)
            {
                MemoryStream outer = _Out;
                _Out = new MemoryStream();
                body();
                byte[] data = _Out.ToArray();
                _Out = outer;
                W(token);
                W16(data.Length);
                W(data);
            }

            void EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                Token(0xE3, () => { W(type, (byte)newValue.Length); W(newValue); W((byte)oldValue.Length); W(oldValue); });
            }

            void EnvChange(byte type, string newValue, string oldValue)
            {
                Token(0xE3, () => { W(type); BVarChar(newValue); BVarChar(oldValue); });
            }

            void Done(byte token, int status, int curCmd, long count)
            {
                W(token);
                W16(status);
                W16(curCmd);
                W64(count);
            }

            void Error(int number, byte state, byte severity, string message)
            {
                Token(0xAA, () =>
                {
                    W32(number);
                    W(state, severity);
                    USVarChar(message);
                    BVarChar("SQLSTUB");
                    BVarChar("");
                    W32(1);
                });
            }
            #endregion

            #region Login
            void PreLogin()
            {
                // Options VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS, then 0xFF.
                byte[] version = { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 };
                int offset = 5 * 5 + 1;
                byte[][] values = { version, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[4], new byte[] { 0x00 } };
                for (int i = 0; i < values.Length; i++)
                {
                    W((byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length);
                    offset += values[i].Length;
                }
                W(0xFF);
                foreach (byte[] v in values) W(v);
            }

            void Login(byte[] msg)
            {
                // Only the database name is read from LOGIN7. The packet size the client asks for
                // is ignored, and the packet-size change sent below always reports 4096, whereas
                // SQL Server applies the size the client requests.
                int dbOffset = BitConverter.ToUInt16(msg, 68), dbLength = BitConverter.ToUInt16(msg, 70);
                string database = Encoding.Unicode.GetString(msg, dbOffset, dbLength * 2).Trim();
                string file = Path.Combine(_DataFolder, database + ".db");
                if (database == "" || !File.Exists(file))
                {
                    Error(4060, 1, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
                    Done(0xFD, 0x02, 0, 0);
                    return;
                }
                _Db = new SqliteConnection("Data Source=" + file + ";Version=3");
                _Db.Open();
                using (SqliteCommand cmd = _Db.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 10000";
                    cmd.ExecuteNonQuery();
                }
                _DbName = database;
                EnvChange(1, database, "master");
                EnvChange(7, Collation, new byte[0]);
                EnvChange(4, "4096", "4096");
                Token(0xAD, () =>
                {
                    W(0x01, 0x74, 0x00, 0x00, 0x04); // TDS 7.4
                    BVarChar("Microsoft SQL Server");
                    W(0x0F, 0x00, 0x07, 0xD0);
                });
                Done(0xFD, 0, 0, 0);
            }
            #endregion

            #region Requests
            static int SkipAllHeaders(byte[] msg)
            {
                return BitConverter.ToInt32(msg, 0);
            }

            void Batch(byte[] msg)
            {
                int start = SkipAllHeaders(msg);
                string sql = Encoding.Unicode.GetString(msg, start, msg.Length - start);
                Execute(sql, new Dictionary<string, object>(), false);
            }

            void Rpc(byte[] msg)
            {
                int pos = SkipAllHeaders(msg);
                int nameLength = BitConverter.ToUInt16(msg, pos); pos += 2;
                string proc;
                if (nameLength == 0xFFFF)
                {
                    // Only ProcID 10 is recognised. Other ProcIDs, such as those of sp_prepare or
                    // sp_execute, and any procedure sent by name that does not end in
                    // sp_executesql get error 2812 below. SQL Server runs those built-in
                    // procedures and any existing stored procedure.
                    proc = BitConverter.ToUInt16(msg, pos) == 10 ? "sp_executesql" : "proc " + BitConverter.ToUInt16(msg, pos);
                    pos += 2;
                }
                else
                {
                    proc = Encoding.Unicode.GetString(msg, pos, nameLength * 2);
                    pos += nameLength * 2;
                }
                pos += 2; // option flags
                List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
                while (pos < msg.Length)
                {
                    int len = msg[pos++];
                    string name = Encoding.Unicode.GetString(msg, pos, len * 2);
                    pos += len * 2 + 1; // name, status flags
                    values.Add(new KeyValuePair<string, object>(name, ReadValue(msg, ref pos)));
                }
                if (!proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count < 1)
                {
                    Error(2812, 62, 16, string.Format("Could not find stored procedure '{0}'.", proc));
                    Done(0xFE, 0x02, 0, 0);
                    return;
                }
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                // values[1], the declaration list of sp_executesql, is skipped, so declared types
                // are never checked and undeclared or missing parameters are not rejected. SQL
                // Server checks the supplied names against that list.
                for (int i = 2; i < values.Count; i++)
                {
                    string name = values[i].Key.StartsWith("@") ? values[i].Key : "@" + values[i].Key;
                    parameters[name] = values[i].Value;
                }
                Execute(values[0].Value as string, parameters, true);
            }

            void TransactionRequest(byte[] msg)
            {
                int pos = SkipAllHeaders(msg);
                int request = BitConverter.ToUInt16(msg, pos);
                byte[] descriptor = BitConverter.GetBytes((long)GetHashCode());
                try
                {
                    // Only begin (5), commit (7) and rollback (8) requests are carried out, and a
                    // begin ignores the isolation level and name sent with it. Other requests,
                    // such as save or promote, get a plain DONE and do nothing, whereas SQL Server
                    // carries them out.
                    if (request == 5)
                    {
                        _Transaction = _Db.BeginTransaction();
                        EnvChange(8, descriptor, new byte[0]);
                    }
                    else if (request == 7 || request == 8)
                    {
                        if (request == 7) _Transaction.Commit(); else _Transaction.Rollback();
                        _Transaction = null;
                        EnvChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
                    }
                    Done(0xFD, 0, 0, 0);
                }
                catch (Exception ex)
                {
                    Error(3902, 1, 16, ex.Message);
                    Done(0xFD, 0x02, 0, 0);
                }
            }

            static object ReadValue(byte[] msg, ref int pos)
            {
                byte type = msg[pos++];
                switch (type)
                {
                    case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: // INTN BITN FLTN DATETIMN GUID
                        {
                            pos++; // max length
                            int len = msg[pos++];
                            int at = pos;
                            pos += len;
                            if (len == 0) return DBNull.Value;
                            if (type == 0x26) return len == 1 ? msg[at] : len == 2 ? BitConverter.ToInt16(msg, at) : len == 4 ? BitConverter.ToInt32(msg, at) : (object)BitConverter.ToInt64(msg, at);
                            if (type == 0x68) return msg[at] != 0;
                            if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(msg, at) : BitConverter.ToDouble(msg, at);
                            if (type == 0x24) { byte[] g = new byte[16]; Array.Copy(msg, at, g, 0, 16); return new Guid(g).ToString(); }
                            if (len == 4) return BaseDate.AddDays(BitConverter.ToUInt16(msg, at)).AddMinutes(BitConverter.ToUInt16(msg, at + 2));
                            return BaseDate.AddDays(BitConverter.ToInt32(msg, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(msg, at + 4) * 10 / 3.0));
                        }
                    case 0x6A: case 0x6C: // DECIMALN NUMERICN
                        {
                            pos++;
                            pos++; // precision
                            int scale = msg[pos++];
                            int len = msg[pos++];
                            int at = pos;
                            pos += len;
                            if (len == 0) return DBNull.Value;
                            int[] bits = new int[4];
                            for (int i = 0; i < (len - 1) / 4; i++) bits[i] = BitConverter.ToInt32(msg, at + 1 + i * 4);
                            return new decimal(bits[0], bits[1], bits[2], msg[at] == 0, (byte)scale);
                        }
                    case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // (N)VARCHAR (N)CHAR VARBINARY BINARY
                        {
                            int maxLength = BitConverter.ToUInt16(msg, pos); pos += 2;
                            bool text = type != 0xA5 && type != 0xAD;
                            if (text) pos += 5; // collation
                            byte[] data;
                            if (maxLength == 0xFFFF)
                            {
                                long total = BitConverter.ToInt64(msg, pos); pos += 8;
                                if (total == -1) return DBNull.Value;
                                MemoryStream chunks = new MemoryStream();
                                int chunk;
                                while ((chunk = BitConverter.ToInt32(msg, pos)) != 0)
                                {
                                    chunks.Write(msg, pos + 4, chunk);
                                    pos += 4 + chunk;
                                }
                                pos += 4;
                                data = chunks.ToArray();
                            }
                            else
                            {
                                int len = BitConverter.ToUInt16(msg, pos); pos += 2;
                                if (len == 0xFFFF) return DBNull.Value;
                                data = new byte[len];
                                Array.Copy(msg, pos, data, 0, len);
                                pos += len;
                            }
                            if (!text) return data;
                            return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.GetEncoding(1252).GetString(data);
                        }
                    case 0x63: case 0x23: // NTEXT TEXT
                        {
                            pos += 4 + 5; // max length, collation
                            int len = BitConverter.ToInt32(msg, pos); pos += 4;
                            if (len == -1) return DBNull.Value;
                            string s = type == 0x63 ? Encoding.Unicode.GetString(msg, pos, len) : Encoding.GetEncoding(1252).GetString(msg, pos, len);
                            pos += len;
                            return s;
                        }
                    default:
                        // Types outside this list, such as DATE, DATETIME2, MONEYN or XML, throw
                        // outside Execute's handlers. Run then logs the error and closes the
                        // connection. SQL Server accepts these types.
                        throw new NotSupportedException("Parameter type 0x" + type.ToString("X2"));
                }
            }
            #endregion

            #region Execution
            void Execute(string sql, Dictionary<string, object> parameters, bool rpc)
            {
                byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
                try
                {
                    using (SqliteCommand cmd = _Db.CreateCommand())
                    {
                        cmd.CommandText = Translate(sql);
                        cmd.Transaction = _Transaction;
                        foreach (KeyValuePair<string, object> p in parameters)
                            cmd.Parameters.AddWithValue(p.Key, p.Value);
                        bool anyResult = false;
                        using (SqliteDataReader reader = cmd.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount == 0) continue;
                                WriteResult(reader, doneToken);
                                anyResult = true;
                            } while (reader.NextResult());
                            // The last DONE of a batch goes without DONE_MORE; in an RPC, DONEPROC ends it.
                            bool counted = !anyResult || reader.RecordsAffected > 0;
                            if (counted || !rpc)
                                Done(doneToken, (counted ? 0x10 : 0) | (rpc ? 0x01 : 0), 0, Math.Max(0, reader.RecordsAffected));
                        }
                    }
                    if (rpc)
                    {
                        W(0x79); W32(0); // return status
                        Done(0xFE, 0, 0, 0);
                    }
                }
                catch (SqliteException ex)
                {
                    SqlError(ex.Message);
                    Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
                }
                catch (Exception ex)
                {
                    Error(50000, 1, 16, ex.Message);
                    Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
                }
            }

            // SQLite's messages as SQL Server's errors, with SQL Server's numbers for the common cases.
            void SqlError(string message)
            {
                Match m;
                if ((m = Regex.Match(message, @"no such table: (?:\w+\.)?(\w+)")).Success)
                    Error(208, 1, 16, string.Format("Invalid object name '{0}'.", m.Groups[1].Value));
                else if ((m = Regex.Match(message, @"no such column: ([\w\.]+)")).Success)
                    Error(207, 1, 16, string.Format("Invalid column name '{0}'.", m.Groups[1].Value));
                else if ((m = Regex.Match(message, @"(?:UNIQUE|PRIMARY KEY) constraint failed: (\w+)")).Success)
                    Error(2627, 1, 14, string.Format("Violation of PRIMARY KEY constraint 'PK_{0}'. Cannot insert duplicate key in object 'dbo.{0}'.", m.Groups[1].Value));
                else if (message.Contains("FOREIGN KEY constraint failed"))
                    Error(547, 0, 16, string.Format("The statement conflicted with a FOREIGN KEY constraint. The conflict occurred in database \"{0}\".", _DbName));
                else if ((m = Regex.Match(message, "near \"([^\"]*)\": syntax error")).Success)
                    Error(102, 1, 15, string.Format("Incorrect syntax near '{0}'.", m.Groups[1].Value));
                else
                    Error(50000, 1, 16, message.Replace("\r", "").Replace("\n", " "));
            }

            // T-SQL that SQLite does not take: N'' literals, GETDATE(), and TOP n, also inside each half of a
            // UNION and inside a subquery, becomes a subquery with LIMIT n.
            public static string Translate(string sql)
            {
                sql = Regex.Replace(sql, @"\bN'", "'");
                sql = Regex.Replace(sql, @"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", RegexOptions.IgnoreCase);
                Regex top = new Regex(@"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
                MatchCollection matches;
                while ((matches = top.Matches(sql)).Count > 0)
                {
                    Match last = matches[matches.Count - 1];
                    int end = last.Index + last.Length, depth = 0;
                    for (; end < sql.Length; end++)
                    {
                        char c = sql[end];
                        if (c == '\'') end = sql.IndexOf('\'', end + 1);
                        else if (c == '(') depth++;
                        else if (c == ')' && depth-- == 0) break;
                        else if (c == ';' || (depth == 0 && Regex.IsMatch(sql.Substring(end), @"^UNION\b", RegexOptions.IgnoreCase) && end > 0 && !char.IsLetterOrDigit(sql[end - 1]))) break;
                        if (end < 0) { end = sql.Length; break; }
                    }
                    string body = sql.Substring(last.Index + last.Length, end - last.Index - last.Length).TrimEnd();
                    sql = sql.Substring(0, last.Index) + "SELECT * FROM (SELECT " + body + " LIMIT " + last.Groups[1].Value + ") " + sql.Substring(end);
                }
                return sql;
            }

            enum Kind { Int, BigInt, Float, DateTime, Text, Binary }

            void WriteResult(SqliteDataReader reader, byte doneToken)
            {
                int count = reader.FieldCount;
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[count];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                Kind[] kinds = new Kind[count];
                bool[] plp = new bool[count];
                for (int i = 0; i < count; i++)
                {
                    kinds[i] = KindOf(reader.GetDataTypeName(i), reader.GetFieldType(i), rows, i);
                    foreach (object[] row in rows)
                    {
                        if (row[i] is DBNull) continue;
                        row[i] = ConvertValue(row[i], kinds[i]);
                        if ((row[i] is string && ((string)row[i]).Length > 4000) || (row[i] is byte[] && ((byte[])row[i]).Length > 8000)) plp[i] = true;
                    }
                }
                W(0x81); W16(count);
                for (int i = 0; i < count; i++)
                {
                    // Every column is flagged nullable regardless of any NOT NULL constraint,
                    // while SQL Server sets this flag from each column's own nullability.
                    W32(0); W16(0x0009); // user type; nullable, updatable
                    switch (kinds[i])
                    {
                        case Kind.Int: W(0x26, 4); break;
                        case Kind.BigInt: W(0x26, 8); break;
                        case Kind.Float: W(0x6D, 8); break;
                        case Kind.DateTime: W(0x6F, 8); break;
                        case Kind.Text: W(0xE7); W16(plp[i] ? 0xFFFF : 8000); W(Collation); break;
                        case Kind.Binary: W(0xA5); W16(plp[i] ? 0xFFFF : 8000); break;
                    }
                    BVarChar(reader.GetName(i));
                }
                foreach (object[] row in rows)
                {
                    W(0xD1);
                    for (int i = 0; i < count; i++) WriteValue(row[i], kinds[i], plp[i]);
                }
                Done(doneToken, 0x11, 0xC1, rows.Count);
            }

            static Kind KindOf(string declared, Type type, List<object[]> rows, int column)
            {
                declared = (declared ?? "").ToUpperInvariant();
                // Results come back in fewer types than SQL Server uses. DECIMAL, NUMERIC and
                // MONEY columns are sent as FLOAT, BIT as INT, all text as NVARCHAR and all binary
                // as VARBINARY. A client therefore reads double, int, string or byte[] where SQL
                // Server would give decimal or bool.
                if (declared.Contains("BIGINT")) return Kind.BigInt;
                if (declared.Contains("INT") || declared.Contains("BIT")) return Kind.Int;
                if (declared.Contains("DATE") || declared.Contains("TIME")) return Kind.DateTime;
                if (declared.Contains("CHAR") || declared.Contains("TEXT")) return Kind.Text;
                if (declared.Contains("FLOA") || declared.Contains("REAL") || declared.Contains("DOUB") || declared.Contains("DEC") || declared.Contains("NUM") || declared.Contains("MONEY")) return Kind.Float;
                if (declared.Contains("BINARY") || declared.Contains("BLOB")) return Kind.Binary;
                // An expression has no declared type: its values decide, as SQL Server types them.
                bool allInt = true, allDate = true, any = false;
                foreach (object[] row in rows)
                {
                    object v = row[column];
                    if (v is DBNull) continue;
                    any = true;
                    if (!(v is long) || (long)v > int.MaxValue || (long)v < int.MinValue) allInt = false;
                    if (!(v is string) || !Regex.IsMatch((string)v, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?$")) allDate = false;
                }
                if (any && allDate) return Kind.DateTime;
                if (type == typeof(long)) return allInt ? Kind.Int : Kind.BigInt;
                if (type == typeof(double)) return Kind.Float;
                if (type == typeof(byte[])) return Kind.Binary;
                return any && allInt ? Kind.Int : Kind.Text;
            }

            static object ConvertValue(object v, Kind kind)
            {
                switch (kind)
                {
                    case Kind.Int: return Convert.ToInt32(v, CultureInfo.InvariantCulture);
                    case Kind.BigInt: return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                    case Kind.Float: return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    case Kind.DateTime: return v is DateTime ? v : DateTime.Parse(v.ToString(), CultureInfo.InvariantCulture);
                    case Kind.Binary: return v is byte[] ? v : Encoding.UTF8.GetBytes(v.ToString());
                    default: return v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, CultureInfo.InvariantCulture);
                }
            }

            void WriteValue(object v, Kind kind, bool plp)
            {
                bool isNull = v is DBNull;
                switch (kind)
                {
                    case Kind.Int: if (isNull) W(0); else { W(4); W32((int)v); } break;
                    case Kind.BigInt: if (isNull) W(0); else { W(8); W64((long)v); } break;
                    case Kind.Float: if (isNull) W(0); else { W(8); W(BitConverter.GetBytes((double)v)); } break;
                    case Kind.DateTime:
                        if (isNull) { W(0); break; }
                        DateTime d = (DateTime)v;
                        W(8);
                        W32((d.Date - BaseDate).Days);
                        W32((long)Math.Round((d - d.Date).TotalMilliseconds * 0.3));
                        break;
                    default:
                        byte[] data = isNull ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                        if (!plp)
                        {
                            if (isNull) W16(0xFFFF); else { W16(data.Length); W(data); }
                        }
                        else if (isNull) W64(-1);
                        else
                        {
                            W64(data.Length);
                            if (data.Length > 0) { W32(data.Length); W(data); }
                            W32(0);
                        }
                        break;
                }
            }
            #endregion
        }
    }
}
