// Stand-in for SQL Server, not SQL Server: a TDS listener on 127.0.0.1 that speaks just enough of
// the protocol for Mono's SqlClient. It checks SQL logins and answers the one query that
// SharePointReports sends, SELECT HAS_DBACCESS(@dbName), from a text file of logins and databases.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public class Program
    {
        const string Query = "SELECT HAS_DBACCESS(@dbName)";

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            Start(port, args.Length > 1 ? args[1] : "stubs/sqlserver.txt");
            System.Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port);
            Thread.Sleep(Timeout.Infinite);
        }

        // Reads the data file (lines "login <name> <password>" and "database <name> <users...>"),
        // listens, and returns; each connection is served on a thread of its own.
        public static void Start(int port, string dataFile)
        {
            Dictionary<string, string> logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string[]> databases = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(dataFile))
            {
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length > 2 && w[0] == "login")
                {
                    logins[w[1]] = w[2];
                }
                else if (w.Length > 1 && w[0] == "database")
                {
                    databases[w[1]] = w.Skip(2).ToArray();
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, logins, databases)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static void Serve(TcpClient client, Dictionary<string, string> logins, Dictionary<string, string[]> databases)
        {
            try
            {
                Stream s = client.GetStream();
                string login = null;
                for (int type; ; )
                {
                    byte[] m = Read(s, out type);
                    if (type == 0x12)
                    {
                        // PRELOGIN: VERSION and ENCRYPTION = not supported, so no TLS follows.
                        Reply(s, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 10, 50, 0, 0, 0, 0, 2 });
                    }
                    else if (type == 0x10)
                    {
                        // The database a client names in LOGIN7 is never read or switched to; SQL
                        // Server would use it and fail the login if it can't be opened.
                        string user = Field(m, 40, false), password;
                        if (!logins.TryGetValue(user, out password) || password != Field(m, 44, true))
                        {
                            Reply(s, Error(18456, "Login failed for user '" + user + "'."), Done(2, 0, 0));
                            return;
                        }
                        login = user;
                        byte[] collation = { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 };
                        Reply(s, collation, Sized(0xAD, w =>
                        {
                            w.Write(new byte[] { 1, 0x74, 0, 0, 4, 9 });
                            w.Write(Encoding.Unicode.GetBytes("SqlServer"));
                            w.Write(new byte[] { 10, 50, 0, 0 });
                        }), Done(0, 0, 0));
                    }
                    else
                    {
                        // Queries are answered even on a connection that never logged in, where
                        // login is null and access comes out as 0 for a known database; SQL Server
                        // would first require a login.
                        List<string> values = type == 0x03 ? Parameters(m) : new List<string>();
                        if (values.Count != 3 || values[0] != Query)
                        {
                            Reply(s, Error(50000, "The SQL Server stand-in answers only " + Query + "."), Done(2, 0, 0));
                            continue;
                        }
                        string[] users;
                        byte[] row = !databases.TryGetValue(values[2], out users) ? new byte[] { 0xD1, 0 }
                            : new byte[] { 0xD1, 4, users.Contains(login, StringComparer.OrdinalIgnoreCase) ? (byte)1 : (byte)0, 0, 0, 0 };
                        byte[] columns = { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0x26, 4, 0 };
                        Reply(s, columns, row, Done(0x10, 0xC1, 1));
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
            finally
            {
                client.Close();
            }
        }

        // An RPC request: ALL_HEADERS, procedure id, option flags, then NVARCHAR parameters.
        static List<string> Parameters(byte[] m)
        {
            List<string> values = new List<string>();
            for (int p = BitConverter.ToInt32(m, 0) + 6; p < m.Length; )
            {
                p += 1 + m[p] * 2 + 1;
                if (m[p] != 0xE7)
                {
                    break;
                }
                int max = BitConverter.ToUInt16(m, p + 1), n;
                p += 8;
                MemoryStream value = new MemoryStream();
                if (max == 0xFFFF)
                {
                    // nvarchar(max): total length, then chunks up to one of length 0.
                    for (p += 8; (n = BitConverter.ToInt32(m, p)) != 0; p += 4 + n)
                    {
                        value.Write(m, p + 4, n);
                    }
                    p += 4;
                }
                else if ((n = BitConverter.ToUInt16(m, p)) != 0xFFFF)
                {
                    value.Write(m, p + 2, n);
                    p += 2 + n;
                }
                else
                {
                    p += 2;
                }
                values.Add(Encoding.Unicode.GetString(value.ToArray()));
            }
            return values;
        }

        // A LOGIN7 field from its offset and length in characters; a password is stored XORed
        // with 0xA5 after its nibbles were swapped.
        static string Field(byte[] m, int at, bool password)
        {
            byte[] b = new byte[BitConverter.ToUInt16(m, at + 2) * 2];
            Array.Copy(m, BitConverter.ToUInt16(m, at), b, 0, b.Length);
            for (int i = 0; password && i < b.Length; i++)
            {
                int x = b[i] ^ 0xA5;
                b[i] = (byte)(x << 4 | x >> 4);
            }
            return Encoding.Unicode.GetString(b);
        }

        static byte[] Read(Stream s, out int type)
        {
            MemoryStream m = new MemoryStream();
            byte[] h = new byte[8];
            do
            {
                Fill(s, h);
                byte[] b = new byte[(h[2] << 8 | h[3]) - 8];
                Fill(s, b);
                m.Write(b, 0, b.Length);
            } while ((h[1] & 1) == 0);
            type = h[0];
            return m.ToArray();
        }

        static void Fill(Stream s, byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
            {
                if ((r = s.Read(b, n, b.Length - n)) == 0)
                {
                    throw new EndOfStreamException();
                }
            }
        }

        static void Reply(Stream s, params byte[][] tokens)
        {
            byte[] body = tokens.SelectMany(t => t).ToArray();
            // Every reply goes out as one packet marked as the last, whatever its size; SQL Server
            // splits replies into packets of the negotiated size.
            byte[] header = { 4, 1, (byte)((body.Length + 8) >> 8), (byte)(body.Length + 8), 0, 0, 1, 0 };
            s.Write(header.Concat(body).ToArray(), 0, body.Length + 8);
        }

        static byte[] Sized(byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            return new byte[] { token, (byte)body.Length, (byte)(body.Length >> 8) }.Concat(body.ToArray()).ToArray();
        }

        static byte[] Error(int number, string message)
        {
            return Sized(0xAA, w =>
            {
                w.Write(number);
                w.Write(new byte[] { 1, 14 });
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
            });
        }

        static byte[] Done(int status, int command, long rows)
        {
            return new byte[] { 0xFD, (byte)status, 0, (byte)command, 0 }.Concat(BitConverter.GetBytes(rows)).ToArray();
        }
    }
}
