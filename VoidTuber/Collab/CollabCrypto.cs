using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VTuber.Collab
{
    /// <summary>
    /// Encryption for a collab: data is encrypted and authenticated with keys
    /// derived from the invite secret.
    /// </summary>
    public sealed class CollabCrypto
    {
        readonly byte[] encKey;   // AES-256
        readonly byte[] macKey;

        const int Iv = 16, Mac = 16;

        /// <summary>
        /// Both subkeys are 32 bytes; changing either info string changes every derived key, so
        /// existing sealed data and file ids stop matching.
        /// </summary>
        public CollabCrypto(byte[] secret)
        {
            // One secret, two subkeys (HKDF-expand by hand: HMAC with a fixed info string).
            using var hmac = new HMACSHA256(secret);
            encKey = hmac.ComputeHash(Encoding.ASCII.GetBytes("vtl collab v1 encryption"));
            macKey = hmac.ComputeHash(Encoding.ASCII.GetBytes("vtl collab v1 authentication"));
        }

        /// <summary>Content-addressed name for a bundle: HMAC keeps it from
        /// revealing the bundle hash to anyone who can't read it either.</summary>
        public string FileId(byte[] sha256)
        {
            using var hmac = new HMACSHA256(macKey);
            // Truncated to 16 bytes, giving a 32-character hex name.
            return Invite.Hex(hmac.ComputeHash(sha256).Take(16).ToArray());
        }

        /// <summary>IV || ciphertext || tag. The tag is over IV+ciphertext, so a
        /// guest can reject garbage before spending memory on it.</summary>
        public byte[] Seal(byte[] plain, int offset, int count)
        {
            using var aes = Aes.Create();
            aes.Key = encKey;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // A fresh random IV per call means sealing the same plaintext twice gives different
            // output.
            aes.GenerateIV();
            byte[] ct;
            using (var enc = aes.CreateEncryptor()) ct = enc.TransformFinalBlock(plain, offset, count);

            // Sizes: 16-byte IV, ciphertext padded to a multiple of 16 (always at least one block,
            // even for count 0), 16-byte truncated tag. Sealing 1 MiB yields 1048576+16+16+16 =
            // 1048624 bytes.
            byte[] outbuf = new byte[Iv + ct.Length + Mac];
            Buffer.BlockCopy(aes.IV, 0, outbuf, 0, Iv);
            Buffer.BlockCopy(ct, 0, outbuf, Iv, ct.Length);
            using (var hmac = new HMACSHA256(macKey))
                Buffer.BlockCopy(hmac.ComputeHash(outbuf, 0, Iv + ct.Length), 0,
                                 outbuf, Iv + ct.Length, Mac);
            return outbuf;
        }
        public byte[] Seal(byte[] plain) => Seal(plain, 0, plain.Length);

        /// <returns>plaintext, or null if the tag doesn't verify / padding is bad.</returns>
        public byte[] Open(byte[] data, int offset, int count)
        {
            // Smallest valid input is IV + one block + tag = 48 bytes; anything not block-aligned
            // after removing IV and tag cannot be ours.
            if (count < Iv + Mac + 16 || (count - Iv - Mac) % 16 != 0) return null;

            // Constant-time-ish compare; not that the threat model makes it
            // matter much, but MAC checks should never short-circuit.
            using (var hmac = new HMACSHA256(macKey))
            {
                // The tag is checked before any decryption, so tampered data never reaches the
                // cipher.
                byte[] expect = hmac.ComputeHash(data, offset, count - Mac);
                int bad = 0;
                // Accumulates all differences instead of returning at the first mismatch, so
                // timing does not depend on where bytes differ.
                for (int i = 0; i < Mac; i++)
                    bad |= expect[i] ^ data[offset + count - Mac + i];
                if (bad != 0) return null;
            }

            try
            {
                using var aes = Aes.Create();
                aes.Key = encKey;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] iv = new byte[Iv];
                Buffer.BlockCopy(data, offset, iv, 0, Iv);
                aes.IV = iv;
                using var dec = aes.CreateDecryptor();
                return dec.TransformFinalBlock(data, offset + Iv, count - Iv - Mac);
            }
            catch (CryptographicException) { return null; }
        }

        /// <summary>Chunked seal of a file. Chunks are [u32 len][sealed bytes]...
        /// so the receiver can decrypt while still downloading.</summary>
        public void SealFile(Stream input, Stream output, Action<float> progress = null)
        {
            // 1 MiB plaintext chunks; each sealed chunk is 1048624 bytes, under the 2 MiB cap
            // OpenFile enforces.
            byte[] buf = new byte[1 << 20];
            // Progress is only reported for seekable inputs with a known nonzero length.
            long total = input.CanSeek ? input.Length : 0, done = 0;
            int n;
            while ((n = ReadFull(input, buf)) > 0)
            {
                byte[] sealedChunk = Seal(buf, 0, n);
                // Length prefix uses BitConverter, so it is in the machine's native byte order on
                // both ends.
                output.Write(BitConverter.GetBytes(sealedChunk.Length), 0, 4);
                output.Write(sealedChunk, 0, sealedChunk.Length);
                done += n;
                if (total > 0) progress?.Invoke((float)done / total);
            }
        }

        public bool OpenFile(Stream input, Stream output)
        {
            byte[] len = new byte[4];
            // A clean end is an empty read of the length field; a partial length prefix is a cut
            // stream and fails.
            int got;
            while ((got = ReadFull(input, len)) == 4)
            {
                int n = BitConverter.ToInt32(len, 0);
                // Rejects lengths that a 1 MiB chunk could never produce before allocating for
                // them.
                if (n <= 0 || n > (1 << 21)) return false;
                byte[] sealedChunk = new byte[n];
                if (ReadFull(input, sealedChunk) != n) return false;
                byte[] plain = Open(sealedChunk, 0, n);
                if (plain == null) return false;
                // Chunks are written as they verify, so output may hold earlier chunks when a
                // later one fails.
                output.Write(plain, 0, plain.Length);
            }
            return got == 0;
        }

        static int ReadFull(Stream s, byte[] buf)
        {
            int got = 0, r;
            while (got < buf.Length && (r = s.Read(buf, got, buf.Length - got)) > 0) got += r;
            return got;
        }
    }
}
