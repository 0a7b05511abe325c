/*
 * Parses JSON text into plain .NET values and writes such values back out as JSON. Parse calls
 * Value, which looks at the first non-space character and descends into objects and arrays
 * recursively. Strings go through Text, literals through Word, and numbers through a scan, all
 * sharing one ref index that always points just past what has been consumed. Write mirrors this
 * with a type switch. Get, Str, Num and Bool then read parsed trees by dotted path, which is why
 * they expect Dictionary<string, object> and double.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VTuber.Util
{
    /// Small JSON reader/writer for the talk with OBS, Discord, Twitch, the collab relay and
    /// PipeWire's tools. Objects come back as Dictionary<string, object>, arrays as List<object>,
    /// every number as double. JsonUtility can't do this: it has no dictionaries and needs a
    /// class for every shape.
    public static class Json
    {
        // ----- reading ---------------------------------------------------------

        /// <summary>Parses one JSON value; throws FormatException on bad input.</summary>
        public static object Parse(string s)
        {
            // Null input raises the same FormatException as malformed text.
            if (s == null) throw new FormatException("JSON: no text");
            int i = 0;
            var v = Value(s, ref i);
            Skip(s, ref i);
            // Only whitespace may follow the single top-level value, e.g. "1 2" fails at index 2.
            if (i < s.Length) throw new FormatException("JSON: extra text at " + i);
            return v;
        }

        static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON: unexpected end");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                // The empty object is handled before the loop, because inside it a key is
                // mandatory. So a trailing comma as in {"a":1,} fails with "key expected".
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw new FormatException("JSON: key expected at " + i);
                    string k = Text(s, ref i);
                    Skip(s, ref i);
                    Expect(s, ref i, ':');
                    // A repeated key overwrites the earlier value, so the last one wins.
                    d[k] = Value(s, ref i);
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return d;
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Skip(s, ref i);
                // An array with a trailing comma such as [1,] reaches Value at ']' and fails as an
                // unexpected character.
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return l;
                }
            }
            if (c == '"') return Text(s, ref i);
            // Word only checks a prefix, so "trueish" reads true and then fails on the text left
            // after it.
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == start || !double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double n))
                throw new FormatException("JSON: unexpected character at " + start);
            return n;
        }

        static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("JSON: '" + c + "' expected at " + i);
            i++;
        }

        static bool Word(string s, ref int i, string w)
        {
            // CompareOrdinal compares at most the characters that remain, so a literal cut off at
            // the end simply does not match.
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }

        /// <summary>
        /// Called with i on the opening quote; returns with i just past the closing quote.
        /// </summary>
        static string Text(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;                                // opening quote
            while (true)
            {
                if (i >= s.Length) throw new FormatException("JSON: unterminated string");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw new FormatException("JSON: unterminated string");
                char e = s[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        // Exactly four hex digits are taken. A surrogate pair arrives as two
                        // escapes, each appended as its own char, which together form the pair in
                        // the string.
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int u))
                            throw new FormatException("JSON: bad \\u escape at " + i);
                        sb.Append((char)u); i += 4; break;
                    default: throw new FormatException("JSON: bad escape at " + (i - 1));
                }
            }
        }

        // ----- writing ---------------------------------------------------------

        public static string Write(object v)
        {
            var sb = new StringBuilder();
            Write(sb, v);
            return sb.ToString();
        }

        /// <summary>
        /// Case order matters: string must come before IEnumerable, since a string is a sequence of
        /// chars, and IDictionary before IEnumerable, since dictionaries are enumerable too.
        /// </summary>
        static void Write(StringBuilder sb, object v)
        {
            switch (v)
            {
                case null: sb.Append("null"); break;
                case string s: Quote(sb, s); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case int n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                case long n: sb.Append(n.ToString(CultureInfo.InvariantCulture)); break;
                case double d:
                    // An integral double prints without a fraction (1 rather than 1.0 or 1E+15).
                    sb.Append(d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString(CultureInfo.InvariantCulture)
                                                                       : d.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case IDictionary d:
                {
                    sb.Append('{');
                    bool first = true;
                    foreach (DictionaryEntry kv in d)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        // Keys are written via ToString, so non-string keys become quoted text.
                        Quote(sb, kv.Key.ToString());
                        sb.Append(':');
                        Write(sb, kv.Value);
                    }
                    sb.Append('}');
                    break;
                }
                case IEnumerable l:
                {
                    sb.Append('[');
                    bool first = true;
                    foreach (var x in l)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Write(sb, x);
                    }
                    sb.Append(']');
                    break;
                }
                // Types without their own case, such as float or decimal, land here and are
                // written as quoted text, e.g. 1.5f becomes "1.5" in quotes.
                default: Quote(sb, Convert.ToString(v, CultureInfo.InvariantCulture)); break;
            }
        }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ----- path lookups ----------------------------------------------------

        /// <summary>
        /// Value at a dotted path ("payload.event.user_name"), or null. A key that itself holds
        /// dots (PipeWire's "media.class") is tried whole before the path is split.
        /// </summary>
        public static object Get(object root, string path)
        {
            if (!(root is Dictionary<string, object> d) || path == null) return null;
            // A key present with a JSON null returns null here without trying the dotted splits.
            if (d.TryGetValue(path, out var v)) return v;
            // Split points are tried left to right, and the first non-null result wins. E.g.
            // "a.b.c" tries key "a" with "b.c", then key "a.b" with "c".
            for (int dot = path.IndexOf('.'); dot >= 0; dot = path.IndexOf('.', dot + 1))
                if (d.TryGetValue(path.Substring(0, dot), out var inner))
                {
                    var r = Get(inner, path.Substring(dot + 1));
                    if (r != null) return r;
                }
            return null;
        }

        /// <summary>Text at the path; numbers come back as invariant text.</summary>
        public static string Str(object root, string path, string def = "")
        {
            // Objects, arrays, null and missing paths all give def, and numbers use invariant
            // formatting, e.g. 0.5 becomes "0.5".
            switch (Get(root, path))
            {
                case string s: return s;
                case double n: return n.ToString(CultureInfo.InvariantCulture);
                case bool b: return b ? "true" : "false";
                default: return def;
            }
        }

        public static double Num(object root, string path, double def)
        {
            // Only a parsed number counts, so a string such as "5" gives def.
            return Get(root, path) is double n ? n : def;
        }

        public static bool Bool(object root, string path, bool def = false)
        {
            // Only a JSON boolean counts, so the string "true" gives def.
            return Get(root, path) is bool b ? b : def;
        }
    }
}
