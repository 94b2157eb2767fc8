/*
 * Wraps a stream in a password-based, framed, encrypted channel. One side must run HostHandshake
 * and the other ViewerHandshake before Send or Receive, because those methods use the keys that
 * Derive sets. The host sends a magic marker, a random salt and a random nonce. Both sides derive
 * the same keys from the password and salt and exchange HMACs of the nonce labelled "viewer" and
 * "host". Each frame is encrypted with AES-CBC using a new IV and carries a MAC over a sequence
 * number, so frames must be read in the order they were sent.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolvaTor
{
    // Gorsel-yonetici ile yonetici-ajan arasindaki her TCP baglantisi bundan gecer.
    // El sikisma: PBKDF2-SHA1 --> AES-256 + HMAC-SHA256 (encrypt-then-MAC) anahtarlari, sayaclarla.
    internal sealed class SecureChannel : IDisposable
    {
        private readonly Stream s;
        private byte[] encKey, macKey;
        /// <summary>
        /// Both counters start at 0. The sender's sendSeq must match the receiver's recvSeq frame
        /// by frame, because the counter is part of the MAC but is never sent.
        /// </summary>
        private ulong sendSeq, recvSeq;
        /// <summary>
        /// The lock covers only the sequence number and the writes, so concurrent Send calls never
        /// reuse a number or mix their bytes. Encryption happens outside the lock.
        /// </summary>
        private readonly object sendLock = new object();
        private static readonly RandomNumberGenerator rng = new RNGCryptoServiceProvider();
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("PELDAVO1");

        public SecureChannel(Stream s)
        {
            this.s = s;
        }

        /// <summary>
        /// Loops because Read can return fewer bytes than asked for. If the stream ends first, it
        /// throws instead of returning a short buffer.
        /// </summary>
        private byte[] ReadN(int n)
        {
            var b = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(b, got, n - got);
                if (r <= 0) throw new EndOfStreamException();
                got += r;
            }
            return b;
        }

        private void Derive(string pw, byte[] salt)
        {
            // Uses 20000 iterations. The same password and salt give the same 64 bytes on both
            // sides: the first 32 bytes become the AES key and the last 32 the MAC key.
            using (var kdf = new Rfc2898DeriveBytes(pw, salt, 20000))
            {
                byte[] k = kdf.GetBytes(64);
                encKey = new byte[32];
                macKey = new byte[32];
                Array.Copy(k, 0, encKey, 0, 32);
                Array.Copy(k, 32, macKey, 0, 32);
            }
        }

        /// <summary>
        /// Joins the parts in order and computes one HMAC. For example, Hmac(k, ns, "viewer")
        /// covers the 16 nonce bytes followed by the 6 ASCII bytes.
        /// </summary>
        private static byte[] Hmac(byte[] key, params byte[][] parts)
        {
            using (var h = new HMACSHA256(key))
            using (var ms = new MemoryStream())
            {
                foreach (var p in parts) ms.Write(p, 0, p.Length);
                return h.ComputeHash(ms.ToArray());
            }
        }

        /// <summary>
        /// ORs together every byte difference instead of stopping at the first mismatch. Only a
        /// length mismatch returns early.
        /// </summary>
        private static bool Eq(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int d = 0;
            for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }

        // Host tarafi: tuz ve nonce gonderir, gelen onayi her parola ile dener.
        // Eslesen parolanin sirasini, eslesme yoksa -1 dondurur.
        public int HostHandshake(string[] passwords)
        {
            var salt = new byte[16];
            var ns = new byte[16];
            rng.GetBytes(salt);
            rng.GetBytes(ns);
            s.Write(Magic, 0, Magic.Length);
            s.Write(salt, 0, 16);
            s.Write(ns, 0, 16);
            s.Flush();

            byte[] ack = ReadN(32);
            byte[] vt = Encoding.ASCII.GetBytes("viewer");
            int matched = -1;
            for (int i = 0; i < passwords.Length; i++)
            {
                // Null or empty entries are skipped and can never match. The returned index still
                // refers to the original array.
                if (string.IsNullOrEmpty(passwords[i])) continue;
                Derive(passwords[i], salt);
                // Each try overwrites encKey and macKey. After the break, the keys are the ones
                // derived from the matching password.
                if (Eq(ack, Hmac(macKey, ns, vt))) { matched = i; break; }
            }
            // With no match, the host answer is never written, and the caller gets -1.
            if (matched < 0) return -1;

            byte[] answer = Hmac(macKey, ns, Encoding.ASCII.GetBytes("host"));
            s.Write(answer, 0, 32);
            s.Flush();
            return matched;
        }

        // Izleyici tarafi: onay gonderir ve hostun cevabini dogrular.
        public bool ViewerHandshake(string password)
        {
            // A wrong magic marker ends the handshake with false before anything is sent.
            if (!Eq(ReadN(Magic.Length), Magic)) return false;
            byte[] salt = ReadN(16);
            byte[] ns = ReadN(16);
            Derive(password, salt);
            byte[] ack = Hmac(macKey, ns, Encoding.ASCII.GetBytes("viewer"));
            s.Write(ack, 0, 32);
            s.Flush();

            byte[] answer = ReadN(32);
            // True means the host derived the same MAC key, so both sides now hold the same keys.
            return Eq(answer, Hmac(macKey, ns, Encoding.ASCII.GetBytes("host")));
        }

        // Sifreli bir cerceve gonder.
        public void Send(byte type, byte[] payload)
        {
            // The body is one type byte followed by the payload. A null payload is sent as an
            // empty one.
            if (payload == null) payload = new byte[0];
            byte[] body = new byte[payload.Length + 1];
            body[0] = type;
            Buffer.BlockCopy(payload, 0, body, 1, payload.Length);

            byte[] iv = new byte[16];
            rng.GetBytes(iv);

            byte[] enc;
            using (var a = Aes.Create())
            {
                a.Key = encKey;
                a.IV = iv;
                a.Mode = CipherMode.CBC;
                a.Padding = PaddingMode.PKCS7;
                using (var e = a.CreateEncryptor())
                    enc = e.TransformFinalBlock(body, 0, body.Length);
            }

            lock (sendLock)
            {
                byte[] seq = BitConverter.GetBytes(sendSeq++);
                byte[] tag = Hmac(macKey, seq, iv, enc);
                // The length prefix counts the IV, ciphertext and tag, but not itself. For
                // example, a 10-byte payload makes an 11-byte body, which encrypts to 16 bytes, so
                // the prefix is 16+16+32 = 64.
                byte[] len = BitConverter.GetBytes(16 + enc.Length + 32);
                s.Write(len, 0, 4);
                s.Write(iv, 0, 16);
                s.Write(enc, 0, enc.Length);
                s.Write(tag, 0, 32);
                s.Flush();
            }
        }

        // Bir cerceve al ve coz; turu dondurur, govde payload'a yazilir.
        public byte Receive(out byte[] payload)
        {
            int len = BitConverter.ToInt32(ReadN(4), 0);
            // The minimum of 64 bytes is one IV, one AES block and one tag. The upper limit is
            // checked before the buffer is allocated.
            if (len < 16 + 16 + 32 || len > 64 * 1024 * 1024) throw new InvalidDataException();
            byte[] body = ReadN(len);
            byte[] iv = new byte[16];
            Buffer.BlockCopy(body, 0, iv, 0, 16);
            int encLen = len - 16 - 32;
            byte[] enc = new byte[encLen];
            Buffer.BlockCopy(body, 16, enc, 0, encLen);
            byte[] tag = new byte[32];
            Buffer.BlockCopy(body, 16 + encLen, tag, 0, 32);

            byte[] expect = Hmac(macKey, BitConverter.GetBytes(recvSeq), iv, enc);
            // The MAC is checked before decryption. recvSeq advances only when the check passes,
            // so a bad frame throws without moving the counter.
            if (!Eq(tag, expect)) throw new InvalidDataException("MAC");
            recvSeq++;

            byte[] pt;
            using (var a = Aes.Create())
            {
                a.Key = encKey;
                a.IV = iv;
                a.Mode = CipherMode.CBC;
                a.Padding = PaddingMode.PKCS7;
                using (var d = a.CreateDecryptor())
                    pt = d.TransformFinalBlock(enc, 0, enc.Length);
            }
            // The first decrypted byte is the frame type, and the rest is the payload.
            payload = new byte[pt.Length - 1];
            Buffer.BlockCopy(pt, 1, payload, 0, payload.Length);
            return pt[0];
        }

        public void Dispose()
        {
            // Closes the wrapped stream and ignores any errors from doing so.
            try { s.Close(); } catch { }
        }
    }
}
