/*
 * Resolves the relay server address and a fixed identity for this machine once, in the static
 * constructor, so the first use of any member does all the I/O. The server string comes from
 * RDP4me.ini next to the executable, then from the assembly's RelayServer metadata, then from
 * loopback on the default port. ParseServer splits that string into host and port. A machine GUID,
 * read from the registry or from a generated file, is hashed with two different prefixes: one hash
 * gives a 7-digit numeric ID and the other a 32-character hex key.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RDP4me
{
    static class Config
    {
        public const int DefaultPort = 21950;

        /// <summary>Adresa servera. Poradie priority: RDP4me.ini → zabudovaný default → loopback.</summary>
        public static readonly string ServerHost;
        public static readonly int ServerPort;

        public static readonly string MachineId;
        public static readonly string MachineKey;

        static Config()
        {
            string server = ReadIni("server") ?? BuiltInServer() ?? ("127.0.0.1:" + DefaultPort);
            ParseServer(server, out ServerHost, out ServerPort);

            string guid = ReadMachineGuid();
            byte[] h1 = Sha256("RDP4me-id|" + guid);
            // The first four hash bytes are read as a uint. The modulo gives 0 to 8999999, and
            // adding 1000000 moves that to a 7-digit range. For example, 12345678 % 9000000 =
            // 3345678, plus 1000000 gives 4345678.
            uint v = (BitConverter.ToUInt32(h1, 0) % 9000000u) + 1000000u;
            MachineId = v.ToString();                       // 7 číslic, 1000000–9999999

            byte[] h2 = Sha256("RDP4me-key|" + guid);
            // Only the first 16 of the 32 hash bytes are used, each written as two lowercase hex
            // digits.
            MachineKey = string.Concat(h2.Take(16).Select(b => b.ToString("x2")));   // 32 hex znakov
        }

        public static string FormatId(string id)
        {
            // "4345678" becomes "434 5678". Null and strings of any other length are returned
            // unchanged.
            return id != null && id.Length == 7 ? id.Substring(0, 3) + " " + id.Substring(3) : id;
        }

        public static string NormalizeId(string s)
        {
            // Keeps only ASCII digits, and null gives an empty string. For example, "434 56-78"
            // becomes "4345678".
            return new string((s ?? "").Where(c => c >= '0' && c <= '9').ToArray());
        }

        public static bool IsValidId(string s)
        {
            // Delegates to Wire, so Config and History apply the same ID rule.
            return Wire.IsValidId(s);
        }

        /// <summary>
        /// The source order matters for a stable ID: registry value first, then a GUID file that is
        /// created once and reused on later runs, and the machine name only if the file cannot be
        /// read or written.
        /// </summary>
        private static string ReadMachineGuid()
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process on 64-bit
                // Windows reads the same value as a 64-bit one.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string g = key == null ? null : key.GetValue("MachineGuid") as string;
                    if (!string.IsNullOrWhiteSpace(g)) return g.Trim();
                }
            }
            catch { }
            // fallback: vlastný súbor
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RDP4me");
                string file = Path.Combine(dir, "machine.id");
                // Reusing the stored GUID keeps MachineId and MachineKey the same across runs.
                if (File.Exists(file)) return File.ReadAllText(file).Trim();
                Directory.CreateDirectory(dir);
                string g = Guid.NewGuid().ToString();
                File.WriteAllText(file, g);
                return g;
            }
            catch
            {
                return Environment.MachineName;
            }
        }

        /// <summary>Adresa servera zabudovaná do exe ako AssemblyMetadata „RelayServer“ (host:port).</summary>
        private static string BuiltInServer()
        {
            // Takes the first AssemblyMetadata attribute whose key is RelayServer. An empty or
            // whitespace value is treated as absent, so the loopback default applies.
            var m = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                .Cast<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "RelayServer");
            return string.IsNullOrWhiteSpace(m?.Value) ? null : m.Value.Trim();
        }

        /// <summary>
        /// Reads simple key=value lines. Lines starting with # or ; are skipped, keys match
        /// case-insensitively and the first match wins. An empty value, a missing file or any read
        /// error returns null, so the caller moves on to the next source.
        /// </summary>
        private static string ReadIni(string key)
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RDP4me.ini");
                if (!File.Exists(path)) return null;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    int eq = line.IndexOf('=');
                    // A result of -1 means there is no '=', and 0 means the key is empty; both
                    // lines are skipped.
                    if (eq <= 0) continue;
                    if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        string v = line.Substring(eq + 1).Trim();
                        return v.Length == 0 ? null : v;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// "[::1]:5000" gives host ::1 and port 5000, and "[::1]" keeps the default port.
        /// "relay:8080" gives relay and 8080. An unbracketed IPv6 address contains several colons,
        /// so it stays whole as the host with the default port.
        /// </summary>
        private static void ParseServer(string s, out string host, out int port)
        {
            host = s; port = DefaultPort;
            if (s.StartsWith("["))
            {
                int rb = s.IndexOf(']');
                if (rb > 0)
                {
                    host = s.Substring(1, rb - 1);
                    // The check rb + 2 < s.Length requires at least one character after "]:"
                    // before parsing a port; a non-numeric port falls back to the default.
                    if (rb + 2 < s.Length && s[rb + 1] == ':' && !int.TryParse(s.Substring(rb + 2), out port)) port = DefaultPort;
                }
                return;
            }
            // Exactly one colon is what separates host:port from a bare IPv6 address.
            if (s.Count(c => c == ':') == 1)
            {
                int colon = s.IndexOf(':');
                host = s.Substring(0, colon);
                // A non-numeric port falls back to the default rather than leaving 0.
                if (!int.TryParse(s.Substring(colon + 1), out port)) port = DefaultPort;
            }
        }

        private static byte[] Sha256(string s)
        {
            using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(s));
        }
    }
}
