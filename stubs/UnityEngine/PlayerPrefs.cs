// Stands in for UnityEngine.PlayerPrefs: string preferences kept in PlayerPrefs.json under Application.persistentDataPath.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, string> values;
        static string loadedFrom;

        static Dictionary<string, string> Values
        {
            get
            {
                var file = System.IO.Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
                if (loadedFrom != file)
                {
                    loadedFrom = file;
                    values = File.Exists(file) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
                }
                return values;
            }
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (gate) return Values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static bool HasKey(string key)
        {
            lock (gate) return Values.ContainsKey(key);
        }

        public static void SetString(string key, string value)
        {
            lock (gate)
            {
                Values[key] = value;
                // Unlike Unity, which keeps changes in memory until Save or application quit, this
                // stub writes the whole file on every SetString.
                Save();
            }
        }

        public static void Save()
        {
            lock (gate)
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(loadedFrom ?? System.IO.Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"), JsonSerializer.Serialize(Values));
            }
        }
    }
}
