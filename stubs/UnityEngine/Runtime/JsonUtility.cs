// Stand-in for Unity's JsonUtility, written from the game's callers, with Unity's field rules: the public and
// [SerializeField] instance fields (not static, readonly or [NonSerialized]) of the object and of nested
// [Serializable] classes and structs; no properties or dictionaries; enums as numbers; arrays and List<T> of
// those (not nested); a null nested object is written as a default one, a null string as "", a null list as [].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// ToJson sends the object through Writer, which takes each type's fields from Fields and
    /// recurses into nested composites, lists and arrays up to MaxDepth. Fields builds each type's
    /// list once, base class first, and keeps it in a cache behind a lock. FromJson and
    /// FromJsonOverwrite first Parse the text into a tree of dictionaries, lists, strings, bools,
    /// nulls and Number nodes. Fill then walks the same field list, and for each key found it sets
    /// the field through Convert. When Convert cannot use the node, Fill leaves that field at its
    /// old value.
    /// </summary>
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) { return ToJson(obj, false); }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var w = new Writer(prettyPrint);
            w.WriteObject(obj, obj.GetType(), 0);
            return w.ToString();
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            var tree = Parse(json);
            if (tree == null) return null;
            // MonoBehaviour and ScriptableObject types are built here like any class, where
            // Unity's FromJson throws ArgumentException for UnityEngine.Object types and supports
            // them only through FromJsonOverwrite.
            object obj = Create(type);
            Fill(ref obj, type, tree, 0);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            var tree = Parse(json);
            if (tree == null) return;
            object obj = objectToOverwrite;
            Fill(ref obj, obj.GetType(), tree, 0);
        }

        // ---- which fields --------------------------------------------------------------------------------

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType) && !IsEngineObjectBase(t); t = t.BaseType)
                    chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && !IsEngineValue(t)) continue;
                        if (f.Name.Contains('<')) continue; // auto-property backing fields
                        if (!Supported(f.FieldType)) continue;
                        list.Add(f);
                    }
                }
                var result = list.ToArray();
                fieldCache[type] = result;
                return result;
            }
        }

        // Unity's own value types are written with their public names (Rect: x, y, width, height).
        static string JsonName(FieldInfo f)
        {
            string n = f.Name;
            if (!n.StartsWith("m_", StringComparison.Ordinal) || !IsEngineValue(f.DeclaringType)) return n;
            n = n.Substring(2);
            if (n == "XMin") return "x";
            if (n == "YMin") return "y";
            return n.Length == 0 ? n : char.ToLowerInvariant(n[0]) + n.Substring(1);
        }

        // Object, Component, Behaviour and MonoBehaviour add no fields of their own.
        static bool IsEngineObjectBase(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour);
        }

        // Unity's own value types (Vector3, Color, ...): serialized by their fields.
        static bool IsEngineValue(Type t)
        {
            return t.IsValueType && t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal) && !t.IsEnum;
        }

        static bool IsPrimitive(Type t)
        {
            return t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(double)
                || t == typeof(long) || t == typeof(uint) || t == typeof(ulong) || t == typeof(short) || t == typeof(ushort)
                || t == typeof(byte) || t == typeof(sbyte) || t == typeof(char) || t.IsEnum;
        }

        static bool IsComposite(Type t)
        {
            if (t.IsAbstract || t.IsInterface || t.IsPointer || t.IsArray || t.IsPrimitive || t == typeof(string)) return false;
            if (typeof(Object).IsAssignableFrom(t)) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return false;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            // .NET's own serializable types (Dictionary, HashSet, ...) are not Unity-serializable.
            if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.", StringComparison.Ordinal))) return false;
            return IsEngineValue(t) || t.IsDefined(typeof(SerializableAttribute), false);
        }

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        static bool Supported(Type t)
        {
            if (IsPrimitive(t) || IsComposite(t) || typeof(Object).IsAssignableFrom(t)) return true;
            var e = ElementType(t);
            return e != null && ElementType(e) == null && (IsPrimitive(e) || IsComposite(e) || typeof(Object).IsAssignableFrom(e));
        }

        static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- writing ---------------------------------------------------------------------------------------

        sealed class Writer
        {
            readonly StringBuilder sb = new StringBuilder();
            readonly bool pretty;
            int indent;

            public Writer(bool pretty) { this.pretty = pretty; }

            public override string ToString() { return sb.ToString(); }

            void NewLine()
            {
                if (!pretty) return;
                sb.Append('\n');
                sb.Append(' ', indent * 4);
            }

            public void WriteObject(object obj, Type type, int depth)
            {
                sb.Append('{');
                indent++;
                bool first = true;
                foreach (var f in Fields(type))
                {
                    if (depth >= MaxDepth && IsComposite(f.FieldType) && !f.FieldType.IsValueType) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine();
                    WriteString(JsonName(f));
                    sb.Append(pretty ? ": " : ":");
                    WriteValue(obj == null ? null : f.GetValue(obj), f.FieldType, depth + 1);
                }
                indent--;
                if (!first) NewLine();
                sb.Append('}');
            }

            void WriteValue(object value, Type t, int depth)
            {
                if (t == typeof(string)) { WriteString((string)value ?? ""); return; }
                if (t == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
                if (t == typeof(float)) { WriteFloat((float)value); return; }
                if (t == typeof(double)) { WriteDouble((double)value); return; }
                if (t.IsEnum) { sb.Append(System.Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
                if (t == typeof(char)) { sb.Append(((int)(char)value).ToString(CultureInfo.InvariantCulture)); return; }
                if (t.IsPrimitive) { sb.Append(System.Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
                if (typeof(Object).IsAssignableFrom(t))
                {
                    var o = value as Object;
                    sb.Append(pretty ? "{\n" : "{");
                    if (pretty) sb.Append(' ', (indent + 1) * 4);
                    sb.Append(pretty ? "\"instanceID\": " : "\"instanceID\":");
                    sb.Append(o != null ? o.GetHashCode().ToString(CultureInfo.InvariantCulture) : "0");
                    NewLine();
                    sb.Append('}');
                    return;
                }
                var element = ElementType(t);
                if (element != null)
                {
                    sb.Append('[');
                    indent++;
                    bool first = true;
                    if (value is IList list)
                        foreach (var item in list)
                        {
                            if (!first) sb.Append(',');
                            first = false;
                            NewLine();
                            WriteValue(item, element, depth);
                        }
                    indent--;
                    if (!first) NewLine();
                    sb.Append(']');
                    return;
                }
                // A nested serializable object; null is written as a default one.
                if (value == null && depth <= MaxDepth)
                {
                    try { value = Create(t); } catch (Exception) { }
                }
                WriteObject(value, t, depth);
            }

            void WriteFloat(float v)
            {
                if (float.IsNaN(v)) { sb.Append("NaN"); return; }
                if (float.IsInfinity(v)) { sb.Append(v > 0 ? "Infinity" : "-Infinity"); return; }
                string s = v.ToString("R", CultureInfo.InvariantCulture);
                sb.Append(s);
                if (s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) sb.Append(".0");
            }

            void WriteDouble(double v)
            {
                if (double.IsNaN(v)) { sb.Append("NaN"); return; }
                if (double.IsInfinity(v)) { sb.Append(v > 0 ? "Infinity" : "-Infinity"); return; }
                string s = v.ToString("R", CultureInfo.InvariantCulture);
                sb.Append(s);
                if (s.IndexOfAny(new[] { '.', 'E', 'e' }) < 0) sb.Append(".0");
            }

            void WriteString(string s)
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
                        case '\b': sb.Append("\\b"); break;
                        case '\f': sb.Append("\\f"); break;
                        default:
                            if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                            else sb.Append(c);
                            break;
                    }
                }
                sb.Append('"');
            }
        }

        // ---- reading ---------------------------------------------------------------------------------------

        // A number keeps its text so each field parses it at its own precision.
        sealed class Number
        {
            public readonly string text;
            public Number(string text) { this.text = text; }
        }

        static Dictionary<string, object> Parse(string json)
        {
            // A null json throws ArgumentNullException here, where Unity's FromJson returns null
            // and its FromJsonOverwrite returns without changing the object.
            if (json == null) throw new ArgumentNullException(nameof(json));
            if (json.Trim().Length == 0) return null;
            var p = new Parser(json);
            object root = p.ReadValue();
            p.End();
            if (root is Dictionary<string, object> d) return d;
            throw new ArgumentException("JSON must represent an object type.");
        }

        sealed class Parser
        {
            readonly string s;
            int i;

            public Parser(string s) { this.s = s; }

            Exception Error(string what)
            {
                return new ArgumentException("JSON parse error: " + what + " (at character " + i + ")");
            }

            void Skip()
            {
                while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++;
            }

            public void End()
            {
                Skip();
                if (i < s.Length) throw Error("The document root must not be followed by other values.");
            }

            public object ReadValue()
            {
                Skip();
                if (i >= s.Length) throw Error("The document is empty.");
                char c = s[i];
                if (c == '{') return ReadObject();
                if (c == '[') return ReadArray();
                if (c == '"') return ReadString();
                if (c == 't' && Matches("true")) return true;
                if (c == 'f' && Matches("false")) return false;
                if (c == 'n' && Matches("null")) return null;
                if (c == 'N' && Matches("NaN")) return new Number("NaN");
                if (c == 'I' && Matches("Infinity")) return new Number("Infinity");
                if (c == '-' && i + 1 < s.Length && s[i + 1] == 'I') { i++; if (Matches("Infinity")) return new Number("-Infinity"); }
                if (c == '-' || char.IsDigit(c)) return ReadNumber();
                throw Error("Invalid value.");
            }

            bool Matches(string word)
            {
                if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
                i += word.Length;
                return true;
            }

            Dictionary<string, object> ReadObject()
            {
                var d = new Dictionary<string, object>();
                i++;
                Skip();
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Skip();
                    if (i >= s.Length || s[i] != '"') throw Error("Missing a name for object member.");
                    string key = ReadString();
                    Skip();
                    if (i >= s.Length || s[i] != ':') throw Error("Missing a colon after a name of object member.");
                    i++;
                    d[key] = ReadValue();
                    Skip();
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw Error("Missing a comma or '}' after an object member.");
                }
            }

            List<object> ReadArray()
            {
                var list = new List<object>();
                i++;
                Skip();
                if (i < s.Length && s[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(ReadValue());
                    Skip();
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return list; }
                    throw Error("Missing a comma or ']' after an array element.");
                }
            }

            string ReadString()
            {
                var sb = new StringBuilder();
                i++;
                while (i < s.Length)
                {
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (i >= s.Length) break;
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 > s.Length) throw Error("Incorrect hex digit after \\u escape in string.");
                            sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                            i += 4;
                            break;
                        default: sb.Append(e); break;
                    }
                }
                throw Error("Missing a closing quotation mark in string.");
            }

            Number ReadNumber()
            {
                int start = i;
                if (s[i] == '-') i++;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-')) i++;
                return new Number(s.Substring(start, i - start));
            }
        }

        // Sets the fields present in the tree; the others keep their values.
        static void Fill(ref object obj, Type type, Dictionary<string, object> tree, int depth)
        {
            foreach (var f in Fields(type))
            {
                if (!tree.TryGetValue(JsonName(f), out var node)) continue;
                object current = f.GetValue(obj);
                if (Convert(node, f.FieldType, current, depth + 1, out object value))
                    f.SetValue(obj, value);
            }
        }

        static bool Convert(object node, Type t, object current, int depth, out object value)
        {
            value = null;
            if (t == typeof(string))
            {
                if (node is string str) { value = str; return true; }
                if (node is Number n) { value = n.text; return true; }
                if (node is bool b) { value = b ? "true" : "false"; return true; }
                return false;
            }
            if (t == typeof(bool))
            {
                if (node is bool b) { value = b; return true; }
                if (node is Number n) { value = n.text != "0"; return true; }
                return false;
            }
            if (t.IsEnum)
            {
                if (node is Number n && long.TryParse(n.text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
                { value = Enum.ToObject(t, l); return true; }
                if (node is string name && Enum.TryParse(t, name, out object parsed)) { value = parsed; return true; }
                return false;
            }
            if (t.IsPrimitive)
            {
                string text = node is Number n ? n.text : node as string;
                if (text == null) { if (node is bool b) text = b ? "1" : "0"; else return false; }
                return ParseNumber(text, t, out value);
            }
            if (typeof(Object).IsAssignableFrom(t)) return false;
            var element = ElementType(t);
            if (element != null)
            {
                if (!(node is List<object> items)) return false;
                var buffer = new List<object>();
                foreach (var item in items)
                {
                    object existing = IsComposite(element) ? Create(element) : null;
                    if (Convert(item, element, existing, depth, out object v)) buffer.Add(v);
                    else buffer.Add(element.IsValueType ? Activator.CreateInstance(element) : (element == typeof(string) ? "" : existing));
                }
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(element, buffer.Count);
                    for (int k = 0; k < buffer.Count; k++) arr.SetValue(buffer[k], k);
                    value = arr;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var v in buffer) list.Add(v);
                    value = list;
                }
                return true;
            }
            if (IsComposite(t))
            {
                if (!(node is Dictionary<string, object> d)) return false;
                if (depth > MaxDepth) return false;
                object target = current ?? Create(t);
                Fill(ref target, t, d, depth);
                value = target;
                return true;
            }
            return false;
        }

        static bool ParseNumber(string text, Type t, out object value)
        {
            var inv = CultureInfo.InvariantCulture;
            value = null;
            if (t == typeof(float))
            {
                if (text == "NaN") { value = float.NaN; return true; }
                if (text == "Infinity") { value = float.PositiveInfinity; return true; }
                if (text == "-Infinity") { value = float.NegativeInfinity; return true; }
                if (float.TryParse(text, NumberStyles.Float, inv, out float f)) { value = f; return true; }
                return false;
            }
            if (t == typeof(double))
            {
                if (text == "NaN") { value = double.NaN; return true; }
                if (text == "Infinity") { value = double.PositiveInfinity; return true; }
                if (text == "-Infinity") { value = double.NegativeInfinity; return true; }
                if (double.TryParse(text, NumberStyles.Float, inv, out double d)) { value = d; return true; }
                return false;
            }
            if (!decimal.TryParse(text, NumberStyles.Float, inv, out decimal m))
                return false;
            m = decimal.Truncate(m);
            try
            {
                if (t == typeof(char)) value = (char)(ushort)m;
                else value = System.Convert.ChangeType(m, t, inv);
                return true;
            }
            catch (OverflowException) { return false; }
        }
    }
}
