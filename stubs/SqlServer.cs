// Stand-in for SQL Server: speaks just enough TDS on a free loopback port for SqlClient to log in and
// run batches, and runs each batch on SQLite in the file <database>.db of the working folder.
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ssms
{
    public class SqlServer
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        public SqlServer()
        {
            listener.Start();
            Start(() => { while (true) Start(Serve(listener.AcceptTcpClient())); });
        }

        public int Port => ((IPEndPoint) listener.LocalEndpoint).Port;

        private static void Start(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        private static ThreadStart Serve(TcpClient client) => () =>
        {
            DbConnection db = null;
            using (client)
            using (var stream = client.GetStream())
                try
                {
                    for (byte[] message; (message = Receive(stream)) != null;)
                    {
                        var reply = new BinaryWriter(new MemoryStream());
                        ushort status = 0;
                        if (message[0] == 0x12) // PRELOGIN: VERSION at 11 (6 bytes), ENCRYPTION at 17 (1 byte: not supported)
                            reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 9, 0, 0, 0, 0, 0, 2 });
                        else if (message[0] == 0x10) // LOGIN7: the database name's offset and length are at 68 and 70
                        {
                            // Unlike SQL Server, this stub checks no user name or password. It
                            // reads only the database name, which picks the SQLite file to open.
                            db = Open(Encoding.Unicode.GetString(message, 1 + BitConverter.ToUInt16(message, 69), BitConverter.ToUInt16(message, 71) * 2));
                            Token(reply, 0xAD, w =>
                            {
                                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                Write(w, "Ssms", false);
                                w.Write(new byte[] { 1, 0, 0, 0 });
                            });
                        }
                        else if (message[0] == 0x01) // SQL batch: ALL_HEADERS, then the text
                        {
                            var start = 1 + BitConverter.ToInt32(message, 1);
                            // The batch goes to SQLite as it is, so SQLite's dialect and error
                            // messages apply rather than SQL Server's.
                            status = Run(db, Encoding.Unicode.GetString(message, start, message.Length - start), reply);
                        }
                        if (message[0] != 0x12) Done(reply, status, 0);
                        Send(stream, ((MemoryStream) reply.BaseStream).ToArray());
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            db?.Dispose();
        };

        private static DbConnection Open(string database)
        {
            var db = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
            db.ConnectionString = "Data Source=" + database + ".db";
            db.Open();
            var attach = db.CreateCommand();
            attach.CommandText = "ATTACH DATABASE @file AS dbo";
            var file = attach.CreateParameter();
            file.ParameterName = "@file";
            file.Value = database + ".db";
            attach.Parameters.Add(file);
            attach.ExecuteNonQuery();
            return db;
        }

        // Writes a result set for each statement that returns rows; the final DONE's status: 0, or 2 for an error
        private static ushort Run(DbConnection db, string sql, BinaryWriter reply)
        {
            var command = db.CreateCommand();
            command.CommandText = sql;
            try
            {
                using (var reader = command.ExecuteReader())
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        reply.Write((byte) 0x81);
                        reply.Write((ushort) reader.FieldCount);
                        // Every column is declared as nullable NVARCHAR(4000), and each value is
                        // sent as invariant-culture text. Clients therefore get strings where SQL
                        // Server would send the column's own type.
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            // user type, flags (nullable), NVARCHAR(4000), collation
                            reply.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                            Write(reply, reader.GetName(i), false);
                        }
                        var rows = 0;
                        for (; reader.Read(); rows++)
                        {
                            reply.Write((byte) 0xD1);
                            for (var i = 0; i < reader.FieldCount; i++)
                                if (reader.IsDBNull(i)) reply.Write((ushort) 0xFFFF);
                                else Write(reply, Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture), true, 2);
                        }
                        Done(reply, 0x11, rows);
                    } while (reader.NextResult());
                return 0;
            }
            catch (DbException ex)
            {
                // Every failure is sent with the same fixed error number and severity, whatever
                // SQLite reported, while SQL Server gives each error its own number.
                Token(reply, 0xAA, w =>
                {
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    Write(w, ex.Message, true);
                    Write(w, "Ssms", false);
                    Write(w, "", false);
                    w.Write(1);
                });
                return 2;
            }
        }

        private static void Token(BinaryWriter reply, byte type, Action<BinaryWriter> write)
        {
            var token = new BinaryWriter(new MemoryStream());
            write(token);
            reply.Write(type);
            reply.Write((ushort) token.BaseStream.Length);
            reply.Write(((MemoryStream) token.BaseStream).ToArray());
        }

        // Writes UTF-16 text after its length in characters (times unit): one byte, or two where wide.
        private static void Write(BinaryWriter writer, string text, bool wide, int unit = 1)
        {
            if (wide) writer.Write((ushort) (text.Length * unit));
            else writer.Write((byte) text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter writer, ushort status, long rows)
        {
            writer.Write((byte) 0xFD);
            writer.Write(status);
            writer.Write((ushort) 0xC1);
            writer.Write(rows);
        }

        // A message: its type, then its packets' bodies (so payload offsets are one higher); null once the client has gone
        private static byte[] Receive(Stream stream)
        {
            var reader = new BinaryReader(stream);
            var message = new MemoryStream();
            for (var header = new byte[2]; (header[1] & 1) == 0;)
            {
                header = reader.ReadBytes(8);
                if (header.Length < 8) return null;
                if (message.Length == 0) message.WriteByte(header[0]);
                var body = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                message.Write(body, 0, body.Length);
            }
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] data)
        {
            for (var offset = 0; ; offset += 4088)
            {
                var length = Math.Min(4088, data.Length - offset);
                var last = offset + length == data.Length;
                stream.Write(new byte[] { 4, (byte) (last ? 1 : 0), (byte) ((length + 8) >> 8), (byte) (length + 8), 0, 0, 1, 0 }, 0, 8);
                stream.Write(data, offset, length);
                if (last) return;
            }
        }
    }
}
