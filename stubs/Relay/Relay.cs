/*
 * Stand-in for the RDP4me relay server, which can't be had here. It listens on loopback and pairs
 * a viewer with a host: HELLO registers an ID's control connection, CONNECT sends REQUEST with a
 * random token on the target's control connection, ACCEPT redeems that token, and then the two
 * sockets are piped both ways, passing on a half-close. One line is printed per event.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace RDP4me
{
    public static class Relay
    {
        private sealed class Pending
        {
            public TcpClient Host;
            public readonly ManualResetEvent Ready = new ManualResetEvent(false);
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<string, string> _keys = new Dictionary<string, string>();
        private static readonly Dictionary<string, TcpClient> _control = new Dictionary<string, TcpClient>();
        private static readonly Dictionary<string, Pending> _pending = new Dictionary<string, Pending>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 21950;
            Start(port);
            Log("Relay počúva na 127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Spustí počúvanie na loopbacku (port 0 = voľný) a vráti skutočný port.</summary>
        public static int Start(int port)
        {
            var l = new TcpListener(IPAddress.Loopback, port);
            l.Start();
            var t = new Thread(delegate()
            {
                while (true)
                {
                    var c = l.AcceptTcpClient();
                    var h = new Thread(delegate() { Handle(c); });
                    h.IsBackground = true; h.Start();
                }
            });
            t.IsBackground = true; t.Start();
            return ((IPEndPoint)l.LocalEndpoint).Port;
        }

        private static void Handle(TcpClient c)
        {
            try
            {
                string[] p = (Wire.ReadLine(c.GetStream()) ?? "").Split(' ');
                if (p[0] == "HELLO" && p.Length == 3) Hello(c, p[1], p[2]);
                else if (p[0] == "CONNECT" && p.Length == 4) Connect(c, p[1], p[2]);
                else if (p[0] == "ACCEPT" && p.Length == 2) Accept(c, p[1]);
                else Refuse(c, "Neznámy príkaz.");
            }
            catch (Exception ex)
            {
                Log("chyba: " + ex.Message);
                c.Close();
            }
        }

        private static void Hello(TcpClient c, string id, string key)
        {
            TcpClient old = null;
            string known;
            lock (_lock)
            {
                if (!Wire.IsValidId(id) || (_keys.TryGetValue(id, out known) && known != key)) id = null;
                else
                {
                    _keys[id] = key;
                    _control.TryGetValue(id, out old);
                    _control[id] = c;
                }
            }
            if (id == null) { Refuse(c, "ID je neplatné alebo registrované s iným kľúčom."); return; }
            if (old != null) old.Close();
            lock (c) Wire.WriteLine(c.GetStream(), "OK");
            Log("HELLO " + id);
            try { while (Wire.ReadLine(c.GetStream()) != null) { } }
            catch { }
            lock (_lock) if (_control.TryGetValue(id, out old) && old == c) _control.Remove(id);
            c.Close();
            Log("koniec " + id);
        }

        private static void Connect(TcpClient c, string target, string viewerId)
        {
            TcpClient host;
            var p = new Pending();
            var rnd = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(rnd);
            string token = BitConverter.ToString(rnd).Replace("-", "");
            lock (_lock)
            {
                if (_control.TryGetValue(target, out host)) _pending[token] = p;
            }
            if (host == null)
            {
                string shown = target.Length == 7 ? target.Substring(0, 3) + " " + target.Substring(3) : target;
                Refuse(c, "Počítač " + shown + " nie je pripojený k serveru.");
                return;
            }
            try { lock (host) Wire.WriteLine(host.GetStream(), "REQUEST " + token + " " + viewerId); }
            catch { }
            Log("REQUEST " + target + " od " + viewerId);
            p.Ready.WaitOne(30000);
            lock (_lock) _pending.Remove(token);
            if (p.Host == null) { Refuse(c, "Vzdialený počítač neodpovedal."); return; }
            Wire.WriteLine(c.GetStream(), "OK");
            Wire.WriteLine(p.Host.GetStream(), "OK");
            Log("spojené " + viewerId + " -> " + target);
            var t = new Thread(delegate() { Copy(c, p.Host); });
            t.IsBackground = true; t.Start();
            Copy(p.Host, c);
            t.Join();
            c.Close(); p.Host.Close();
            Log("koniec " + viewerId + " -> " + target);
        }

        private static void Accept(TcpClient c, string token)
        {
            Pending p;
            lock (_lock)
            {
                if (!_pending.TryGetValue(token, out p) || p.Host != null) p = null;
                else p.Host = c;
            }
            if (p == null) Refuse(c, "Neplatný token.");
            else p.Ready.Set();
        }

        /// <summary>Kopíruje bajty jedným smerom; koniec prúdu odovzdá ako polovičné zatvorenie.</summary>
        private static void Copy(TcpClient from, TcpClient to)
        {
            var buf = new byte[65536];
            try
            {
                int n;
                while ((n = from.GetStream().Read(buf, 0, buf.Length)) > 0) to.GetStream().Write(buf, 0, n);
                to.Client.Shutdown(SocketShutdown.Send);
            }
            catch
            {
                from.Close(); to.Close();
            }
        }

        private static void Refuse(TcpClient c, string text)
        {
            Log("ERR " + text);
            try { Wire.WriteLine(c.GetStream(), "ERR " + text); }
            finally { c.Close(); }
        }

        private static void Log(string line)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line);
        }
    }
}
