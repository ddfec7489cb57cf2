// Stand-in for the Unity engine: PlayerPrefs kept in memory and stored in a file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Values are read from persistentDataPath/PlayerPrefs.txt at first use and written back by Save
    /// and when the process exits, as Unity does on quit. One line per key: type (i or s), key and
    /// value separated by tabs, with backslash escapes for tab, newline, carriage return and
    /// backslash. A key read as the wrong type gives the default, as in Unity.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, object> values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt");

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (gate) return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            lock (gate) Values[key] = value;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (gate) return Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            lock (gate) Values[key] = value ?? "";
        }

        public static void Save()
        {
            lock (gate) {
                if (values == null) return;
                var text = new StringBuilder();
                foreach (var pair in values) {
                    text.Append(pair.Value is int ? 'i' : 's').Append('\t').Append(Escape(pair.Key)).Append('\t');
                    text.Append(pair.Value is int i ? i.ToString(CultureInfo.InvariantCulture) : Escape((string)pair.Value)).Append('\n');
                }
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(FilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        static Dictionary<string, object> Values
        {
            get {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                        string[] parts = line.Split('\t');
                        if (parts.Length != 3) continue;
                        string key = Unescape(parts[1]);
                        if (parts[0] == "s") values[key] = Unescape(parts[2]);
                        else if (parts[0] == "i" && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) values[key] = i;
                    }
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Save(); } catch (Exception) { } };
                return values;
            }
        }

        static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char e = text[++i];
                sb.Append(e == 't' ? '\t' : e == 'n' ? '\n' : e == 'r' ? '\r' : e);
            }
            return sb.ToString();
        }
    }
}
