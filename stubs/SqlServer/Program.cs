// Stand-in for SQL Server, which can't be had here: a small TDS 7.4 listener on 127.0.0.1 that
// serves just what LogAccessor's SqlClient sends (login, the log tables' schema, bulk copy) for
// the tables of a schema file, and prints one line per row it receives. It stores nothing.
// Usage: mono SqlServer.exe <schema.sql> <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    internal class Column
    {
        public string Name;
        public byte Type;
        public int Length;
        public bool Identity;
    }

    internal static class Program
    {
        private const byte TYPE_INTN = 0x26, TYPE_GUID = 0x24, TYPE_DATETIMN = 0x6F, TYPE_NVARCHAR = 0xE7, TYPE_BIGVARBINARY = 0xA5;
        private const byte TOKEN_COLMETADATA = 0x81, TOKEN_ROW = 0xD1, TOKEN_DONE = 0xFD, TOKEN_DONEPROC = 0xFE;
        private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
        private const int PACKET_SIZE = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private const string CollationName = "SQL_Latin1_General_CP1_CI_AS";
        private static Dictionary<string, List<Column>> Tables;

        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe <schema.sql> <port>");
                return 1;
            }
            Tables = LoadSchema(File.ReadAllText(args[0]));
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in: {0} tables, listening on 127.0.0.1:{1}", Tables.Count, args[1]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Reads each CREATE TABLE of the schema file, one column a line.
        /// </summary>
        private static Dictionary<string, List<Column>> LoadSchema(string sql)
        {
            var tables = new Dictionary<string, List<Column>>(StringComparer.OrdinalIgnoreCase);
            foreach (Match table in Regex.Matches(sql, @"CREATE TABLE (?:dbo\.)?(\w+)\s*\((.*?)\n\s*\)", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                var columns = new List<Column>();
                // Only the types in the switch below are known here; a column of any other SQL
                // Server type, such as varchar or bit, stops start-up. The rest of the line is
                // read only for IDENTITY, so NOT NULL, keys and defaults are ignored.
                foreach (Match col in Regex.Matches(table.Groups[2].Value, @"^\s*(\w+)\s+(\w+)(?:\((\d+)\))?(.*)$", RegexOptions.Multiline))
                {
                    Column column = new Column { Name = col.Groups[1].Value, Identity = col.Groups[4].Value.ToUpperInvariant().Contains("IDENTITY") };
                    switch (col.Groups[2].Value.ToLowerInvariant())
                    {
                        case "smallint": column.Type = TYPE_INTN; column.Length = 2; break;
                        case "int": column.Type = TYPE_INTN; column.Length = 4; break;
                        case "bigint": column.Type = TYPE_INTN; column.Length = 8; break;
                        case "datetime": column.Type = TYPE_DATETIMN; column.Length = 8; break;
                        case "uniqueidentifier": column.Type = TYPE_GUID; column.Length = 16; break;
                        case "nvarchar": column.Type = TYPE_NVARCHAR; column.Length = 2 * int.Parse(col.Groups[3].Value); break;
                        default: throw new InvalidDataException("Unsupported type in " + col.Value);
                    }
                    columns.Add(column);
                }
                tables[table.Groups[1].Value] = columns;
            }
            return tables;
        }

        private static void Serve(TcpClient client)
        {
            string bulkTable = null;
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] payload;
                    while (ReadMessage(stream, out type, out payload))
                    {
                        Response response = new Response();
                        switch (type)
                        {
                            case 0x12: PreLogin(response); break;
                            // The login is accepted whatever user name and password it carries,
                            // unlike SQL Server, which rejects a wrong login.
                            case 0x10: Login(response, payload); break;
                            case 0x01: bulkTable = Batch(response, payload, bulkTable); break;
                            case 0x07: BulkLoad(response, payload, bulkTable); break;
                            case 0x06: response.Done(TOKEN_DONE, DONE_ATTN, 0); break;
                            // Any other message, such as a remote procedure call, gets an empty
                            // DONE and is not carried out, whereas SQL Server would run it.
                            default: response.Done(TOKEN_DONE, 0, 0); break;
                        }
                        response.Send(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("connection ended: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads one message, joining its packets; false when the client has closed the connection.
        /// </summary>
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
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, data))
                {
                    payload = null;
                    return false;
                }
                message.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            payload = message.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static void PreLogin(Response response)
        {
            // options VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, each as
            // token, offset and length, then their data after the terminator
            byte[][] options = { new byte[] { 11, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                response.Byte((byte)i);
                response.BigEndian16(offset);
                response.BigEndian16(options[i].Length);
                offset += options[i].Length;
            }
            response.Byte(0xFF);
            foreach (byte[] option in options)
            {
                response.Bytes(option);
            }
        }

        private static void Login(Response response, byte[] login)
        {
            int ibDatabase = BitConverter.ToUInt16(login, 68), cchDatabase = BitConverter.ToUInt16(login, 70);
            // The database name is sent back without checking that it exists, whereas SQL Server
            // refuses a login to a database it does not have.
            string database = cchDatabase > 0 ? Encoding.Unicode.GetString(login, ibDatabase, 2 * cchDatabase) : "master";

            Response ack = new Response();
            ack.Byte(1);
            ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("SQL Server stand-in");
            ack.Bytes(new byte[] { 11, 0, 0, 0 });
            response.Token(0xAD, ack);
            response.EnvChange(1, database);
            // The packet size asked for in the login is ignored and 4096 is always announced,
            // whereas SQL Server agrees to the client's size within its limits.
            response.EnvChange(4, PACKET_SIZE.ToString());
            response.Done(TOKEN_DONE, 0, 0);
        }

        private static string Batch(Response response, byte[] payload, string bulkTable)
        {
            int headersLength = BitConverter.ToInt32(payload, 0);
            string sql = Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength);
            Match select = Regex.Match(sql, @"SET FMTONLY ON\s*;?\s*select \* from (?:dbo\.)?\[?(\w+)\]?", RegexOptions.IgnoreCase);
            Match insert = Regex.Match(sql, @"^\s*insert bulk (?:dbo\.)?\[?(\w+)\]?", RegexOptions.IgnoreCase);
            List<Column> columns = null;
            if (select.Success && !Tables.TryGetValue(select.Groups[1].Value, out columns))
            {
                response.Error(208, "Invalid object name '" + select.Groups[1].Value + "'.");
                response.Done(TOKEN_DONE, DONE_ERROR, 0);
            }
            else if (select.Success && sql.Contains("sp_tablecollations"))
            {
                // SqlBulkCopy's look-up: @@trancount, the table's columns, then their collations
                response.ColMetadata(new[] { new Column { Name = "", Type = TYPE_INTN, Length = 4 } });
                // @@trancount is always reported as 0, whatever transactions the connection has
                // open.
                response.Byte(TOKEN_ROW);
                response.Value(TYPE_INTN, BitConverter.GetBytes(0));
                response.Done(TOKEN_DONE, DONE_MORE | DONE_COUNT, 1);
                response.ColMetadata(columns);
                response.Done(TOKEN_DONE, DONE_MORE, 0);
                response.ColMetadata(new[] {
                    new Column { Name = "colid", Type = TYPE_INTN, Length = 4 },
                    new Column { Name = "name", Type = TYPE_NVARCHAR, Length = 256 },
                    new Column { Name = "tds_collation_100", Type = TYPE_BIGVARBINARY, Length = 5 },
                    new Column { Name = "collation_name", Type = TYPE_NVARCHAR, Length = 256 } });
                for (int i = 0; i < columns.Count; i++)
                {
                    // Every nvarchar column gets the same fixed collation, whatever the schema
                    // declares, and every other column gets NULL, unlike SQL Server, which reports
                    // each column's own collation.
                    bool text = columns[i].Type == TYPE_NVARCHAR;
                    response.Byte(TOKEN_ROW);
                    response.Value(TYPE_INTN, BitConverter.GetBytes(i + 1));
                    response.Value(TYPE_NVARCHAR, Encoding.Unicode.GetBytes(columns[i].Name));
                    response.Value(TYPE_BIGVARBINARY, text ? Collation : null);
                    response.Value(TYPE_NVARCHAR, text ? Encoding.Unicode.GetBytes(CollationName) : null);
                }
                response.Done(TOKEN_DONEPROC, DONE_COUNT, columns.Count);
                response.Done(TOKEN_DONE, 0, 0);
            }
            else if (select.Success)
            {
                response.ColMetadata(columns);
                response.Done(TOKEN_DONE, 0, 0);
            }
            else
            {
                // A batch that is neither of the recognised queries is not run; it gets an empty
                // DONE, and only an insert bulk changes state by remembering its table. SQL Server
                // would execute such a batch or report an error.
                if (insert.Success)
                {
                    bulkTable = insert.Groups[1].Value;
                }
                response.Done(TOKEN_DONE, 0, 0);
            }
            return bulkTable;
        }

        /// <summary>
        /// Reads the column metadata and rows of a bulk load, and prints each row.
        /// </summary>
        private static void BulkLoad(Response response, byte[] payload, string table)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(payload));
            var columns = new List<Column>();
            int rows = 0;
            for (byte token = reader.ReadByte(); token != TOKEN_DONE; token = reader.ReadByte())
            {
                if (token == TOKEN_COLMETADATA)
                {
                    for (int count = reader.ReadUInt16(); columns.Count < count; )
                    {
                        reader.ReadBytes(6); // user type, flags
                        Column column = new Column { Type = reader.ReadByte() };
                        column.Length = HasShortLength(column.Type) ? reader.ReadUInt16() : reader.ReadByte();
                        if (column.Type == TYPE_NVARCHAR)
                        {
                            reader.ReadBytes(Collation.Length);
                        }
                        column.Name = Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadByte()));
                        columns.Add(column);
                    }
                }
                else if (token == TOKEN_ROW)
                {
                    // Rows are only printed and never checked against the schema, so a NULL for a
                    // column declared NOT NULL passes, where SQL Server would refuse the load.
                    var values = columns.Select(c => c.Name + "=" + ReadValue(reader, c.Type));
                    Console.WriteLine("{0}: {1}", table, String.Join(", ", values.ToArray()));
                    rows++;
                }
                else
                {
                    throw new InvalidDataException("Unexpected token in bulk load: " + token);
                }
            }
            response.Done(TOKEN_DONE, DONE_COUNT, rows);
        }

        private static bool HasShortLength(byte type)
        {
            return type == TYPE_NVARCHAR || type == TYPE_BIGVARBINARY;
        }

        private static string ReadValue(BinaryReader reader, byte type)
        {
            int length = HasShortLength(type) ? reader.ReadUInt16() : reader.ReadByte();
            if ((HasShortLength(type) && length == 0xFFFF) || (!HasShortLength(type) && length == 0))
            {
                return "NULL";
            }
            byte[] value = reader.ReadBytes(length);
            switch (type)
            {
                case TYPE_INTN:
                    return length == 2 ? BitConverter.ToInt16(value, 0).ToString() : length == 4 ? BitConverter.ToInt32(value, 0).ToString() : BitConverter.ToInt64(value, 0).ToString();
                case TYPE_DATETIMN:
                    DateTime day = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(value, 0));
                    return day.AddMilliseconds(Math.Round(BitConverter.ToUInt32(value, 4) * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss");
                case TYPE_GUID:
                    return new Guid(value).ToString();
                case TYPE_NVARCHAR:
                    return Encoding.Unicode.GetString(value);
                default:
                    throw new InvalidDataException("Unsupported type in bulk load: " + type);
            }
        }

        /// <summary>
        /// A tabular response (packet type 4) being built.
        /// </summary>
        private class Response
        {
            private readonly MemoryStream m_Data = new MemoryStream();

            public void Byte(byte value) { m_Data.WriteByte(value); }
            public void Bytes(byte[] value) { m_Data.Write(value, 0, value.Length); }
            public void UInt16(int value) { Bytes(BitConverter.GetBytes((ushort)value)); }
            public void BigEndian16(int value) { Byte((byte)(value >> 8)); Byte((byte)value); }

            public void BVarChar(string value)
            {
                Byte((byte)value.Length);
                Bytes(Encoding.Unicode.GetBytes(value));
            }

            public void Token(byte token, Response body)
            {
                Byte(token);
                UInt16((int)body.m_Data.Length);
                Bytes(body.m_Data.ToArray());
            }

            public void EnvChange(byte type, string value)
            {
                Response body = new Response();
                body.Byte(type);
                body.BVarChar(value);
                body.BVarChar("");
                Token(0xE3, body);
            }

            public void Error(int number, string message)
            {
                Response body = new Response();
                body.Bytes(BitConverter.GetBytes(number));
                body.Byte(1); // state
                body.Byte(16); // class
                body.UInt16(message.Length);
                body.Bytes(Encoding.Unicode.GetBytes(message));
                body.BVarChar("");
                body.BVarChar("");
                body.Bytes(BitConverter.GetBytes(1)); // line
                Token(0xAA, body);
            }

            public void Done(byte token, int status, long rowCount)
            {
                Byte(token);
                UInt16(status);
                UInt16(0);
                Bytes(BitConverter.GetBytes(rowCount));
            }

            public void ColMetadata(IList<Column> columns)
            {
                Byte(TOKEN_COLMETADATA);
                UInt16(columns.Count);
                foreach (Column column in columns)
                {
                    Bytes(new byte[4]); // user type
                    // Each column that is not IDENTITY is flagged nullable, even one declared NOT
                    // NULL, unlike SQL Server, which reports the declared nullability.
                    UInt16(column.Identity ? 0x10 : 0x09);
                    Byte(column.Type);
                    if (HasShortLength(column.Type))
                    {
                        UInt16(column.Length);
                    }
                    else
                    {
                        Byte((byte)column.Length);
                    }
                    if (column.Type == TYPE_NVARCHAR)
                    {
                        Bytes(Collation);
                    }
                    BVarChar(column.Name);
                }
            }

            /// <summary>
            /// One value of a ROW: its length, then its bytes; null for NULL.
            /// </summary>
            public void Value(byte type, byte[] value)
            {
                if (HasShortLength(type))
                {
                    UInt16(value == null ? 0xFFFF : value.Length);
                }
                else
                {
                    Byte((byte)(value == null ? 0 : value.Length));
                }
                if (value != null)
                {
                    Bytes(value);
                }
            }

            /// <summary>
            /// Sends the response in packets of at most PACKET_SIZE bytes.
            /// </summary>
            public void Send(Stream stream)
            {
                byte[] data = m_Data.ToArray();
                byte packetId = 1;
                int offset = 0;
                do
                {
                    int length = Math.Min(PACKET_SIZE - 8, data.Length - offset);
                    bool last = offset + length == data.Length;
                    byte[] packet = new byte[8 + length];
                    packet[0] = 4;
                    packet[1] = (byte)(last ? 1 : 0);
                    packet[2] = (byte)(packet.Length >> 8);
                    packet[3] = (byte)packet.Length;
                    packet[6] = packetId++;
                    Array.Copy(data, offset, packet, 8, length);
                    stream.Write(packet, 0, packet.Length);
                    offset += length;
                } while (offset < data.Length);
                stream.Flush();
            }
        }
    }
}
