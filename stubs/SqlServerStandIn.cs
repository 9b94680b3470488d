// Stands in for SQL Server, which cannot be had here. It listens on 127.0.0.1:1433, speaks the part of
// TDS that SQLWorker makes System.Data.SqlClient send (PRELOGIN, LOGIN7, SQL batches, sp_executesql
// calls, transaction begin / commit / rollback) and hands each statement on to one SQLite file,
// turning the T-SQL that SQLWorker sends into SQLite. A failing statement answers with a TDS error.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using NetTopologySuite.IO;

namespace Stubs
{
    static class SqlServerStandIn
    {
        /// <summary>
        /// Every transaction gets this same descriptor, unlike SQL Server, which hands out a
        /// distinct descriptor for each transaction.
        /// </summary>
        static readonly byte[] Descriptor = { 1, 0, 0, 0, 0, 0, 0, 0 };

        public static Task Listen(string database)
        {
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            return Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client, database));
                }
            });
        }

        static void Serve(TcpClient client, string database)
        {
            using (client)
            using (var db = new SqliteConnection("Data Source=" + database))
            {
                db.Open();
                // Geography values are stored as WKT text and the SRID argument is ignored, unlike
                // SQL Server, where geography::STGeomFromText makes a spatial value that carries
                // its SRID.
                db.CreateFunction("STGeomFromText", (string wkt, long srid) => wkt == null ? null : new WKTReader().Read(wkt).AsText());
                var stream = client.GetStream();
                SqliteTransaction transaction = null;
                byte[] data;
                while ((data = ReadMessage(stream, out byte type)) != null)
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    byte done = type == 0x03 ? (byte)0xFE : (byte)0xFD;
                    try
                    {
                        switch (type)
                        {
                            case 0x12:
                                // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS
                                reply.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                                    16, 0, 0, 0, 0, 0, 2, 0, 0 });
                                break;
                            // The login record is not read, so any user name and password are
                            // accepted, unlike SQL Server, which checks them.
                            case 0x10:
                                EnvChange(reply, 1, Text("Solvolia"), Text("master"));
                                EnvChange(reply, 7, Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }), Bytes());
                                EnvChange(reply, 4, Text("4096"), Text("4096"));
                                Token(reply, 0xAD, new byte[] { 1, 0x74, 0, 0, 4 }.Concat(Text("stubs")).Concat(new byte[4]).ToArray());
                                Done(reply, done, 0, 0);
                                break;
                            case 0x01:
                                int headers = BitConverter.ToInt32(data, 0);
                                // Statements run through ExecuteNonQuery, so a query sends back
                                // only a row count and never its rows, unlike SQL Server, which
                                // returns result sets.
                                Done(reply, done, 0x10, Execute(db, transaction, Encoding.Unicode.GetString(data, headers, data.Length - headers), new()));
                                break;
                            case 0x03:
                                var parameters = ReadRpc(data, out string sql);
                                Done(reply, done, 0x10, Execute(db, transaction, sql, parameters));
                                break;
                            case 0x0E:
                                switch (BitConverter.ToUInt16(data, BitConverter.ToInt32(data, 0)))
                                {
                                    case 5:
                                        transaction = db.BeginTransaction();
                                        EnvChange(reply, 8, Bytes(Descriptor), Bytes());
                                        break;
                                    case 7:
                                        transaction.Commit();
                                        transaction = null;
                                        EnvChange(reply, 9, Bytes(), Bytes(Descriptor));
                                        break;
                                    case 8:
                                        transaction.Rollback();
                                        transaction = null;
                                        EnvChange(reply, 10, Bytes(), Bytes(Descriptor));
                                        break;
                                }
                                Done(reply, done, 0, 0);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        reply.BaseStream.SetLength(0);
                        var message = Encoding.Unicode.GetBytes(ex.Message);
                        // Every failure is reported as error 50000 with state 1 and class 16,
                        // whatever its cause, unlike SQL Server, which gives each error its own
                        // number.
                        Token(reply, 0xAA, BitConverter.GetBytes(50000).Concat(new byte[] { 1, 16 })
                            .Concat(BitConverter.GetBytes((ushort)ex.Message.Length)).Concat(message)
                            .Concat(Text("stubs")).Concat(Text("")).Concat(BitConverter.GetBytes(1)).ToArray());
                        Done(reply, done, 0x02, 0);
                    }
                    var body = ((MemoryStream)reply.BaseStream).ToArray();
                    int length = body.Length + 8;
                    // The whole reply goes out as a single packet, unlike SQL Server, which splits
                    // replies at the negotiated packet size.
                    stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
                    stream.Write(body);
                }
            }
        }

        /// <summary>Joins the packets of one message; null when the client has closed the connection.</summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        /// <summary>Reads an sp_executesql call: the statement, then the named parameters.</summary>
        static List<(string, object)> ReadRpc(byte[] data, out string sql)
        {
            int p = BitConverter.ToInt32(data, 0);
            int nameLength = BitConverter.ToUInt16(data, p);
            p += (nameLength == 0xFFFF ? 4 : 2 + nameLength * 2) + 2;
            var parameters = new List<(string, object)>();
            sql = null;
            while (p < data.Length)
            {
                string name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
                p += 1 + data[p] * 2 + 1;
                byte type = data[p++];
                object value;
                if (type == 0x26 || type == 0x68 || type == 0x6D)
                {
                    int length = data[p + 1];
                    p += 2;
                    value = length == 0 ? null : type == 0x26 ? BitConverter.ToInt64(data, p) : type == 0x68 ? data[p] != 0 : BitConverter.ToDouble(data, p);
                    p += length;
                }
                else if (type == 0xE7)
                {
                    bool plp = BitConverter.ToUInt16(data, p) == 0xFFFF;
                    p += 7;
                    value = plp ? ReadPlp(data, ref p) : ReadNVarchar(data, ref p);
                }
                else
                {
                    // Only bigint, bit, float and nvarchar parameters are read here, while SQL
                    // Server accepts many more types.
                    throw new NotSupportedException($"TDS type 0x{type:X2} is not served");
                }
                if (sql == null)
                    sql = (string)value;
                else if (name.Length > 0)
                    parameters.Add((name, value));
            }
            return parameters;
        }

        static string ReadNVarchar(byte[] data, ref int p)
        {
            int length = BitConverter.ToUInt16(data, p);
            p += 2;
            if (length == 0xFFFF)
                return null;
            p += length;
            return Encoding.Unicode.GetString(data, p - length, length);
        }

        static string ReadPlp(byte[] data, ref int p)
        {
            bool isNull = BitConverter.ToUInt64(data, p) == ulong.MaxValue;
            p += 8;
            if (isNull)
                return null;
            var text = new MemoryStream();
            int chunk;
            while ((chunk = BitConverter.ToInt32(data, p)) > 0)
            {
                text.Write(data, p + 4, chunk);
                p += 4 + chunk;
            }
            p += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }

        static int Execute(SqliteConnection db, SqliteTransaction transaction, string sql, List<(string, object)> parameters)
        {
            sql = Regex.Replace(sql,
                @"IF NOT EXISTS\s*\(\s*SELECT \* FROM INFORMATION_SCHEMA\.TABLES\s+WHERE TABLE_NAME = '(\w+)'\s*\)\s*BEGIN\b(.*?)\bEND;",
                m => TableExists(db, transaction, m.Groups[1].Value) ? "" : m.Groups[2].Value, RegexOptions.Singleline | RegexOptions.IgnoreCase);
            sql = sql.Replace("BIGINT IDENTITY(1,1)", "INTEGER").Replace("CREATE SPATIAL INDEX", "CREATE INDEX")
                .Replace("TRUNCATE TABLE", "DELETE FROM").Replace("geography::STGeomFromText", "STGeomFromText");
            if (string.IsNullOrWhiteSpace(sql))
                return 0;
            using (var command = new SqliteCommand(sql, db, transaction))
            {
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                return command.ExecuteNonQuery();
            }
        }

        static bool TableExists(SqliteConnection db, SqliteTransaction transaction, string table)
        {
            using (var command = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = @Name", db, transaction))
            {
                command.Parameters.AddWithValue("@Name", table);
                return (long)command.ExecuteScalar() > 0;
            }
        }

        static byte[] Text(string value) => new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();

        static byte[] Bytes(params byte[] value) => new[] { (byte)value.Length }.Concat(value).ToArray();

        static void Token(BinaryWriter reply, byte token, byte[] body)
        {
            reply.Write(token);
            reply.Write((ushort)body.Length);
            reply.Write(body);
        }

        static void EnvChange(BinaryWriter reply, byte type, byte[] newValue, byte[] oldValue) =>
            Token(reply, 0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());

        static void Done(BinaryWriter reply, byte token, ushort status, long count)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(count);
        }
    }
}
