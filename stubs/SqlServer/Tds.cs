// Stand-in for a SQL Server Express instance (SQLEXPRESS) on machines that have none: a TDS 7.4
// server over TCP, SQL Browser (SSRP, UDP 1434) for the instance name, and the setup's registry
// value. Storage and queries are SQLite's (Mono.Data.Sqlite), one file per database (Engine.cs).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public partial class Server
    {
        private readonly TcpListener listener;
        private UdpClient browser;
        internal readonly string DataFolder;
        internal readonly string SaPassword;
        internal readonly List<Session> Sessions = new List<Session>();
        private int nextSpid = 51;
        public int Port { get; }

        public Server(int port, string dataFolder, string saPassword, bool sqlBrowser)
        {
            DataFolder = dataFolder;
            SaPassword = saPassword;
            Directory.CreateDirectory(dataFolder);
            LoadCatalog();
            LoadLogins();
            listener = new TcpListener(IPAddress.IPv6Any, port);
            listener.Server.DualMode = true;
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
            if (sqlBrowser)
            {
                browser = new UdpClient(AddressFamily.InterNetworkV6);
                browser.Client.DualMode = true;
                browser.Client.Bind(new IPEndPoint(IPAddress.IPv6Any, 1434));
                new Thread(Browse) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            listener.Stop();
            browser?.Close();
            lock (Sessions) foreach (var s in Sessions.ToList()) s.Kill();
        }

        /// <summary>Registers the instance as SQL Server's setup does, in the registry the program reads.</summary>
        public static void RegisterInstance()
        {
            // Only the instance name value is written, whereas SQL Server setup also writes the
            // instance's own keys under MSSQL16.SQLEXPRESS.
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
                key.SetValue("SQLEXPRESS", "MSSQL16.SQLEXPRESS");
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch { return; }
                var s = new Session(this, c, Interlocked.Increment(ref nextSpid) - 1);
                lock (Sessions) Sessions.Add(s);
                new Thread(s.Run) { IsBackground = true }.Start();
            }
        }

        // SSRP: answers CLNT_UCAST_INST (4) for SQLEXPRESS and the broadcast/unicast list requests (2, 3).
        private void Browse()
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.IPv6Any, 0);
                byte[] req;
                try { req = browser.Receive(ref from); } catch { return; }
                if (req.Length == 0) continue;
                string inst = req[0] == 4 ? Encoding.ASCII.GetString(req, 1, req.Length - 1).TrimEnd('\0') : "SQLEXPRESS";
                // Only this one instance is ever reported, with a fixed version. A dedicated admin
                // connection request (0x0F) is ignored here, though SQL Browser answers it.
                if ((req[0] != 2 && req[0] != 3 && req[0] != 4) || !inst.Equals("SQLEXPRESS", StringComparison.OrdinalIgnoreCase)) continue;
                byte[] text = Encoding.ASCII.GetBytes($"ServerName;{Environment.MachineName};InstanceName;SQLEXPRESS;IsClustered;No;Version;16.0.1000.6;tcp;{Port};;");
                var resp = new byte[3 + text.Length];
                resp[0] = 5; resp[1] = (byte)text.Length; resp[2] = (byte)(text.Length >> 8);
                text.CopyTo(resp, 3);
                browser.Send(resp, resp.Length, from);
            }
        }

        public static void Main(string[] args)
        {
            var cfg = ConfigurationManager.AppSettings;
            string data = string.IsNullOrEmpty(cfg["DataFolder"]) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SqlServerStandIn") : cfg["DataFolder"];
            var server = new Server(int.Parse(cfg["Port"] ?? "1433"), data, cfg["SaPassword"] ?? "master@123", true);
            RegisterInstance();
            Console.WriteLine($"SQL Server stand-in SQLEXPRESS on TCP {server.Port} (SQL Browser on UDP 1434), data in {data}");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>Builds a TDS token stream for one reply.</summary>
    internal class TdsWriter
    {
        public readonly MemoryStream Buf = new MemoryStream();
        public void B(int b) { Buf.WriteByte((byte)b); }
        public void U16(int v) { B(v); B(v >> 8); }
        public void U32(long v) { U16((int)(v & 0xFFFF)); U16((int)(v >> 16)); }
        public void U64(long v) { U32(v & 0xFFFFFFFFL); U32(v >> 32); }
        public void Bytes(byte[] b) { Buf.Write(b, 0, b.Length); }
        public void BVarchar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarchar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public void EnvChange(int type, string newValue, string oldValue)
        {
            B(0xE3); U16(3 + 2 * (newValue.Length + oldValue.Length)); B(type); BVarchar(newValue); BVarchar(oldValue);
        }

        public void Message(bool error, int number, int severity, string text, int state = 1)
        {
            var t = new TdsWriter();
            t.U32(number); t.B(state); t.B(severity); t.UsVarchar(text); t.BVarchar("SQLEXPRESS"); t.BVarchar(""); t.U32(1);
            B(error ? 0xAA : 0xAB); U16((int)t.Buf.Length); Bytes(t.Buf.ToArray());
        }

        public void Done(int token, int status, long count, int command = 0xC1) { B(token); U16(status); U16(command); U64(count); }

        public void Columns(List<Column> cols)
        {
            B(0x81); U16(cols.Count);
            foreach (var c in cols)
            {
                U32(0); U16(0x0009); B(c.Type);
                switch (c.Type)
                {
                    case 0x26: case 0x6D: case 0x68: case 0x6F: B(c.Size); break;
                    case 0x6A: B(17); B(c.Precision); B(c.Scale); break;
                    case 0xE7: U16(0xFFFF); Bytes(Collation); break;
                    case 0xA5: U16(0xFFFF); break;
                }
                BVarchar(c.Name);
            }
        }

        public void Row(List<Column> cols, object[] row)
        {
            B(0xD1);
            for (int i = 0; i < cols.Count; i++) Value(cols[i], row[i]);
        }

        private void Value(Column c, object v)
        {
            if (v == null || v is DBNull)
            {
                if (c.Type == 0xE7 || c.Type == 0xA5) U64(-1); else B(0);
                return;
            }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            switch (c.Type)
            {
                case 0x26:
                    long l = Convert.ToInt64(v, inv); B(c.Size);
                    for (int i = 0; i < c.Size; i++) B((int)(l >> (8 * i)));
                    break;
                case 0x68: B(1); B(Convert.ToBoolean(v is string s && s != "0" && s != "1" ? (object)s : Convert.ToInt64(v, inv)) ? 1 : 0); break;
                case 0x6D: B(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v, inv))); break;
                case 0x6F:
                    DateTime d = v is DateTime dt ? dt : DateTime.Parse(Convert.ToString(v, inv), inv);
                    B(8); U32((d.Date - new DateTime(1900, 1, 1)).Days); U32((long)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case 0x6A:
                    decimal m = Math.Round(Convert.ToDecimal(v, inv), c.Scale);
                    for (int i = 0; i < c.Scale; i++) m *= 10;
                    int[] bits = decimal.GetBits(decimal.Truncate(Math.Abs(m)));
                    // Non-null decimals are always sent with length 17, as the column metadata
                    // also declares, whereas SQL Server sends fewer bytes for lower precisions.
                    B(17); B(m < 0 ? 0 : 1); U32(bits[0] & 0xFFFFFFFFL); U32(bits[1] & 0xFFFFFFFFL); U32(bits[2] & 0xFFFFFFFFL); U32(0);
                    break;
                default:
                    byte[] data = c.Type == 0xA5 ? (byte[])v : Encoding.Unicode.GetBytes(v is DateTime t ? t.ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, inv));
                    U64(data.Length);
                    if (data.Length > 0) { U32(data.Length); Bytes(data); }
                    U32(0);
                    break;
            }
        }
    }

    internal class Column
    {
        public string Name;
        public int Type = 0xE7, Size, Precision, Scale;
    }

    /// <summary>One client connection: reads TDS messages and answers them.</summary>
    internal partial class Session
    {
        private readonly Server server;
        private readonly TcpClient client;
        private readonly NetworkStream net;
        public readonly int Spid;
        public string Login = "", Host = "", Database = "master", LoginDatabase = "master";
        public DateTime LoginTime = DateTime.Now;
        public volatile bool Killed;
        private int packetSize = 4096;

        public Session(Server server, TcpClient client, int spid)
        {
            this.server = server; this.client = client; Spid = spid; net = client.GetStream();
        }

        public void Kill()
        {
            Killed = true;
            lock (server.Sessions) server.Sessions.Remove(this);
            try { client.Close(); } catch { }
        }

        public void Run()
        {
            try
            {
                while (!Killed)
                {
                    var msg = ReadMessage(out int type, out int status);
                    if (msg == null) break;
                    if ((status & 0x08) != 0) Reset();
                    var w = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: PreLogin(w); break;
                        case 0x10: if (!Login7(msg, w)) { Send(w); return; } break;
                        case 0x01: Batch(Encoding.Unicode.GetString(msg, HeadersLength(msg), msg.Length - HeadersLength(msg)), null, w, false); break;
                        case 0x03: Rpc(msg, w); break;
                        case 0x06: w.Done(0xFD, 0x20, 0); break;
                        // Any other message type ends the connection without a reply, such as the
                        // transaction manager request (0x0E) that SqlClient sends for
                        // BeginTransaction, or a bulk load (0x07). SQL Server answers both.
                        default: return;
                    }
                    Send(w);
                }
            }
            catch (Exception) { }
            finally
            {
                lock (server.Sessions) server.Sessions.Remove(this);
                CloseDb();
                try { client.Close(); } catch { }
            }
        }

        private static int HeadersLength(byte[] msg) { return msg.Length >= 4 ? BitConverter.ToInt32(msg, 0) : 0; }

        private byte[] ReadMessage(out int type, out int status)
        {
            var data = new MemoryStream();
            type = status = 0;
            var head = new byte[8];
            while (true)
            {
                if (!ReadFull(head, 8)) return null;
                type = head[0]; status |= head[1];
                int len = (head[2] << 8) | head[3];
                var body = new byte[len - 8];
                if (!ReadFull(body, body.Length)) return null;
                data.Write(body, 0, body.Length);
                if ((head[1] & 0x01) != 0) return data.ToArray();
            }
        }

        private bool ReadFull(byte[] b, int n)
        {
            int got = 0;
            while (got < n) { int r = net.Read(b, got, n - got); if (r <= 0) return false; got += r; }
            return true;
        }

        private void Send(TdsWriter w)
        {
            byte[] all = w.Buf.ToArray();
            int max = packetSize - 8, pos = 0, id = 1;
            do
            {
                int n = Math.Min(max, all.Length - pos);
                var p = new byte[n + 8];
                p[0] = 0x04; p[1] = (byte)(pos + n >= all.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8);
                p[4] = (byte)(Spid >> 8); p[5] = (byte)Spid; p[6] = (byte)id++;
                Array.Copy(all, pos, p, 8, n);
                lock (net) net.Write(p, 0, p.Length);
                pos += n;
            } while (pos < all.Length);
        }

        private void PreLogin(TdsWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off)
            byte[] data = { 16, 0, 0x03, 0xE8, 0, 0, 0x02, 0x00, 0, 0, 0, 0, 0x00 };
            int[][] opts = { new[] { 0, 0, 6 }, new[] { 1, 6, 1 }, new[] { 2, 7, 1 }, new[] { 3, 8, 4 }, new[] { 4, 12, 1 } };
            int head = opts.Length * 5 + 1;
            foreach (var o in opts) { w.B(o[0]); w.B((head + o[1]) >> 8); w.B(head + o[1]); w.B(0); w.B(o[2]); }
            w.B(0xFF); w.Bytes(data);
        }

        private bool Login7(byte[] m, TdsWriter w)
        {
            Func<int, string> field = at =>
            {
                int off = BitConverter.ToUInt16(m, at), len = BitConverter.ToUInt16(m, at + 2);
                return Encoding.Unicode.GetString(m, off, len * 2);
            };
            packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(m, 8)));
            Host = field(36); Login = field(40);
            int poff = BitConverter.ToUInt16(m, 44), plen = BitConverter.ToUInt16(m, 46) * 2;
            var pw = new byte[plen];
            for (int i = 0; i < plen; i++) { int b = m[poff + i] ^ 0xA5; pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
            string password = Encoding.Unicode.GetString(pw);
            string db = field(68);
            // A login with no user name, as sent for Windows authentication, is always refused
            // here, whereas SQL Server accepts Windows logins.
            if (Login.Length == 0)
            {
                w.Message(true, 18452, 14, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.");
                w.Done(0xFD, 0x02, 0);
                return false;
            }
            if (!server.CheckLogin(Login, password))
            {
                server.Log("Logon", $"Login failed for user '{Login}'. Reason: Password did not match that for the login provided. [CLIENT: {Host}]");
                w.Message(true, 18456, 14, $"Login failed for user '{Login}'.");
                w.Done(0xFD, 0x02, 0);
                return false;
            }
            if (db.Length == 0) db = "master";
            string refusal = server.CanUse(this, db, out int number);
            if (refusal != null)
            {
                w.Message(true, number, 14, refusal);
                if (number == 4060) w.Message(true, 18456, 14, $"Login failed for user '{Login}'.");
                w.Done(0xFD, 0x02, 0);
                return false;
            }
            Database = LoginDatabase = server.Find(db).Name;
            OpenDb();
            server.Log("Logon", $"Login succeeded for user '{Login}'. Connection made using SQL Server authentication. [CLIENT: {Host}]");
            w.EnvChange(1, Database, "master");
            w.Message(false, 5701, 0, $"Changed database context to '{Database}'.");
            w.B(0xE3); w.U16(8); w.B(7); w.B(5); w.Bytes(TdsWriter.Collation); w.B(0);
            w.EnvChange(4, packetSize.ToString(), "4096");
            var ack = new TdsWriter();
            ack.B(1); ack.B(0x74); ack.B(0); ack.B(0); ack.B(4); ack.BVarchar("Microsoft SQL Server"); ack.B(16); ack.B(0); ack.B(0x03); ack.B(0xE8);
            w.B(0xAD); w.U16((int)ack.Buf.Length); w.Bytes(ack.Buf.ToArray());
            w.Done(0xFD, 0, 0);
            return true;
        }

        private void Reset()
        {
            // A reset here clears only Vars and returns to the login database. SQL Server's
            // connection reset also drops temporary tables, restores SET options and rolls back an
            // open transaction.
            Vars.Clear();
            if (!Database.Equals(LoginDatabase, StringComparison.OrdinalIgnoreCase) && server.Find(LoginDatabase) != null)
            {
                Database = LoginDatabase;
                OpenDb();
            }
        }

        // RPC: sp_executesql (id 10 or by name) with its statement, declaration and typed parameters.
        private void Rpc(byte[] m, TdsWriter w)
        {
            int p = HeadersLength(m);
            int nameLen = BitConverter.ToUInt16(m, p); p += 2;
            string proc;
            if (nameLen == 0xFFFF) { proc = BitConverter.ToUInt16(m, p) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(m, p); p += 2; }
            else { proc = Encoding.Unicode.GetString(m, p, nameLen * 2); p += nameLen * 2; }
            p += 2;
            var values = new List<KeyValuePair<string, object>>();
            while (p < m.Length && m[p] != 0xFF && m[p] != 0x80)
            {
                int n = m[p++];
                string name = Encoding.Unicode.GetString(m, p, n * 2); p += n * 2 + 1;
                values.Add(new KeyValuePair<string, object>(name, ReadParam(m, ref p)));
            }
            // Only sp_executesql runs. Any other procedure, whether named or given by number such
            // as sp_prepare or sp_execute, gets error 2812 here where SQL Server would run it.
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
            {
                w.Message(true, 2812, 16, $"Could not find stored procedure '{proc}'.");
                w.Done(0xFE, 0x02, 0);
                return;
            }
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in values.Skip(2)) args[kv.Key.StartsWith("@") ? kv.Key : "@" + kv.Key] = kv.Value;
            Batch(Convert.ToString(values[0].Value), args, w, true);
        }

        private static object ReadParam(byte[] m, ref int p)
        {
            int type = m[p++];
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            switch (type)
            {
                case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD:
                {
                    int max = BitConverter.ToUInt16(m, p); p += 2;
                    if (type != 0xA5 && type != 0xAD) p += 5;
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        long total = BitConverter.ToInt64(m, p); p += 8;
                        if (total == -1) return DBNull.Value;
                        var ms = new MemoryStream();
                        int chunk;
                        while ((chunk = BitConverter.ToInt32(m, p)) != 0) { p += 4; ms.Write(m, p, chunk); p += chunk; }
                        p += 4;
                        data = ms.ToArray();
                    }
                    else
                    {
                        int len = BitConverter.ToUInt16(m, p); p += 2;
                        if (len == 0xFFFF) return DBNull.Value;
                        data = new byte[len]; Array.Copy(m, p, data, 0, len); p += len;
                    }
                    if (type == 0xA5 || type == 0xAD) return data;
                    return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(data);
                }
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: case 0x6E:
                {
                    p++; int len = m[p++];
                    if (len == 0) return DBNull.Value;
                    int at = p; p += len;
                    if (type == 0x68) return m[at] != 0;
                    if (type == 0x24) { var g = new byte[16]; Array.Copy(m, at, g, 0, 16); return new Guid(g).ToString(); }
                    if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                    if (type == 0x6F)
                        return len == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(m, at)).AddMinutes(BitConverter.ToUInt16(m, at + 2))
                                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(m, at + 4) / 0.3));
                    if (type == 0x6E) return len == 4 ? BitConverter.ToInt32(m, at) / 10000m : ((long)BitConverter.ToInt32(m, at) << 32 | BitConverter.ToUInt32(m, at + 4)) / 10000m;
                    return len == 1 ? m[at] : len == 2 ? BitConverter.ToInt16(m, at) : len == 4 ? BitConverter.ToInt32(m, at) : (object)BitConverter.ToInt64(m, at);
                }
                case 0x6A: case 0x6C:
                {
                    p++; p++; int scale = m[p++]; int len = m[p++];
                    if (len == 0) return DBNull.Value;
                    bool pos = m[p] == 1;
                    int lo = len > 1 ? BitConverter.ToInt32(m, p + 1) : 0, mid = len > 5 ? BitConverter.ToInt32(m, p + 5) : 0, hi = len > 9 ? BitConverter.ToInt32(m, p + 9) : 0;
                    p += len;
                    return new decimal(lo, mid, hi, !pos, (byte)scale);
                }
                case 0x28: case 0x2A: case 0x29: case 0x2B:
                {
                    int scale = type == 0x28 ? 0 : m[p++];
                    int len = m[p++];
                    if (len == 0) return DBNull.Value;
                    int at = p; p += len;
                    int timeLen = type == 0x28 ? 0 : (scale <= 2 ? 3 : scale <= 4 ? 4 : 5);
                    long ticks = 0;
                    for (int i = timeLen - 1; i >= 0; i--) ticks = (ticks << 8) | m[at + i];
                    for (int i = scale; i < 7; i++) ticks *= 10;
                    int days = type == 0x29 ? 0 : m[at + timeLen] | (m[at + timeLen + 1] << 8) | (m[at + timeLen + 2] << 16);
                    return new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);
                }
                // Other parameter types, such as xml, sql_variant or a table-valued parameter, are
                // not read. The exception ends the session through Run's catch, while SQL Server
                // accepts them.
                default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }
    }
}
