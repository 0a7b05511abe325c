/*
 * Generates, prints and parses the shareable invite code for a collab. Create draws 24 random
 * bytes and splits them into an 8-byte room and a 16-byte secret. ToString packs those bits into
 * base32 symbols behind a VTL prefix, and Parse reverses this, returning null on any unknown
 * character or too few bits. Hex writes lowercase hex pairs and is used by RoomHex and
 * CollabCrypto.FileId.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace VTuber.Collab
{
    /// <summary>
    /// The shareable code for a collab (24 bytes: 8 room + 16 secret, base32).
    /// The alphabet has no 0/1/O/I, so codes are easy to type by hand.
    /// </summary>
    public sealed class Invite
    {
        public readonly byte[] Room;    // 8 bytes
        public readonly byte[] Secret;  // 16 bytes

        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public string RoomHex => Hex(Room);

        Invite(byte[] room, byte[] secret) { Room = room; Secret = secret; }

        public static Invite Create()
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return new Invite(bytes.Take(8).ToArray(), bytes.Skip(8).ToArray());
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (byte b in Room.Concat(Secret))
                sb.Append(Convert.ToString(b, 2).PadLeft(8, '0'));
            // 192 bits -> 39 five-bit symbols (last one is 2 bits + 3 zero pad).
            while (sb.Length % 5 != 0) sb.Append('0');

            var sym = new StringBuilder("VTL");
            // Each run of five bit characters becomes one symbol. The i % 25 check fires on
            // symbols 0, 5, 10 and so on, so the output starts with VTL- and gets a dash before
            // every fifth symbol: 8 dashes across the 39 symbols.
            for (int i = 0; i < sb.Length; i += 5)
            {
                // Dash every 5 symbols.
                if (i % 25 == 0) sym.Append('-');
                sym.Append(Alphabet[Convert.ToInt32(sb.ToString(i, 5), 2)]);
            }
            return sym.ToString();
        }

        public static Invite Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Accept lowercase and spaces.
            string t = text.Trim().ToUpperInvariant().Replace(" ", "");
            // Strip the prefix before reading symbols, because V, T and L are all in the alphabet
            // and would otherwise be read as data.
            if (t.StartsWith("VTL")) t = t.Substring(3);
            t = t.Replace("-", "");

            var bits = new StringBuilder();
            foreach (char c in t)
            {
                int v = Alphabet.IndexOf(c);
                if (v < 0) return null;
                bits.Append(Convert.ToString(v, 2).PadLeft(5, '0'));
            }
            // Fewer than 39 symbols can't fill 24 bytes. Only the first 192 bits are read below,
            // so the 3 pad bits from ToString are dropped.
            if (bits.Length < 192) return null;

            var bytes = new byte[24];
            for (int i = 0; i < 24; i++)
                bytes[i] = Convert.ToByte(bits.ToString(i * 8, 8), 2);
            return new Invite(bytes.Take(8).ToArray(), bytes.Skip(8).ToArray());
        }

        public static string Hex(byte[] b) => string.Concat(b.Select(x => x.ToString("x2")));
    }
}
