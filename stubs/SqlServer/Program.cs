// A stand-in for SQL Server, for this machine only: it speaks as much TDS as the service's SqlClient uses
// (PRELOGIN without encryption, LOGIN7, and RPC calls of stored procedures with NVARCHAR parameters) and hands
// each call to the MariaDB procedure of the same name, sending back its rows as NVARCHAR columns.
// Usage: SqlServer PORT MARIADB_CONNECTION_STRING
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MySqlConnector;

namespace SqlServer
{
    public static class Program
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static string mariaDb;

        public static void Main(string[] args)
        {
            mariaDb = args[1];
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    // Message types other than PRELOGIN, LOGIN7 and RPC get no reply in this stub,
                    // while SQL Server also answers a SQL batch or an attention.
                    while ((message = Receive(stream, out type)) != null)
                    {
                        if (type == 0x12)
                        {
                            // VERSION 15.0.2000, ENCRYPTION 2 (not supported)
                            Send(stream, new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            // Any LOGIN7 is accepted here without reading its user name or
                            // password, unlike SQL Server, which checks them and refuses a wrong
                            // login with an ERROR token.
                            Send(stream, LoginAck());
                        }
                        else if (type == 0x03)
                        {
                            Send(stream, Call(message));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing procedure call ends here with the connection closed and nothing
                    // sent back, whereas SQL Server reports the error in an ERROR token and keeps
                    // the session open.
                    Console.Error.WriteLine(ex);
                }
            }
        }

        // Reads one message, of one or more packets; null when the client has gone.
        private static byte[] Receive(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, data))
                {
                    return null;
                }
                message.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        // Sends a tabular result in packets of PacketSize, the last one marked end of message.
        private static void Send(Stream stream, byte[] data)
        {
            int chunk = PacketSize - 8;
            for (int offset = 0, id = 1; ; offset += chunk, id++)
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + chunk >= data.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                if (last)
                {
                    return;
                }
            }
        }

        private static byte[] LoginAck()
        {
            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            byte[] name = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(10 + name.Length));
            writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
            writer.Write(name);
            writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            writer.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            writer.Write(Collation);
            writer.Write((byte)0);
            byte[] size = Encoding.Unicode.GetBytes(PacketSize.ToString(CultureInfo.InvariantCulture));
            writer.Write((byte)0xE3);
            writer.Write((ushort)(3 + 2 * size.Length));
            writer.Write((byte)4);
            for (int i = 0; i < 2; i++)
            {
                writer.Write((byte)(size.Length / 2));
                writer.Write(size);
            }
            Done(writer, 0xFD, 0, 0);
            return data.ToArray();
        }

        // Runs an RPC message's procedure in MariaDB: each result set goes back as COLMETADATA, ROWs and DONEINPROC.
        private static byte[] Call(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            int length = BitConverter.ToUInt16(message, pos);
            string procedure = Encoding.Unicode.GetString(message, pos + 2, length * 2);
            pos += 2 + length * 2 + 2;

            MemoryStream data = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(data);
            using (MySqlConnection connection = new MySqlConnection(mariaDb))
            using (MySqlCommand command = new MySqlCommand(procedure, connection))
            {
                command.CommandType = CommandType.StoredProcedure;
                while (pos < message.Length)
                {
                    string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                    // name, status byte, NVARCHAR type info (0xE7, max length, collation), then the value
                    pos += 1 + message[pos] * 2 + 1 + 8;
                    int size = BitConverter.ToUInt16(message, pos);
                    pos += 2;
                    command.Parameters.AddWithValue(name, size == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(message, pos, size));
                    pos += size == 0xFFFF ? 0 : size;
                }
                connection.Open();
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        writer.Write((byte)0x81);
                        writer.Write((ushort)reader.FieldCount);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // user type, flags (nullable), NVARCHAR(4000) with the collation, then the name
                            writer.Write(new byte[] { 0, 0, 0, 0, 0x01, 0x00, 0xE7, 0x40, 0x1F });
                            writer.Write(Collation);
                            writer.Write((byte)reader.GetName(i).Length);
                            writer.Write(Encoding.Unicode.GetBytes(reader.GetName(i)));
                        }
                        long rows = 0;
                        for (; reader.Read(); rows++)
                        {
                            writer.Write((byte)0xD1);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                // Each value goes out as NVARCHAR text, converted with the
                                // invariant culture, whatever its MariaDB type, while SQL Server
                                // describes and sends each column in its own type.
                                byte[] value = reader.IsDBNull(i) ? null : Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                writer.Write((ushort)(value == null ? 0xFFFF : value.Length));
                                writer.Write(value ?? new byte[0]);
                            }
                        }
                        Done(writer, 0xFF, 0x11, rows);
                    } while (reader.NextResult());
                }
            }
            writer.Write((byte)0x79);
            // The return status is always 0 here, not the procedure's RETURN value.
            writer.Write(0);
            Done(writer, 0xFE, 0, 0);
            return data.ToArray();
        }

        private static void Done(BinaryWriter writer, byte token, ushort status, long rows)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(rows);
        }
    }
}
