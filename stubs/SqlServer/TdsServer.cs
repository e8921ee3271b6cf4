// Stand-in for SQL Server, which can't be had on this machine: a small TDS server on 127.0.0.1
// that System.Data.SqlClient logs in to as sa, and that runs the one statement the installer
// sends, EXEC sp_attach_db. Attaching checks that both files open and keeps them open; there is
// no database engine behind it, and any other statement is an error.
// Usage: SqlServer.exe <port> <sa password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
    public class TdsServer
    {
        const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, TabularResult = 0x04;
        const string Literal = @"'((?:[^']|'')*)'";
        static readonly Regex AttachDb = new Regex(@"^\s*EXEC\s+sp_attach_db\s+@dbname\s*=\s*" + Literal +
            @"\s*,\s*@filename1\s*=\s*" + Literal + @"\s*,\s*@filename2\s*=\s*" + Literal + @"\s*;?\s*$",
            RegexOptions.IgnoreCase);

        readonly TcpListener listener;
        readonly string saPassword;
        readonly Dictionary<string, FileStream[]> databases = new Dictionary<string, FileStream[]>(StringComparer.OrdinalIgnoreCase);

        public TdsServer(int port, string saPassword)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.saPassword = saPassword;
        }

        /// <summary>The port listened on; the one chosen by the system where 0 was given.</summary>
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("Listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    int type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == PreLogin)
                            Send(stream, PreLoginResponse());
                        else if (type == Login7)
                        {
                            byte[] error = Login(message);
                            if (error != null)
                            {
                                Send(stream, error);
                                return;
                            }
                            // Only the current database is reported, where SQL Server also sends
                            // ENVCHANGE tokens for language, collation and packet size, plus INFO
                            // messages.
                            Send(stream, LoginAck(ReadString(message, 68)));
                        }
                        else if (type == SqlBatch)
                            Send(stream, Batch(message));
                        else
                            Send(stream, Error(40517, 16, "Request type " + type + " is not supported by this server."));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>The ERROR that refuses this LOGIN7, or null where it is let in.</summary>
        byte[] Login(byte[] login)
        {
            string user = ReadString(login, 40);
            // The password comes with each byte's halves swapped and XORed with 0xA5.
            byte[] password = new byte[BitConverter.ToUInt16(login, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = login[BitConverter.ToUInt16(login, 44) + i] ^ 0xA5;
                password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            if (!string.Equals(user, "sa", StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(password) != saPassword)
                return Error(18456, 14, "Login failed for user '" + user + "'.");
            string database = ReadString(login, 68);
            lock (databases)
            {
                if (database != "" && !string.Equals(database, "master", StringComparison.OrdinalIgnoreCase) && !databases.ContainsKey(database))
                    return Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            }
            return null;
        }

        byte[] Batch(byte[] batch)
        {
            // The batch text follows the ALL_HEADERS block, whose first four bytes give its length.
            int headers = BitConverter.ToInt32(batch, 0);
            string sql = Encoding.Unicode.GetString(batch, headers, batch.Length - headers);
            Match attach = AttachDb.Match(sql);
            if (!attach.Success)
                return Error(40517, 16, "Statement not supported by this server: " + sql);
            string name = attach.Groups[1].Value.Replace("''", "'");
            lock (databases)
            {
                if (string.Equals(name, "master", StringComparison.OrdinalIgnoreCase) || databases.ContainsKey(name))
                    return Error(1801, 16, "Database '" + name + "' already exists. Choose a different database name.");
                FileStream[] files = new FileStream[2];
                // Exactly two files are attached, matching the pattern, whereas SQL Server's
                // sp_attach_db accepts @filename1 up to @filename16.
                for (int i = 0; i < files.Length; i++)
                {
                    string path = attach.Groups[i + 2].Value.Replace("''", "'");
                    try
                    {
                        files[i] = new FileStream(path.Replace('\\', Path.DirectorySeparatorChar), FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                    }
                    catch (Exception e)
                    {
                        if (i > 0) files[0].Dispose();
                        return Error(5120, 16, "Unable to open the physical file \"" + path + "\". Operating system error: " + e.Message);
                    }
                }
                databases.Add(name, files);
                Console.WriteLine("Attached database '" + name + "': " + files[0].Name + ", " + files[1].Name);
            }
            return Done(0);
        }

        static byte[] PreLoginResponse()
        {
            // Options VERSION, ENCRYPTION (2: not supported, so nothing is encrypted), INSTOPT and
            // MARS, each as token, offset and length, then the terminator and their data.
            byte[] data = { 15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 };
            byte[] tokens = { 0, 1, 2, 4 }, lengths = { 6, 1, 1, 1 };
            MemoryStream response = new MemoryStream();
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                response.Write(new byte[] { tokens[i], 0, (byte)offset, 0, lengths[i] }, 0, 5);
                offset += lengths[i];
            }
            response.WriteByte(0xFF);
            response.Write(data, 0, data.Length);
            return response.ToArray();
        }

        static byte[] LoginAck(string database)
        {
            if (database == "") database = "master";
            MemoryStream response = new MemoryStream();
            BinaryWriter w = new BinaryWriter(response);
            // ENVCHANGE: the current database.
            Token(w, 0xE3, body =>
            {
                body.Write((byte)1);
                BVarChar(body, database);
                BVarChar(body, "master");
            });
            // LOGINACK: SQL interface, TDS 7.4 (sent high byte first), program name and version.
            Token(w, 0xAD, body =>
            {
                body.Write(new byte[] { 1, 0x74, 0, 0, 0x04 });
                BVarChar(body, "SqlServer stand-in");
                body.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            w.Write(Done(0));
            return response.ToArray();
        }

        static byte[] Error(int number, byte severity, string message)
        {
            MemoryStream response = new MemoryStream();
            BinaryWriter w = new BinaryWriter(response);
            Token(w, 0xAA, body =>
            {
                body.Write(number);
                body.Write((byte)1);
                body.Write(severity);
                body.Write((ushort)message.Length);
                body.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(body, Environment.MachineName);
                BVarChar(body, "");
                // The line number is always 1, where SQL Server reports the line of the batch that
                // raised the error.
                body.Write(1);
            });
            w.Write(Done(2));
            return response.ToArray();
        }

        /// <summary>DONE with the given status (2 marks an error) and no row count.</summary>
        static byte[] Done(ushort status)
        {
            byte[] done = new byte[13];
            done[0] = 0xFD;
            BitConverter.GetBytes(status).CopyTo(done, 1);
            return done;
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            w.Write(token);
            w.Write((ushort)body.Length);
            w.Write(body.ToArray());
        }

        static void BVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>A LOGIN7 string, whose offset and length in characters stand at position.</summary>
        static string ReadString(byte[] login, int position)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, position), BitConverter.ToUInt16(login, position + 2) * 2);
        }

        /// <summary>The payloads of one message's packets joined, or null once the client has gone.</summary>
        static byte[] ReadMessage(Stream stream, out int type)
        {
            type = -1;
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header)) return null;
                byte[] payload = new byte[(header[2] << 8 | header[3]) - header.Length];
                if (!ReadFully(stream, payload)) return null;
                message.Write(payload, 0, payload.Length);
                type = header[0];
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        /// <summary>Sends a response in packets of at most 4096 bytes, the last marked end of message.</summary>
        static void Send(Stream stream, byte[] response)
        {
            const int payloadSize = 4096 - 8;
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(payloadSize, response.Length - offset);
                bool last = offset + length == response.Length;
                // Bytes 4 and 5, the SPID, are always 0 here, where SQL Server puts the session's
                // process id in every packet header it sends.
                stream.Write(new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(response, offset, length);
                offset += length;
            } while (offset < response.Length);
        }
    }
}
