// Stand-in of the Unity engine (not Unity's code): turns audio file bytes into interleaved float
// samples for DownloadHandlerAudioClip: WAV read here by hand, OGG Vorbis with NVorbis, MP3 with NLayer.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    internal static class AudioDecode
    {
        internal sealed class Pcm { public float[] data; public int channels, frequency; }

        /// <summary>Decodes by the file's own signature, falling back to <paramref name="type"/>; throws on bad data.</summary>
        internal static Pcm Decode(byte[] b, AudioType type)
        {
            if (b == null || b.Length < 4) throw new InvalidDataException("empty audio file");
            if (Tag(b, 0, "RIFF")) return Wav(b);
            if (Tag(b, 0, "OggS")) return Ogg(b);
            if (Tag(b, 0, "ID3") || (b[0] == 0xFF && (b[1] & 0xE0) == 0xE0)) return Mp3(b);
            return type switch
            {
                AudioType.WAV => Wav(b), AudioType.OGGVORBIS => Ogg(b), AudioType.MPEG => Mp3(b),
                _ => throw new InvalidDataException("unknown audio format"),
            };
        }

        static bool Tag(byte[] b, int at, string s)
        {
            if (b.Length < at + s.Length) return false;
            for (int i = 0; i < s.Length; i++) if (b[at + i] != s[i]) return false;
            return true;
        }

        static Pcm Wav(byte[] b)
        {
            if (!Tag(b, 0, "RIFF") || !Tag(b, 8, "WAVE")) throw new InvalidDataException("not a RIFF/WAVE file");
            int fmt = -1, ch = 0, rate = 0, bits = 0, align = 0, dataAt = -1, dataLen = 0;
            for (int p = 12; p + 8 <= b.Length;)
            {
                int len = BitConverter.ToInt32(b, p + 4);
                int body = p + 8;
                if (len < 0 || body + (long)len > b.Length) len = b.Length - body;   // streamed/truncated files
                if (Tag(b, p, "fmt ") && len >= 16)
                {
                    fmt = BitConverter.ToUInt16(b, body); ch = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4); align = BitConverter.ToUInt16(b, body + 12);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (fmt == 0xFFFE && len >= 26) fmt = BitConverter.ToUInt16(b, body + 24);   // extensible: sub-format GUID
                }
                else if (Tag(b, p, "data")) { dataAt = body; dataLen = len; }
                p = body + len + (len & 1);
            }
            if (fmt < 0 || dataAt < 0) throw new InvalidDataException("WAV without fmt or data chunk");
            if (ch <= 0 || rate <= 0) throw new InvalidDataException("WAV with no channels or rate");
            int bps = bits / 8;
            if (!(fmt == 1 && bps >= 1 && bps <= 4) && !(fmt == 3 && (bps == 4 || bps == 8)))
                throw new InvalidDataException($"unsupported WAV encoding (format {fmt}, {bits} bits)");
            if (align < bps * ch) align = bps * ch;
            int frames = dataLen / align;
            var d = new float[frames * ch];
            for (int f = 0; f < frames; f++)
                for (int c = 0; c < ch; c++)
                {
                    int o = dataAt + f * align + c * bps;
                    d[f * ch + c] = fmt == 3
                        ? (bps == 4 ? BitConverter.ToSingle(b, o) : (float)BitConverter.ToDouble(b, o))
                        : bps switch
                        {
                            1 => (b[o] - 128) / 128f,
                            2 => BitConverter.ToInt16(b, o) / 32768f,
                            3 => ((b[o] | (b[o + 1] << 8) | (b[o + 2] << 16)) << 8 >> 8) / 8388608f,
                            _ => BitConverter.ToInt32(b, o) / 2147483648f,
                        };
                }
            return new Pcm { data = d, channels = ch, frequency = rate };
        }

        static Pcm Ogg(byte[] b)
        {
            using var r = new NVorbis.VorbisReader(new MemoryStream(b), true);
            return Collect(r.Channels, r.SampleRate, (buf, n) => r.ReadSamples(buf, 0, n));
        }

        static Pcm Mp3(byte[] b)
        {
            using var r = new NLayer.MpegFile(new MemoryStream(b));
            return Collect(r.Channels, r.SampleRate, (buf, n) => r.ReadSamples(buf, 0, n));
        }

        static Pcm Collect(int ch, int rate, Func<float[], int, int> read)
        {
            if (ch <= 0 || rate <= 0) throw new InvalidDataException("audio stream without channels or rate");
            var all = new List<float>();
            var buf = new float[4096 * ch];
            int n;
            while ((n = read(buf, buf.Length)) > 0) all.AddRange(new ArraySegment<float>(buf, 0, n));
            if (all.Count < ch) throw new InvalidDataException("audio stream holds no samples");
            var d = all.ToArray();
            if (d.Length % ch != 0) Array.Resize(ref d, d.Length - d.Length % ch);
            return new Pcm { data = d, channels = ch, frequency = rate };
        }
    }
}
