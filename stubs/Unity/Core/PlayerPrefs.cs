// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; PlayerPrefs, written from the game's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityStandIn;

namespace UnityEngine
{
    // One JSON file in persistentDataPath ({"ints":{},"floats":{},"strings":{}}), read on first use and
    // written through on every change, since a run may end at any time.
    public static class PlayerPrefs
    {
        const string FileName = "playerprefs.json";
        /// <summary>
        /// Every call locks on this gate, so any thread may read or write the values here, while
        /// Unity's PlayerPrefs throw when called off the main thread.
        /// </summary>
        static readonly object gate = new object();
        static Dictionary<string, object> values;

        static string FilePath => Path.Combine(Engine.DataPath, FileName);

        // Drops what was read, so that the next use reads the file again (the data path changed).
        internal static void Forget()
        {
            lock (gate) values = null;
        }

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                try
                {
                    if (File.Exists(FilePath))
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                        var root = doc.RootElement;
                        if (root.TryGetProperty("ints", out var ints))
                            foreach (var p in ints.EnumerateObject()) values[p.Name] = p.Value.GetInt32();
                        if (root.TryGetProperty("floats", out var floats))
                            foreach (var p in floats.EnumerateObject()) values[p.Name] = p.Value.GetSingle();
                        if (root.TryGetProperty("strings", out var strings))
                            foreach (var p in strings.EnumerateObject()) values[p.Name] = p.Value.GetString() ?? "";
                    }
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
                return values;
            }
        }

        static void Set(string key, object value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (gate)
            {
                Values[key] = value;
                Write();
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (gate) return key != null && Values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key) => Get(key, 0);
        public static int GetInt(string key, int defaultValue) => Get(key, defaultValue);
        public static float GetFloat(string key) => Get(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
        public static string GetString(string key) => Get(key, "");
        public static string GetString(string key, string defaultValue) => Get(key, defaultValue);

        public static bool HasKey(string key)
        {
            lock (gate) return key != null && Values.ContainsKey(key);
        }

        public static void DeleteKey(string key)
        {
            lock (gate)
            {
                if (key != null && Values.Remove(key)) Write();
            }
        }

        public static void DeleteAll()
        {
            lock (gate)
            {
                Values.Clear();
                Write();
            }
        }

        public static void Save()
        {
            lock (gate) Write();
        }

        // Written to a temporary file first, then moved over the old one.
        static void Write()
        {
            try
            {
                var path = FilePath;
                var tmp = path + ".tmp";
                using (var stream = File.Create(tmp))
                using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    WriteSection<int>(w, "ints", (k, v) => w.WriteNumber(k, v));
                    WriteSection<float>(w, "floats", (k, v) =>
                    {
                        if (float.IsFinite(v)) w.WriteNumber(k, v);
                        else w.WriteNumber(k, 0f);
                    });
                    WriteSection<string>(w, "strings", (k, v) => w.WriteString(k, v));
                    w.WriteEndObject();
                }
                File.Move(tmp, path, true);
            }
            catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write " + FilePath + ": " + e.Message); }
        }

        static void WriteSection<T>(Utf8JsonWriter w, string name, Action<string, T> write)
        {
            w.WriteStartObject(name);
            foreach (var kv in values)
                if (kv.Value is T v) write(kv.Key, v);
            w.WriteEndObject();
        }
    }
}
