// Stand-in for the Windows Phone platform: IsolatedStorageSettings, persisted to settings.json in the app's storage folder.
//
// Host API: IsolatedStorageSettings.StorageFolder (set before the app first reads the settings;
// null = kept in memory only). Values are stored with a type tag (bool, string, int, long, double,
// DateTime); other values are stored as their string form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        // The tag each stored type gets in the file.
        private static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "bool", typeof(bool) }, { "int", typeof(int) }, { "long", typeof(long) }, { "double", typeof(double) }, { "DateTime", typeof(DateTime) }, { "string", typeof(string) }
        };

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

        /// <summary>
        /// Only this call writes the file in this stub; on the phone the settings are also saved
        /// when the application closes.
        /// </summary>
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
                    object v = kv.Value;
                    string type = v == null ? "null" : Types.FirstOrDefault(t => t.Value == v.GetType()).Key ?? "string";
                    JsonObject e = new JsonObject();
                    e["type"] = type;
                    if (v is DateTime)
                    {
                        e["value"] = ((DateTime)v).ToString("o", CultureInfo.InvariantCulture);
                    }
                    else if (v != null)
                    {
                        e["value"] = JsonSerializer.SerializeToNode(type == "string" ? v.ToString() : v);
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
                Type t;
                object o = null;
                if (type == "DateTime")
                {
                    o = DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
                else if (Types.TryGetValue(type, out t))
                {
                    // The saved type comes back only for the tags in Types, so a value saved in
                    // string form is read back as a string, while the phone restores the value's
                    // original type.
                    o = v.Deserialize(t);
                }
                this.values[kv.Key] = o;
            }
        }
    }
}
