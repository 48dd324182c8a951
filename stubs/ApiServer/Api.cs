// Part of the small working replacement of the app's web API server: answer and form helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApiServer
{
    public static class Api
    {
        public const int PageSize = 10;

        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        // Pictures and pages of this server are stored as paths ("/photo/p1.jpg"): a JSON string that is such a path.
        private static readonly Regex Paths = new Regex(@"(?<=[:,\[])""(/[^""\\]*\.(?:jpg|png|html))""");

        public static IResult Ok(JsonNode body)
        {
            return new Answer(body == null ? "null" : body.ToJsonString(Options));
        }

        // Answers the paths in the JSON as addresses on the server the request came to.
        public static string Addresses(string json, string root)
        {
            return Paths.Replace(json, "\"" + root + "$1\"");
        }

        private class Answer : IResult
        {
            private readonly string json;

            public Answer(string json)
            {
                this.json = json;
            }

            public Task ExecuteAsync(HttpContext http)
            {
                string root = http.Request.Scheme + "://" + http.Request.Host;
                return Results.Content(Addresses(this.json, root), "application/json; charset=utf-8").ExecuteAsync(http);
            }
        }

        // A plain page of this server.
        public static void Html(WebApplication app, string path, string title, string body)
        {
            app.MapGet(path, () =>
            {
                return Results.Content("<html><head><title>" + title + "</title></head><body>" + body + "</body></html>", "text/html; charset=utf-8");
            });
        }

        public static IResult Fail(string title, string content, int status = 400)
        {
            return Results.Content(Msg(title, content).ToJsonString(Options), "application/json; charset=utf-8", null, status);
        }

        // The {Title, Content} message of an answer.
        public static JsonObject Msg(string title, string content)
        {
            return new JsonObject { ["Title"] = title, ["Content"] = content };
        }

        // An {ID, Name, Type} item (navigation entries, choices, actions).
        public static JsonObject Pair(string id, string name, int type)
        {
            return new JsonObject { ["ID"] = id, ["Name"] = name, ["Type"] = type };
        }

        // Maps POST path: the form is read and the handler run under the store lock.
        public static void Post(WebApplication app, Store store, string path, Func<IFormCollection, HttpRequest, IResult> handler)
        {
            app.MapPost(path, async (HttpRequest req) =>
            {
                var f = await req.ReadFormAsync();
                lock (store.Lock)
                {
                    return handler(f, req);
                }
            });
        }

        // The same for the user of the form's token; an unknown token is answered 401 with the title and content.
        public static void Post(WebApplication app, Store store, string path, string title, string content, Func<IFormCollection, JsonObject, HttpRequest, IResult> handler)
        {
            Post(app, store, path, (f, req) =>
            {
                var user = store.UserByToken(Str(f, "token"));
                return user == null ? Fail(title, content, 401) : handler(f, user, req);
            });
        }

        // size 0 means PageSize; int.MaxValue gives all items as one page.
        public static JsonObject Page(IEnumerable<JsonNode> items, int start, int size = PageSize)
        {
            var all = items.ToList();
            if (start < 0)
            {
                start = 0;
            }
            var list = new JsonArray();
            foreach (var n in all.Skip(start).Take(size <= 0 ? PageSize : size))
            {
                list.Add(n == null ? null : n.DeepClone());
            }
            int next = start + list.Count;
            return new JsonObject
            {
                ["List"] = list,
                ["StartIndex"] = start,
                ["NextStartIndex"] = next,
                ["IsEnd"] = next >= all.Count,
                ["RecordCount"] = all.Count
            };
        }

        public static string Str(IFormCollection f, string name)
        {
            if (f == null || !f.ContainsKey(name))
            {
                return null;
            }
            return f[name].ToString();
        }

        public static int Int(IFormCollection f, string name)
        {
            int v;
            return int.TryParse(Str(f, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        public static double Dbl(IFormCollection f, string name)
        {
            double v;
            return double.TryParse(Str(f, name), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        public static int Distance(double lat1, double lng1, double lat2, double lng2)
        {
            double r = 6371000;
            double dLat = (lat2 - lat1) * Math.PI / 180;
            double dLng = (lng2 - lng1) * Math.PI / 180;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            return (int)Math.Round(r * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a)));
        }
    }
}
