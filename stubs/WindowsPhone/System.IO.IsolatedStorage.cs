// Stand-in for the Windows Phone platform: IsolatedStorageSettings, persisted to settings.json in the app's storage folder.
//
// Host API: IsolatedStorageSettings.StorageFolder (set before the app first reads the settings;
// null = kept in memory only). Values are stored with a type tag (bool, string, int, long, double,
// DateTime); other values are stored as their string form.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings : IEnumerable<KeyValuePair<string, object>>
    {
        private static IsolatedStorageSettings applicationSettings;
        private static readonly object sync = new object();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly string file;

        private IsolatedStorageSettings(string folder)
        {
            if (folder != null)
            {
                Directory.CreateDirectory(folder);
                this.file = Path.Combine(folder, "settings.json");
                this.Load();
            }
        }

        public static string StorageFolder { get; set; }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (sync)
                {
                    if (applicationSettings == null)
                    {
                        applicationSettings = new IsolatedStorageSettings(StorageFolder);
                    }
                    return applicationSettings;
                }
            }
        }

        // For the host: forget the loaded settings (the next ApplicationSettings reads the file again).
        public static void Reset()
        {
            lock (sync)
            {
                applicationSettings = null;
            }
        }

        public object this[string key]
        {
            get
            {
                lock (sync)
                {
                    object v;
                    if (!this.values.TryGetValue(key, out v))
                    {
                        throw new KeyNotFoundException("The given key was not present in the dictionary: " + key);
                    }
                    return v;
                }
            }
            set
            {
                lock (sync)
                {
                    this.values[key] = value;
                }
            }
        }

        public int Count
        {
            get { lock (sync) { return this.values.Count; } }
        }

        public ICollection Keys
        {
            get { lock (sync) { return new List<string>(this.values.Keys); } }
        }

        public ICollection Values
        {
            get { lock (sync) { return new List<object>(this.values.Values); } }
        }

        public void Add(string key, object value)
        {
            lock (sync)
            {
                this.values.Add(key, value);
            }
        }

        public bool Contains(string key)
        {
            lock (sync)
            {
                return this.values.ContainsKey(key);
            }
        }

        public bool Remove(string key)
        {
            lock (sync)
            {
                return this.values.Remove(key);
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                this.values.Clear();
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (sync)
            {
                object v;
                if (this.values.TryGetValue(key, out v) && v is T)
                {
                    value = (T)v;
                    return true;
                }
                value = default(T);
                return false;
            }
        }

        public void Save()
        {
            if (this.file == null)
            {
                return;
            }
            lock (sync)
            {
                JsonObject root = new JsonObject();
                foreach (KeyValuePair<string, object> kv in this.values)
                {
                    JsonObject e = new JsonObject();
                    object v = kv.Value;
                    if (v == null)
                    {
                        e["type"] = "null";
                    }
                    else if (v is bool)
                    {
                        e["type"] = "bool";
                        e["value"] = (bool)v;
                    }
                    else if (v is int)
                    {
                        e["type"] = "int";
                        e["value"] = (int)v;
                    }
                    else if (v is long)
                    {
                        e["type"] = "long";
                        e["value"] = (long)v;
                    }
                    else if (v is double)
                    {
                        e["type"] = "double";
                        e["value"] = (double)v;
                    }
                    else if (v is DateTime)
                    {
                        e["type"] = "DateTime";
                        e["value"] = ((DateTime)v).ToString("o", CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        e["type"] = "string";
                        e["value"] = v.ToString();
                    }
                    root[kv.Key] = e;
                }
                string tmp = this.file + ".tmp";
                File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
                File.Move(tmp, this.file, true);
            }
        }

        private void Load()
        {
            if (!File.Exists(this.file))
            {
                return;
            }
            JsonObject root = JsonNode.Parse(File.ReadAllText(this.file)) as JsonObject;
            if (root == null)
            {
                return;
            }
            foreach (KeyValuePair<string, JsonNode> kv in root)
            {
                JsonObject e = kv.Value as JsonObject;
                if (e == null)
                {
                    continue;
                }
                string type = (string)e["type"];
                JsonNode v = e["value"];
                object o = null;
                switch (type)
                {
                    case "bool":
                        o = (bool)v;
                        break;
                    case "int":
                        o = (int)v;
                        break;
                    case "long":
                        o = (long)v;
                        break;
                    case "double":
                        o = (double)v;
                        break;
                    case "DateTime":
                        o = DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        break;
                    case "string":
                        o = (string)v;
                        break;
                }
                this.values[kv.Key] = o;
            }
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            lock (sync)
            {
                return new List<KeyValuePair<string, object>>(this.values).GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
