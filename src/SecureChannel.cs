/*
 * Encrypted message channel over the raw TCP stream that the relay has paired. The constructor runs
 * a Diffie-Hellman exchange in the RFC 3526 2048-bit MODP group; SHA-256 of the shared secret and
 * both public values gives one AES key and one HMAC key per direction, and the 6-digit VerifyCode
 * that both users compare. Each message is a 4-byte length, then type, IV, AES-CBC ciphertext and
 * an HMAC-SHA256 over the direction's message counter, the type, the IV and the ciphertext.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;

namespace RDP4me
{
    /// <summary>Šifrovaný kanál medzi hostiteľom a technikom (výmena kľúčov DH, AES-CBC + HMAC-SHA256).</summary>
    sealed class SecureChannel
    {
        private const string ModpHex =
            "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
            "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
            "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
            "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
            "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
            "15728E5A8AACAA68FFFFFFFFFFFFFFFF";
        private const int KeyBytes = 256, MaxMessage = 64 << 20;

        private readonly TcpClient _tcp;
        private readonly Stream _s;
        private readonly object _sendLock = new object();
        private readonly byte[] _encOut, _macOut, _encIn, _macIn;
        private long _sent, _received;
        private volatile bool _done;

        public readonly string VerifyCode;

        public SecureChannel(TcpClient tcp, bool hostSide)
        {
            _tcp = tcp;
            _s = tcp.GetStream();
            BigInteger p = BigInteger.Parse("0" + ModpHex, System.Globalization.NumberStyles.HexNumber);
            byte[] xb = new byte[33];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(xb, 0, 32);
            BigInteger x = new BigInteger(xb);                          // 256-bitový tajný exponent
            byte[] mine = ToFixed(BigInteger.ModPow(2, x, p));
            _s.Write(mine, 0, mine.Length);
            _s.Flush();
            byte[] theirs = ReadExact(KeyBytes);
            BigInteger y = new BigInteger(theirs.Reverse().Concat(new byte[1]).ToArray());
            if (y <= 1 || y >= p - 1) throw new CryptographicException("Neplatný kľúč protistrany.");
            byte[] secret = ToFixed(BigInteger.ModPow(y, x, p));
            byte[] transcript = hostSide ? mine.Concat(theirs).ToArray() : theirs.Concat(mine).ToArray();

            byte[] h2v = Derive("enc-h2v", secret, transcript), v2h = Derive("enc-v2h", secret, transcript);
            byte[] mh2v = Derive("mac-h2v", secret, transcript), mv2h = Derive("mac-v2h", secret, transcript);
            _encOut = hostSide ? h2v : v2h; _encIn = hostSide ? v2h : h2v;
            _macOut = hostSide ? mh2v : mv2h; _macIn = hostSide ? mv2h : mh2v;
            VerifyCode = (BitConverter.ToUInt32(Derive("code", secret, transcript), 0) % 1000000u).ToString("D6");
        }

        public void Send(byte type, byte[] payload)
        {
            lock (_sendLock)
            {
                // After Shutdown or Close, further messages are dropped instead of throwing.
                if (_done) return;
                byte[] iv = new byte[16];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
                byte[] ct = Crypt(_encOut, iv, payload ?? new byte[0], true);
                byte[] mac = Mac(_macOut, _sent++, type, iv, ct);
                byte[] frame = Wire.Pack(w => {
                    w.Write(1 + iv.Length + ct.Length + mac.Length); w.Write(type); w.Write(iv); w.Write(ct); w.Write(mac);
                });
                _s.Write(frame, 0, frame.Length);
                _s.Flush();
            }
        }

        public byte[] Receive(out byte type)
        {
            int len = BitConverter.ToInt32(ReadExact(4), 0);
            if (len < 1 + 16 + 16 + 32 || len > MaxMessage) throw new InvalidDataException("Neplatná dĺžka správy.");
            byte[] m = ReadExact(len);
            type = m[0];
            byte[] iv = m.Skip(1).Take(16).ToArray();
            byte[] ct = m.Skip(17).Take(len - 17 - 32).ToArray();
            byte[] mac = Mac(_macIn, _received++, type, iv, ct);
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= mac[i] ^ m[len - 32 + i];
            if (diff != 0) throw new CryptographicException("Správa neprešla kontrolou.");
            return Crypt(_encIn, iv, ct, false);
        }

        /// <summary>Ukončí smer odosielania; protistrana ešte prečíta poslednú správu a potom koniec prúdu.</summary>
        public void Shutdown()
        {
            lock (_sendLock)
            {
                if (_done) return;
                _done = true;
                try { _tcp.Client.Shutdown(SocketShutdown.Send); } catch { }
            }
        }

        public void Close()
        {
            _done = true;
            _tcp.Close();
        }

        private byte[] ReadExact(int n)
        {
            byte[] b = new byte[n];
            for (int got = 0; got < n; )
            {
                int r = _s.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
            return b;
        }

        /// <summary>Veľké číslo ako presne 256 bajtov big-endian.</summary>
        private static byte[] ToFixed(BigInteger v)
        {
            byte[] le = v.ToByteArray();
            byte[] be = new byte[KeyBytes];
            for (int i = 0; i < Math.Min(le.Length, KeyBytes); i++) be[KeyBytes - 1 - i] = le[i];
            return be;
        }

        private static byte[] Derive(string label, byte[] secret, byte[] transcript)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Wire.Utf8("RDP4me|" + label + "|").Concat(secret).Concat(transcript).ToArray());
        }

        private static byte[] Mac(byte[] key, long counter, byte type, byte[] iv, byte[] ct)
        {
            using (var h = new HMACSHA256(key))
                return h.ComputeHash(Wire.Pack(w => { w.Write(counter); w.Write(type); w.Write(iv); w.Write(ct); }));
        }

        private static byte[] Crypt(byte[] key, byte[] iv, byte[] data, bool encrypt)
        {
            using (var aes = Aes.Create())
            using (var t = encrypt ? aes.CreateEncryptor(key, iv) : aes.CreateDecryptor(key, iv))
                return t.TransformFinalBlock(data, 0, data.Length);
        }
    }
}
