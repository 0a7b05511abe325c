// Stand-in of the Unity engine (not Unity's code): JsonUtility with Unity's field rules
// (public or [SerializeField] fields, [Serializable] classes, arrays and List<T>, enums as numbers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly object Skip = new object();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (IsEngineObject(t) && !IsScript(t)) throw new ArgumentException("JsonUtility.ToJson does not support engine types.");
            if (Kind(t) != K.Obj && !IsScript(t)) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint ? 0 : -1, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) { var o = FromJson(json, typeof(T)); return o == null ? default : (T)o; }
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return null;
            if (IsEngineObject(type)) throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            var obj = New(type);
            Fill(obj, Root(json), 0);
            return obj;
        }

        // ---- type rules ----
        enum K { None, Str, Bool, Int, Float, Enum, Ref, Arr, List, Obj }
        static bool IsEngineObject(Type t) => typeof(Object).IsAssignableFrom(t);
        static bool IsScript(Type t) => typeof(MonoBehaviour).IsAssignableFrom(t) || typeof(ScriptableObject).IsAssignableFrom(t);
        static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, K> kinds = new System.Collections.Concurrent.ConcurrentDictionary<Type, K>();
        static K Kind(Type t) => kinds.GetOrAdd(t, KindOf);
        static K KindOf(Type t)
        {
            if (t == typeof(string)) return K.Str;
            if (t == typeof(bool)) return K.Bool;
            if (t == typeof(float) || t == typeof(double)) return K.Float;
            if (t.IsEnum) return K.Enum;
            if (t.IsPrimitive) return t == typeof(IntPtr) || t == typeof(UIntPtr) ? K.None : K.Int;
            if (IsEngineObject(t)) return K.Ref;
            if (t.IsArray) return t.GetArrayRank() == 1 && Elem(t.GetElementType()) ? K.Arr : K.None;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Elem(t.GetGenericArguments()[0]) ? K.List : K.None;
            if (t.IsAbstract || t.IsInterface || t.IsPointer || typeof(Delegate).IsAssignableFrom(t) || (t.Namespace ?? "").StartsWith("System")) return K.None;
#pragma warning disable SYSLIB0050
            if ((t.Attributes & TypeAttributes.Serializable) != 0 || (t.IsValueType && t.Namespace == "UnityEngine")) return K.Obj;
#pragma warning restore SYSLIB0050
            return K.None;
        }
        static bool Elem(Type e) { var k = Kind(e); return k != K.None && k != K.Arr && k != K.List; }
        static Type ElemType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return c != null ? c.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }
        static IEnumerable<FieldInfo> Fields(Type t, int depth)
        {
            foreach (var f in SerializedFields.Of(t))
            {
                var k = Kind(f.FieldType);
                if (k == K.None) continue;
                if (depth >= MaxDepth && (k == K.Obj || k == K.Arr || k == K.List) && !f.FieldType.IsValueType) continue;
                yield return f;
            }
        }

        // ---- writer (indent < 0: compact) ----
        static void NewLine(StringBuilder sb, int indent) { if (indent >= 0) sb.Append('\n').Append(' ', indent * 4); }
        static void WriteObject(StringBuilder sb, object o, int indent, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(o.GetType(), depth))
            {
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, indent < 0 ? -1 : indent + 1);
                WriteString(sb, f.Name);
                sb.Append(indent < 0 ? ":" : ": ");
                WriteValue(sb, f.FieldType, f.GetValue(o), indent < 0 ? -1 : indent + 1, depth + 1);
            }
            if (!first) NewLine(sb, indent);
            sb.Append('}');
        }
        static void WriteValue(StringBuilder sb, Type t, object v, int indent, int depth)
        {
            switch (Kind(t))
            {
                case K.Str: WriteString(sb, (string)v ?? ""); break;
                case K.Bool: sb.Append((bool)v ? "true" : "false"); break;
                case K.Int: sb.Append(Convert.ToString(t == typeof(char) ? (int)(char)v : v, Inv)); break;
                case K.Enum: sb.Append(Convert.ToString(Convert.ChangeType(v, Enum.GetUnderlyingType(t)), Inv)); break;
                case K.Float:
                    {
                        double d = v is float f ? f : (double)v;
                        string s = v is float f2 ? f2.ToString("R", Inv) : d.ToString("R", Inv);
                        if (double.IsNaN(d)) s = "NaN"; else if (double.IsInfinity(d)) s = d > 0 ? "Infinity" : "-Infinity";
                        else if (s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) s += ".0";
                        sb.Append(s);
                        break;
                    }
                case K.Ref: sb.Append("{\"instanceID\":").Append(InstanceId(v)).Append('}'); break;
                case K.Arr:
                case K.List:
                    {
                        var e = ElemType(t);
                        sb.Append('[');
                        int n = 0;
                        if (v != null)
                            foreach (var item in (IEnumerable)v)
                            {
                                if (n++ > 0) sb.Append(',');
                                NewLine(sb, indent < 0 ? -1 : indent + 1);
                                WriteValue(sb, e, item, indent < 0 ? -1 : indent + 1, depth + 1);
                            }
                        if (n > 0) NewLine(sb, indent);
                        sb.Append(']');
                        break;
                    }
                case K.Obj: WriteObject(sb, v ?? New(t), indent, depth); break;
            }
        }
        static int InstanceId(object o) => o is Object u && u != null ? u.GetInstanceID() : 0;
        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        // ---- reader: objects -> Dictionary, arrays -> List, numbers -> Num (raw text), strings, bools, null ----
        sealed class Num { public string text; }
        static Dictionary<string, object> Root(string json)
        {
            int i = 0;
            object v;
            try { v = Parse(json, ref i); Ws(json, ref i); if (i < json.Length) throw new FormatException("unexpected text after the value"); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { throw new ArgumentException("JSON parse error: " + e.Message); }
            return v as Dictionary<string, object> ?? throw new ArgumentException("JSON must represent an object type.");
        }
        static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        static object Parse(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("The document is empty.");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    if (s[i] != '"') throw new FormatException("Missing a name for object member.");
                    var key = Str(s, ref i);
                    Ws(s, ref i);
                    if (s[i++] != ':') throw new FormatException("Missing a colon after a name of object member.");
                    d[key] = Parse(s, ref i);
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; return d; }
                    throw new FormatException("Missing a comma or '}' after an object member.");
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Ws(s, ref i);
                if (s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(Parse(s, ref i));
                    Ws(s, ref i);
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; return l; }
                    throw new FormatException("Missing a comma or ']' after an array element.");
                }
            }
            if (c == '"') return Str(s, ref i);
            foreach (var (word, val) in new[] { ("true", (object)true), ("false", false), ("null", null) })
                if (string.CompareOrdinal(s, i, word, 0, word.Length) == 0) { i += word.Length; return val; }
            int st = i;
            while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '-' || s[i] == '+' || s[i] == '.')) i++;
            var text = s.Substring(st, i - st);
            if (!double.TryParse(text, NumberStyles.Float, Inv, out _)) throw new FormatException("Invalid value.");
            return new Num { text = text };
        }
        static string Str(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                c = s[i++];
                switch (c)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u': sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, Inv)); i += 4; break;
                    default: sb.Append(c); break;
                }
            }
        }

        // ---- filling objects: fields absent from the JSON keep what the constructor gave them ----
        static object Fill(object target, Dictionary<string, object> d, int depth)
        {
            foreach (var f in Fields(target.GetType(), depth))
            {
                if (!d.TryGetValue(f.Name, out var node)) continue;
                var v = Read(f.FieldType, node, f.GetValue(target), depth + 1);
                if (v != Skip) f.SetValue(target, v);
            }
            return target;
        }
        static object Read(Type t, object node, object existing, int depth)
        {
            if (node == null) return Skip;
            var k = Kind(t);
            switch (k)
            {
                case K.Str:
                    return node is string s ? s : node is Num n ? n.text : node is bool b ? (b ? "true" : "false") : Skip;
                case K.Bool:
                    return node is bool bb ? bb : node is Num nb ? double.Parse(nb.text, Inv) != 0 : Skip;
                case K.Int: case K.Float: case K.Enum:
                    {
                        string text = node is Num nn ? nn.text : node is string ss ? ss.Trim() : node is bool b2 ? (b2 ? "1" : "0") : null;
                        if (text == null) return Skip;
                        var target = k == K.Enum ? Enum.GetUnderlyingType(t) : t == typeof(char) ? typeof(ushort) : t;
                        object val;
                        if (k == K.Float) { if (!double.TryParse(text, NumberStyles.Float, Inv, out var dv)) return Skip; val = t == typeof(float) ? (object)(float)dv : dv; }
                        else if (long.TryParse(text, NumberStyles.Integer, Inv, out var lv)) val = Unchecked(lv, target);
                        else if (ulong.TryParse(text, NumberStyles.Integer, Inv, out var uv)) val = Convert.ChangeType(uv, target, Inv);
                        else if (double.TryParse(text, NumberStyles.Float, Inv, out var dv2)) val = Unchecked((long)Math.Truncate(dv2), target);
                        else if (k == K.Enum && Enum.TryParse(t, text, out var ev)) return ev;
                        else return Skip;
                        return k == K.Enum ? Enum.ToObject(t, val) : t == typeof(char) ? (char)(ushort)val : val;
                    }
                case K.Ref: return Skip;
                case K.Arr:
                case K.List:
                    {
                        if (node is not List<object> items) return Skip;
                        var e = ElemType(t);
                        var list = k == K.Arr ? (IList)Array.CreateInstance(e, items.Count) : (IList)Activator.CreateInstance(t);
                        for (int i = 0; i < items.Count; i++)
                        {
                            var v = Read(e, items[i], null, depth + 1);
                            if (v == Skip) v = Kind(e) == K.Obj || e.IsValueType ? New(e) : Kind(e) == K.Str ? "" : null;
                            if (k == K.Arr) list[i] = v; else list.Add(v);
                        }
                        return list;
                    }
                case K.Obj:
                    return node is Dictionary<string, object> d ? Fill(existing ?? New(t), d, depth) : Skip;
            }
            return Skip;
        }
        static object Unchecked(long v, Type t)
        {
            unchecked
            {
                if (t == typeof(int)) return (int)v; if (t == typeof(long)) return v; if (t == typeof(short)) return (short)v;
                if (t == typeof(byte)) return (byte)v; if (t == typeof(sbyte)) return (sbyte)v; if (t == typeof(ushort)) return (ushort)v;
                if (t == typeof(uint)) return (uint)v; if (t == typeof(ulong)) return (ulong)v;
            }
            return Convert.ChangeType(v, t, Inv);
        }
    }
}
