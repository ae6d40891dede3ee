// Stand-in for SQL Server: no SQL Server runs here, so this loopback server speaks just enough TDS
// (MS-TDS) for System.Data.SqlClient and runs each statement on a SQLite database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Answers PRELOGIN with encryption not supported and LOGIN7 without checking credentials, then
    /// runs SQL batches and sp_executesql RPCs on SQLite, each connection on its own SQLite
    /// connection, after rewriting the T-SQL forms that ZALVATIA.Data.Core sends.
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private static readonly Regex ExecForm = new Regex(@"^\s*EXEC\s+(?:\[[^\]]*\]\.)*\[([^\]]*)\]\s+'((?:[^']|'')*)'\s*,\s*'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex PagingForm = new Regex(@"OFFSET\s+(\S+)\s+ROWS\s+FETCH\s+NEXT\s+(\S+)\s+ROWS\s+ONLY", RegexOptions.IgnoreCase);
        private static readonly Regex DateForm = new Regex(@"CONVERT\(DATETIME,'(\d\d)/(\d\d)/(\d{4})',103\)", RegexOptions.IgnoreCase);
        // String literals are matched only to be left as they are.
        private static readonly Regex Tokens = new Regex(@"'(?:[^']|'')*'|\+|@@?\w+|\[[^\]]*\]\.(?=\[)|SCOPE_IDENTITY\(\)", RegexOptions.IgnoreCase);
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        private readonly string _sqliteConnectionString;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        /// <summary>
        /// Starts listening on 127.0.0.1 at port (0 picks a free one).
        /// </summary>
        public TdsServer(string sqliteConnectionString, int port = 0)
        {
            _sqliteConnectionString = sqliteConnectionString;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public int Port { get; }

        public string ConnectionString => $"Data Source=127.0.0.1,{Port};User ID=sa;Password=stand-in;Encrypt=false";

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
                _clients.ForEach(c => c.Dispose());
        }

        private async Task AcceptAsync()
        {
            try
            {
                while (true)
                {
                    TcpClient client = await _listener.AcceptTcpClientAsync();
                    lock (_clients)
                        _clients.Add(client);
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using SqliteConnection db = new SqliteConnection(_sqliteConnectionString);
                db.Open();
                NetworkStream stream = client.GetStream();
                while (ReadMessage(stream, out byte type, out byte[] payload))
                {
                    byte[] reply = type switch
                    {
                        0x12 => PreLogin(),
                        0x10 => Write(w => { LoginAck(w); Done(w, 0, 0); }),
                        0x01 => Run(db, Encoding.Unicode.GetString(payload, BitConverter.ToInt32(payload, 0), payload.Length - BitConverter.ToInt32(payload, 0)), new List<(string, object)>()),
                        0x03 => Rpc(db, payload),
                        _ => Write(w => Done(w, 0x20, 0)), // attention: acknowledged
                    };
                    Send(stream, reply);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                client.Dispose();
            }
        }

        #region packets
        private static bool ReadMessage(Stream stream, out byte type, out byte[] payload)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                {
                    payload = null;
                    return false;
                }
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, data))
                {
                    payload = null;
                    return false;
                }
                message.Write(data);
            } while ((header[1] & 0x01) == 0);
            payload = message.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Sends a tabular result in packets of at most 4096 bytes.
        /// </summary>
        private static void Send(Stream stream, byte[] reply)
        {
            // The packet size the client asks for at login is ignored, and 4096 is always used;
            // SQL Server sends packets of the size agreed at login.
            const int size = 4096 - 8;
            byte id = 1;
            for (int offset = 0; offset == 0 || offset < reply.Length; offset += size)
            {
                int length = Math.Min(size, reply.Length - offset);
                bool last = offset + length >= reply.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
                stream.Write(reply, offset, length);
            }
        }
        #endregion

        #region login
        private static byte[] PreLogin()
        {
            // VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte: not supported), terminator.
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
        }

        private static void LoginAck(BinaryWriter w)
        {
            // Database, then the default collation (Latin1_General, code page 1252), which SqlClient
            // uses for string parameters.
            Token(w, 0xE3, b => { b.Write((byte)1); BVarchar(b, "master"); BVarchar(b, "master"); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); b.Write((byte)0); });
            Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarchar(b, "SQL Server stand-in"); b.Write(new byte[] { 16, 0, 0, 0 }); });
        }
        #endregion

        #region requests
        /// <summary>
        /// sp_executesql: the statement, the declaration of the parameters (not needed), then the
        /// parameters by name.
        /// </summary>
        private static byte[] Rpc(SqliteConnection db, byte[] payload)
        {
            int pos = BitConverter.ToInt32(payload, 0);
            int nameLength = BitConverter.ToUInt16(payload, pos);
            // The procedure name or ID is skipped, so every RPC runs as sp_executesql here, and
            // the option flags after it are ignored; SQL Server runs the procedure that the
            // request names.
            pos += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            List<(string Name, object Value)> parameters = new List<(string, object)>();
            while (pos < payload.Length)
            {
                string name = Encoding.Unicode.GetString(payload, pos + 1, payload[pos] * 2);
                // The status byte of each parameter is skipped, so output parameters are never
                // returned, unlike on SQL Server.
                pos += 1 + payload[pos] * 2 + 1;
                parameters.Add((name, ReadValue(payload, ref pos)));
            }
            return Run(db, (string)parameters[0].Value, parameters.Skip(2).ToList());
        }

        private static object ReadValue(byte[] p, ref int pos)
        {
            byte type = p[pos++];
            int length;
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                case 0x6F: // DATETIMN
                    length = p[pos + 1];
                    pos += 2 + length;
                    if (length == 0)
                        return DBNull.Value;
                    int at = pos - length;
                    return type switch
                    {
                        0x68 => p[at] != 0,
                        0x6D => length == 4 ? BitConverter.ToSingle(p, at) : BitConverter.ToDouble(p, at),
                        0x6F => BaseDate.AddDays(BitConverter.ToInt32(p, at)).AddTicks(BitConverter.ToUInt32(p, at + 4) * TimeSpan.TicksPerSecond / 300),
                        _ => length switch { 1 => p[at], 2 => BitConverter.ToInt16(p, at), 4 => BitConverter.ToInt32(p, at), _ => (object)BitConverter.ToInt64(p, at) },
                    };
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    byte scale = p[pos + 2];
                    length = p[pos + 3];
                    pos += 4 + length;
                    if (length == 0)
                        return DBNull.Value;
                    byte[] magnitude = new byte[16];
                    Array.Copy(p, pos - length + 1, magnitude, 0, length - 1);
                    return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), p[pos - length] == 0, scale);
                case 0x63: // NTEXT: long length, collation, long length of the value
                    length = BitConverter.ToInt32(p, pos + 9);
                    pos += 13 + Math.Max(length, 0);
                    return length < 0 ? DBNull.Value : Encoding.Unicode.GetString(p, pos - length, length);
                case 0xE7: // NVARCHAR
                    bool plp = BitConverter.ToUInt16(p, pos) == 0xFFFF;
                    pos += 7;
                    if (!plp)
                    {
                        length = BitConverter.ToUInt16(p, pos);
                        pos += 2;
                        if (length == 0xFFFF)
                            return DBNull.Value;
                        pos += length;
                        return Encoding.Unicode.GetString(p, pos - length, length);
                    }
                    if (BitConverter.ToUInt64(p, pos) == ulong.MaxValue)
                    {
                        pos += 8;
                        return DBNull.Value;
                    }
                    MemoryStream chunks = new MemoryStream();
                    for (pos += 8; (length = BitConverter.ToInt32(p, pos)) != 0; pos += 4 + length)
                        chunks.Write(p, pos + 4, length);
                    pos += 4;
                    return Encoding.Unicode.GetString(chunks.ToArray());
                default:
                    // A parameter of any other type ends the whole connection here, while SQL
                    // Server accepts such parameters.
                    throw new NotSupportedException($"TDS type 0x{type:X2} is not served by the stand-in.");
            }
        }

        /// <summary>
        /// Runs the statement on SQLite and answers each result set with COLMETADATA, ROW and DONE,
        /// and a SQLite error with an ERROR token after the result sets before it.
        /// </summary>
        private static byte[] Run(SqliteConnection db, string sql, List<(string Name, object Value)> parameters)
        {
            MemoryStream results = new MemoryStream();
            BinaryWriter w = new BinaryWriter(results);
            try
            {
                using SqliteCommand cmd = db.CreateCommand();
                Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach ((string name, object value) in parameters)
                {
                    names[name] = "@p" + names.Count;
                    cmd.Parameters.AddWithValue(names[name], value);
                }
                cmd.CommandText = Rewrite(sql, names);
                using SqliteDataReader reader = cmd.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0)
                        ResultSet(w, reader);
                } while (reader.NextResult());
                // The batch ends with a single DONE carrying SQLite's total of affected rows,
                // where SQL Server sends a DONE for each statement.
                Done(w, reader.RecordsAffected < 0 ? 0 : 0x10, Math.Max(reader.RecordsAffected, 0));
                return results.ToArray();
            }
            catch (Exception ex)
            {
                // The result sets before the failing statement go first, as SQL Server sends them.
                Token(w, 0xAA, b => { b.Write(50000); b.Write((byte)1); b.Write((byte)16); b.Write((ushort)ex.Message.Length); b.Write(Encoding.Unicode.GetBytes(ex.Message)); BVarchar(b, "stand-in"); BVarchar(b, ""); b.Write(1); });
                Done(w, 0x02, 0);
                return results.ToArray();
            }
        }

        /// <summary>
        /// The T-SQL forms ZALVATIA.Data.Core sends, in SQLite's terms: EXEC [schema].[name] 'where',
        /// 'order' selects from the table or view of that name; OFFSET/FETCH becomes LIMIT/OFFSET;
        /// CONVERT(DATETIME,'dd/MM/yyyy',103) is that date as SQLite holds a DateTime;
        /// + concatenates strings; SCOPE_IDENTITY() is last_insert_rowid(); the schema prefix goes;
        /// parameters get names SQLite accepts (SqlClient's may begin with @@).
        /// </summary>
        private static string Rewrite(string sql, IDictionary<string, string> names)
        {
            Match exec = ExecForm.Match(sql);
            if (exec.Success)
            {
                string where = exec.Groups[2].Value.Replace("''", "'"), order = exec.Groups[3].Value.Replace("''", "'");
                sql = $"SELECT * FROM [{exec.Groups[1].Value}]" + (where.Length > 0 ? " WHERE " + where : "") + (order.Length > 0 ? " ORDER BY " + order : "");
            }
            sql = PagingForm.Replace(sql, "LIMIT $2 OFFSET $1");
            sql = DateForm.Replace(sql, "'$3-$2-$1 00:00:00'");
            // A + becomes || even between numbers, so 1 + 2 gives the text '12' here, where T-SQL
            // adds the numbers to 3.
            return Tokens.Replace(sql, m => m.Value[0] switch
            {
                '\'' => m.Value,
                '+' => "||",
                '@' => names.TryGetValue(m.Value, out string name) ? name : m.Value,
                '[' => "",
                _ => "last_insert_rowid()",
            });
        }
        #endregion

        #region tokens
        private enum Kind { Int, BigInt, Bit, DateTime, Decimal, Float, NVarChar }

        private static Kind KindOf(string declaredType)
        {
            // Any declared type not listed, such as VARCHAR, is sent as nvarchar text; SQL Server
            // sends each column's own type.
            return declaredType.Split('(')[0].Trim().ToUpperInvariant() switch
            {
                "INT" or "INTEGER" => Kind.Int,
                "BIGINT" => Kind.BigInt,
                "BIT" => Kind.Bit,
                "DATETIME" => Kind.DateTime,
                "DECIMAL" or "NUMERIC" => Kind.Decimal,
                "REAL" or "FLOAT" => Kind.Float,
                _ => Kind.NVarChar,
            };
        }

        private static void ResultSet(BinaryWriter w, SqliteDataReader reader)
        {
            Kind[] kinds = Enumerable.Range(0, reader.FieldCount).Select(i => KindOf(reader.GetDataTypeName(i))).ToArray();
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
                rows.Add(kinds.Select((kind, i) => reader.IsDBNull(i) ? DBNull.Value : kind switch
                {
                    Kind.Int => reader.GetInt32(i),
                    Kind.BigInt => reader.GetInt64(i),
                    Kind.Bit => reader.GetBoolean(i),
                    Kind.DateTime => reader.GetDateTime(i),
                    Kind.Decimal => reader.GetDecimal(i),
                    Kind.Float => reader.GetDouble(i),
                    _ => (object)reader.GetString(i),
                }).ToArray());
            // A decimal column goes with the largest scale of its values.
            byte[] scales = kinds.Select((kind, i) => (byte)rows.Select(r => r[i] is decimal d ? d.Scale : 0).DefaultIfEmpty(0).Max()).ToArray();

            w.Write((byte)0x81);
            w.Write((ushort)kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0005); // nullable, read/write
                switch (kinds[i])
                {
                    case Kind.Int: w.Write(new byte[] { 0x26, 4 }); break;
                    case Kind.BigInt: w.Write(new byte[] { 0x26, 8 }); break;
                    case Kind.Bit: w.Write(new byte[] { 0x68, 1 }); break;
                    case Kind.DateTime: w.Write(new byte[] { 0x6F, 8 }); break;
                    case Kind.Decimal: w.Write(new byte[] { 0x6A, 17, 38, scales[i] }); break;
                    case Kind.Float: w.Write(new byte[] { 0x6D, 8 }); break;
                    default: w.Write(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                }
                BVarchar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < kinds.Length; i++)
                    WriteValue(w, kinds[i], scales[i], row[i]);
            }
            Done(w, 0x11, rows.Count); // more, count
        }

        private static void WriteValue(BinaryWriter w, Kind kind, byte scale, object value)
        {
            if (value is DBNull)
            {
                if (kind == Kind.NVarChar)
                    w.Write(ulong.MaxValue);
                else
                    w.Write((byte)0);
                return;
            }
            switch (value)
            {
                case int i: w.Write((byte)4); w.Write(i); break;
                case long l: w.Write((byte)8); w.Write(l); break;
                case bool b: w.Write((byte)1); w.Write(b); break;
                case double d: w.Write((byte)8); w.Write(d); break;
                case DateTime t:
                    w.Write((byte)8);
                    w.Write((t.Date - BaseDate).Days);
                    w.Write((uint)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                case decimal m:
                    int[] bits = decimal.GetBits(m);
                    BigInteger unscaled = ((BigInteger)(uint)bits[2] << 64 | (BigInteger)(uint)bits[1] << 32 | (uint)bits[0]) * BigInteger.Pow(10, scale - m.Scale);
                    byte[] magnitude = new byte[16];
                    unscaled.ToByteArray(true).CopyTo(magnitude, 0);
                    w.Write((byte)17);
                    w.Write((byte)(m < 0 ? 0 : 1));
                    w.Write(magnitude);
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes((string)value);
                    w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        w.Write(text.Length);
                        w.Write(text);
                    }
                    w.Write(0);
                    break;
            }
        }

        private static void Done(BinaryWriter w, int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
        {
            byte[] data = Write(body);
            w.Write(type);
            w.Write((ushort)data.Length);
            w.Write(data);
        }

        private static void BVarchar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static byte[] Write(Action<BinaryWriter> body)
        {
            MemoryStream stream = new MemoryStream();
            body(new BinaryWriter(stream));
            return stream.ToArray();
        }
        #endregion
    }
}
