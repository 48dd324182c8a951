// Part of the small working replacement of the app's web API server: cities, config, users, location, tracking, favourites.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApiServer
{
    public static class CoreEndpoints
    {
        public static void Map(WebApplication app, Store store)
        {
            app.MapPost("/getcitylist", () =>
            {
                lock (store.Lock)
                {
                    return Api.Ok(store.Get("cities").DeepClone());
                }
            });

            // The app reads the answer as a raw JSON string; Api.Ok gives the relative announcement link as an address on this server.
            Api.Post(app, store, "/getconfig", (f, req) =>
            {
                var config = store.Find("config", Api.Int(f, "cityid")) ?? store.Find("config", 0);
                var body = (JsonObject)config.DeepClone();
                body.Remove("ID");
                return Api.Ok(body);
            });

            Api.Html(app, "/announce.html", "公告栏", "<h1>新春美食节开幕啦</h1><p>活动期间签到即送饮料一杯。</p>");

            // The terms the more page links to (DPWebPage, url=tos.html).
            Api.Html(app, "/tos.html", "服务条款", "<h1>服务条款</h1><p>使用本应用即表示您同意以下条款：</p>"
                + "<p>1. 您发布的点评、照片和签到须真实，不得侵犯他人权利；我们可以删除违反条款的内容。</p>"
                + "<p>2. 商户、优惠和团购信息由商户提供，以商户实际为准。</p>"
                + "<p>3. 我们仅为提供服务使用您的帐号信息和位置，不会出售给他人。</p>");

            // userid 0 means the user of the token; the own profile carries the token back.
            Api.Post(app, store, "/getuser", (f, req) =>
            {
                string token = Api.Str(f, "token");
                int userId = Api.Int(f, "userid");
                var me = store.UserByToken(token);
                var user = userId == 0 ? me : store.Find("users", userId);
                if (user == null)
                {
                    return userId == 0 ? Api.Fail("请先登录", "请登录后再查看个人信息", 401) : Api.Fail("用户不存在", "没有找到这个用户", 404);
                }
                bool self = me != null && (int)me["ID"] == (int)user["ID"];
                return Api.Ok(Profile(store, user, self ? token : null));
            });

            Api.Post(app, store, "/unreadntfcount", "请先登录", "登录后才能查看消息", (f, user, req) =>
            {
                int id = (int)user["ID"];
                var unread = store.Get("notifications").Where(n => (int)n["UserID"] == id && !(bool)n["IsRead"]).OrderByDescending(n => (string)n["Time"]);
                return Api.Ok(Api.Page(unread, 0));
            });

            Api.Post(app, store, "/getlocation", (f, req) =>
            {
                double lat = Api.Dbl(f, "lat");
                double lng = Api.Dbl(f, "lng");
                var city = store.Get("cities").OrderBy(c => Api.Distance(lat, lng, (double)c["Lat"], (double)c["Lng"])).FirstOrDefault();
                var shop = store.Get("shops").Where(s => (int)s["CityID"] == (int)city["ID"])
                    .OrderBy(s => Api.Distance(lat, lng, (double)s["Latitude"], (double)s["Longitude"])).FirstOrDefault();
                string address;
                if (shop != null && Api.Distance(lat, lng, (double)shop["Latitude"], (double)shop["Longitude"]) <= 1000)
                {
                    address = (string)city["Name"] + (string)shop["RegionName"] + (string)shop["Address"] + "附近";
                }
                else
                {
                    address = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}({1:0.0000},{2:0.0000})附近", (string)city["Name"], lat, lng);
                }
                return Api.Ok(new JsonObject
                {
                    ["Lat"] = lat,
                    ["Lng"] = lng,
                    ["Accuracy"] = Api.Int(f, "accuracy"),
                    ["OffsetLat"] = lat,
                    ["OffsetLng"] = lng,
                    ["City"] = city.DeepClone(),
                    ["Address"] = address
                });
            });

            // rawtext holds the records joined with CR LF.
            Api.Post(app, store, "/sendtrackdata", (f, req) =>
            {
                string[] lines = (Api.Str(f, "rawtext") ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var tracks = store.Get("tracks");
                foreach (string line in lines)
                {
                    tracks.Add(new JsonObject { ["ID"] = store.NextId("tracks"), ["Time"] = DateTime.Now.ToString("s"), ["Text"] = line });
                }
                Console.WriteLine("Track: received " + lines.Length + " records (" + tracks.Count + " stored)");
                return Api.Ok(Api.Msg("OK", lines.Length.ToString()));
            });

            // Favourites are the user's "FavShops" array of {ID, Time} (ShopEndpoints appends and removes).
            Api.Post(app, store, "/getfavoriteshop", "请先登录", "登录后才能查看收藏的商户", (f, user, req) =>
            {
                return Api.Ok(Api.Page(FavShops(user), 0, int.MaxValue));
            });
        }

        public static JsonArray FavShops(JsonObject user)
        {
            var arr = user["FavShops"] as JsonArray;
            if (arr == null)
            {
                arr = new JsonArray();
                user["FavShops"] = arr;
            }
            return arr;
        }

        // The UserProfile of a user, with counts from the store; token only on the own profile.
        public static JsonObject Profile(Store store, JsonObject user, string token)
        {
            int id = (int)user["ID"];
            Func<string, int> count = c => store.Get(c).Count(n => n["UserID"] != null && (int)n["UserID"] == id);
            var p = new JsonObject
            {
                ["UserID"] = id,
                ["NickName"] = (string)user["NickName"],
                ["Avatar"] = (string)user["Avatar"],
                ["Level"] = (int)user["Level"],
                ["Score"] = (int)user["Score"],
                ["UserPower"] = (int)user["UserPower"],
                ["FeedFlag"] = (int)user["FeedFlag"],
                ["BadgeCount"] = count("userbadges"),
                ["MayorCount"] = store.Get("shops").Count(s => s["MayorID"] != null && (int)s["MayorID"] == id),
                ["ReviewCount"] = count("reviews"),
                ["CheckInCount"] = count("checkins"),
                ["PhotoCount"] = count("photos"),
                ["FavShopCount"] = FavShops(user).Count
            };
            if (token != null)
            {
                p["Token"] = token;
                p["Email"] = (string)user["Email"];
                p["Phone"] = (string)user["Phone"];
            }
            return p;
        }
    }
}
