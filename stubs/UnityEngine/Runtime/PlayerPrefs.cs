// Stand-in for Unity's PlayerPrefs, written from the game's callers: kept in a file in persistentDataPath's folder
// (prefs.txt), read at first use and written by Save() and when the player quits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;
        static bool dirty;
        /// <summary>
        /// Calls lock on this object and may come from any thread here, while Unity's PlayerPrefs
        /// throws when used off the main thread.
        /// </summary>
        static readonly object gate = new object();

        /// <summary>
        /// In this stub the prefs live in a file under persistentDataPath, while Unity keeps
        /// PlayerPrefs in a place set by the platform, such as the registry on Windows and a plist
        /// on macOS.
        /// </summary>
        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.txt");

        public static int GetInt(string key, int defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        }

        public static string GetString(string key, string defaultValue)
        {
            lock (gate) return Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        }

        public static void SetInt(string key, int value) { Set(key, value); }
        public static void SetFloat(string key, float value) { Set(key, value); }
        public static void SetString(string key, string value) { Set(key, value ?? ""); }

        public static bool HasKey(string key)
        {
            lock (gate) return Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (gate) { if (Values.Remove(key)) dirty = true; }
        }

        public static void Save()
        {
            lock (gate)
            {
                if (!dirty || values == null) return;
                var sb = new StringBuilder();
                foreach (var kv in values)
                {
                    string kind, text;
                    switch (kv.Value)
                    {
                        case int i: kind = "i"; text = i.ToString(CultureInfo.InvariantCulture); break;
                        case float f: kind = "f"; text = f.ToString("R", CultureInfo.InvariantCulture); break;
                        default: kind = "s"; text = (string)kv.Value; break;
                    }
                    sb.Append(kind).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(text)).Append('\n');
                }
                try
                {
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    File.Move(tmp, FilePath, true);
                    dirty = false;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("PlayerPrefs could not be saved: " + e.Message);
                }
            }
        }

        static void Set(string key, object value)
        {
            lock (gate)
            {
                Values[key] = value;
                dirty = true;
            }
        }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values == null) Load();
                return values;
            }
        }

        // One entry a line: kind (i, f, s), key and value, tab-separated, with \t, \n and \\ escaped.
        static void Load()
        {
            values = new Dictionary<string, object>();
            string path = FilePath;
            if (!File.Exists(path)) return;
            try
            {
                foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var parts = line.Split('\t');
                    if (parts.Length != 3) continue;
                    string key = Unescape(parts[1]), text = Unescape(parts[2]);
                    switch (parts[0])
                    {
                        case "i":
                            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) values[key] = i;
                            break;
                        case "f":
                            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) values[key] = f;
                            break;
                        case "s":
                            values[key] = text;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs could not be read: " + e.Message);
            }
        }

        static string Escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
