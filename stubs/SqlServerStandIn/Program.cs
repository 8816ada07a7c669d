// Stand-in for SQL Server, which does not run on these machines. It is not part of the service.
// It speaks just enough TDS for System.Data.SqlClient to log in and send SQL batches: it checks
// one login, its password and the databases it holds, writes every batch to standard output as
// one line (time, database, text) and answers it as done. It executes nothing and returns no
// data; a batch that starts with "exec" takes the optional delay, standing for a long procedure.
//
// Usage: SqlServerStandIn PORT LOGIN PASSWORD DATABASE[,DATABASE...] [DELAY_SECONDS]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static string _login;
        static string _password;
        static string[] _databases;
        static int _delaySeconds;

        static void Main(string[] args)
        {
            _login = args[1];
            _password = args[2];
            _databases = args[3].Split(',');
            _delaySeconds = args.Length > 4 ? int.Parse(args[4]) : 0;

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:{0}", args[0]);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string database = null;
                byte type;
                byte[] message;

                try
                {
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION and ENCRYPTION (0x02, not supported), so no TLS.
                            Send(stream, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
                        }
                        else if (type == 0x10)
                        {
                            database = Login(stream, message);
                            if (database == null) return;
                        }
                        else if (type == 0x01)
                        {
                            int headersLength = BitConverter.ToInt32(message, 0);
                            string text = Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength);
                            Console.WriteLine("{0:HH:mm:ss.fff} {1} {2}", DateTime.Now, database, text);
                            if (text.StartsWith("exec", StringComparison.OrdinalIgnoreCase)) Thread.Sleep(_delaySeconds * 1000);
                            Send(stream, Done(0));
                        }
                        else
                        {
                            // A message of any other type is neither written out nor acted on here
                            // and gets a bare done, whereas SQL Server acts on it.
                            Send(stream, Done(0));
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>
        /// Checks a LOGIN7 message and answers it; returns the database, or null when the login
        /// failed and the connection is to be closed.
        /// </summary>
        static string Login(NetworkStream stream, byte[] login)
        {
            string user = LoginText(login, 40);
            byte[] password = Encoding.Unicode.GetBytes(LoginText(login, 44));
            for (int i = 0; i < password.Length; i++)
            {
                int b = password[i] ^ 0xA5;
                password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            string database = LoginText(login, 68);

            if (user != _login || Encoding.Unicode.GetString(password) != _password)
            {
                Send(stream, Concat(Error(18456, 14, String.Format("Login failed for user '{0}'.", user)), Done(0x0002)));
                return null;
            }
            if (!_databases.Contains(database))
            {
                Send(stream, Concat(Error(4060, 11, String.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database)), Done(0x0002)));
                return null;
            }

            byte[] envChange = Concat(new byte[] { 0x01 }, BVarChar(database), new byte[] { 0 });
            byte[] loginAck = Concat(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 }, BVarChar("SqlServerStandIn"), new byte[] { 1, 0, 0, 0 });
            // After a login only the database change is reported, while SQL Server also reports
            // other environment changes, such as the packet size and the collation.
            Send(stream, Concat(Token(0xE3, envChange), Token(0xAD, loginAck), Done(0)));
            return database;
        }

        static string LoginText(byte[] login, int position)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, position), 2 * BitConverter.ToUInt16(login, position + 2));
        }

        static byte[] ReadMessage(NetworkStream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8)) return null;
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, data, data.Length)) return null;
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool ReadFully(NetworkStream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        static void Send(NetworkStream stream, byte[] data)
        {
            int length = data.Length + 8;
            // Every answer goes out as one packet marked last, whatever its length, whereas SQL
            // Server splits long answers into packets of the size negotiated at login.
            stream.Write(Concat(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, data), 0, length);
        }

        static byte[] Error(int number, byte errorClass, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            return Token(0xAA, Concat(BitConverter.GetBytes(number), new byte[] { 1, errorClass }, BitConverter.GetBytes((ushort)message.Length), text,
                                      BVarChar("SqlServerStandIn"), BVarChar(""), BitConverter.GetBytes(1)));
        }

        static byte[] Done(ushort status)
        {
            return Concat(new byte[] { 0xFD }, BitConverter.GetBytes(status), new byte[] { 0, 0 }, BitConverter.GetBytes(0L));
        }

        static byte[] Token(byte token, byte[] data)
        {
            return Concat(new byte[] { token }, BitConverter.GetBytes((ushort)data.Length), data);
        }

        static byte[] BVarChar(string text)
        {
            return Concat(new byte[] { (byte)text.Length }, Encoding.Unicode.GetBytes(text));
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(part => part).ToArray();
        }
    }
}
