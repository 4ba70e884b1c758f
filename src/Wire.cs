/*
 * Small helpers shared by the relay handshake and the message layer: a TCP connect with a timeout,
 * UTF-8 lines that are read byte by byte so that nothing after the line leaves the stream, payload
 * packing and the 7-digit machine ID rule.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace RDP4me
{
    static class Wire
    {
        public static TcpClient Connect(string host, int port, int timeoutMs)
        {
            var tcp = new TcpClient();
            try
            {
                var ar = tcp.BeginConnect(host, port, null, null);
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs)) throw new TimeoutException("Server " + host + ":" + port + " neodpovedá.");
                tcp.EndConnect(ar);
                tcp.NoDelay = true;
                return tcp;
            }
            catch { tcp.Close(); throw; }
        }

        public static void WriteLine(Stream s, string line)
        {
            byte[] b = Utf8(line + "\n");
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        /// <summary>Číta po bajtoch až po „\n“, aby za riadkom nič nespotreboval. Na konci prúdu vráti null.</summary>
        public static string ReadLine(Stream s)
        {
            var buf = new MemoryStream();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) return buf.Length == 0 ? null : Utf8(buf.ToArray());
                if (b == '\n') return Utf8(buf.ToArray()).TrimEnd('\r');
                buf.WriteByte((byte)b);
            }
        }

        public static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s ?? ""); }

        public static string Utf8(byte[] b) { return b == null ? "" : Encoding.UTF8.GetString(b); }

        public static byte[] Pack(Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new BinaryWriter(ms)) write(w);
                return ms.ToArray();
            }
        }

        /// <summary>Presne 7 číslic ASCII v rozsahu Config.MachineId, 1000000–9999999.</summary>
        public static bool IsValidId(string s)
        {
            if (s == null || s.Length != 7 || s[0] == '0') return false;
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
