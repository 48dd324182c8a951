// Part of the small working replacement of the app's web API server: the in-memory data, seeded from data.json.
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace ApiServer
{
    public class Store
    {
        public readonly object Lock = new object();
        private readonly JsonObject root;

        private Store(JsonObject root)
        {
            this.root = root;
        }

        public static Store Load(string path)
        {
            return new Store((JsonObject)JsonNode.Parse(File.ReadAllText(path)));
        }

        public JsonArray Get(string collection)
        {
            lock (this.Lock)
            {
                var arr = this.root[collection] as JsonArray;
                if (arr == null)
                {
                    arr = new JsonArray();
                    this.root[collection] = arr;
                }
                return arr;
            }
        }

        public JsonObject Find(string collection, int id)
        {
            foreach (var n in Get(collection))
            {
                if (n is JsonObject o && o["ID"] != null && (int)o["ID"] == id)
                {
                    return o;
                }
            }
            return null;
        }

        public int NextId(string collection)
        {
            int max = 0;
            foreach (var n in Get(collection))
            {
                if (n is JsonObject o && o["ID"] != null)
                {
                    max = Math.Max(max, (int)o["ID"]);
                }
            }
            return max + 1;
        }

        // A user's token is kept on the user (the seed's users have theirs in data.json), so a login outlasts a restart.
        public JsonObject UserByToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }
            lock (this.Lock)
            {
                foreach (var n in Get("users"))
                {
                    if (n is JsonObject o && (string)o["Token"] == token)
                    {
                        return o;
                    }
                }
                return null;
            }
        }

        // The user's token, issued and stored the first time.
        public string IssueToken(JsonObject user)
        {
            lock (this.Lock)
            {
                if (string.IsNullOrEmpty((string)user["Token"]))
                {
                    user["Token"] = Guid.NewGuid().ToString("N");
                }
                return (string)user["Token"];
            }
        }
    }
}
