// Part of the small working replacement of the app's web API server: check-ins, badges and rewards, mayors, score.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApiServer
{
    public static class CheckinEndpoints
    {
        public static readonly string[] Queuings = { "", "无人等位", "1-5人", "5-10人", "10-20人", "20人以上" };

        public static void Map(WebApplication app, Store store)
        {
            Api.Post(app, store, "/verifycheckin", (f, req) =>
            {
                var shop = store.Find("shops", Api.Int(f, "shopid"));
                if (shop == null)
                {
                    return Api.Fail("签到失败", "没有找到这个商户", 404);
                }
                string refused = TooFar(store, shop, f);
                if (refused != null)
                {
                    return Api.Fail("签到失败", refused);
                }
                return Api.Ok(Api.Msg("可以签到", "您就在" + (string)shop["Name"] + "附近"));
            });

            app.MapPost("/addcheckin", async (HttpRequest req) =>
            {
                var f = await req.ReadFormAsync();
                return AddCheckin(store, req, f, null);
            });

            app.MapPost("/addphotocheckin", async (HttpRequest req) =>
            {
                var f = await req.ReadFormAsync();
                var file = f.Files.GetFile("photo");
                if (file == null || file.Length == 0)
                {
                    return Api.Fail("签到失败", "请选择照片");
                }
                return AddCheckin(store, req, f, Members.ReadAll(file));
            });

            // userid 0 (the only value the app sends here) means the user of the token.
            Members.Post(app, store, "/getcheckinlist", (f, user) => CheckinList(store, f, user));
            Members.Post(app, store, "/getusercheckinlist", (f, user) => CheckinList(store, f, user));

            // type 1 personal, 2 event badges; all badges of the type, Active for those the user holds.
            Members.Post(app, store, "/getbadgelist", (f, user) =>
            {
                int type = Api.Int(f, "type");
                var held = store.Get("userbadges").Where(b => (int)b["UserID"] == (int)user["ID"]).Select(b => (int)b["BadgeID"]).ToList();
                var list = store.Get("badges").Where(b => type == 0 || (int)b["Type"] == type)
                    .OrderByDescending(b => held.Contains((int)b["ID"])).ThenBy(b => (int)b["ID"])
                    .Select(b => (JsonNode)BadgeJson(store, (JsonObject)b, user, false)).ToList();
                return Api.Ok(Api.Page(list, Api.Int(f, "start")));
            });

            // Rewards (credits Type 0, used Type 1 with the time as Name) only for the own badge.
            Members.Post(app, store, "/getbadgeinfo", (f, user) =>
            {
                var badge = store.Find("badges", Api.Int(f, "badgeid"));
                if (badge == null)
                {
                    return Api.Fail("徽章不存在", "没有找到这枚徽章", 404);
                }
                return Api.Ok(BadgeJson(store, badge, user, Api.Int(f, "userid") == 0));
            });

            Api.Post(app, store, "/usebadgereward", "请先登录", "请先登录", (f, user, req) =>
            {
                string id = Api.Str(f, "rewardid");
                foreach (var ub in store.Get("userbadges").Where(b => (int)b["UserID"] == (int)user["ID"]))
                {
                    foreach (var r in ((JsonArray)ub["Rewards"]).OfType<JsonObject>())
                    {
                        if ((string)r["ID"] != id)
                        {
                            continue;
                        }
                        var badge = store.Find("badges", (int)ub["BadgeID"]);
                        if (badge != null && (bool)badge["RewardsExpired"])
                        {
                            return Api.Fail("使用失败", "该优惠已过期");
                        }
                        if ((int)r["Type"] == 1)
                        {
                            return Api.Fail("使用失败", "该优惠已经使用过了（" + (string)r["Name"] + "）");
                        }
                        r["Type"] = 1;
                        r["Name"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        return Api.Ok(Api.Msg("使用成功", "优惠已使用，序列号：" + id));
                    }
                }
                return Api.Fail("使用失败", "没有找到这项优惠", 404);
            });

            // The shops whose mayor (most check-ins, kept on the shop as MayorID/MayorTime) is the user.
            Members.Post(app, store, "/getmayor", (f, user) =>
            {
                var list = store.Get("shops").Where(s => s["MayorID"] != null && (int)s["MayorID"] == (int)user["ID"])
                    .OrderByDescending(s => (string)s["MayorTime"])
                    .Select(s => (JsonNode)new JsonObject { ["Shop"] = s.DeepClone(), ["Time"] = (string)s["MayorTime"] ?? "2012-01-01T00:00:00" })
                    .ToList();
                return Api.Ok(Api.Page(list, Api.Int(f, "start")));
            });

            Members.Post(app, store, "/getuserscore", (f, user) => Api.Ok(Score(store, user)));
        }

        // null when allowed; the refusal text otherwise.
        private static string TooFar(Store store, JsonObject shop, IFormCollection f)
        {
            var config = store.Find("config", 0);
            int max = config == null || config["checkinDistance"] == null ? 1000 : (int)config["checkinDistance"];
            int dis = Api.Distance(Api.Dbl(f, "lat"), Api.Dbl(f, "lng"), (double)shop["Latitude"], (double)shop["Longitude"]);
            if (dis > max + Math.Max(0, Api.Int(f, "accuracy")))
            {
                return "您到此商户的距离超过" + max + "米了，不能签到哦！";
            }
            return null;
        }

        private static IResult AddCheckin(Store store, HttpRequest req, IFormCollection f, byte[] photo)
        {
            lock (store.Lock)
            {
                var user = store.UserByToken(Api.Str(f, "token"));
                if (user == null)
                {
                    return Api.Fail("请先登录", "请先登录", 401);
                }
                var shop = store.Find("shops", Api.Int(f, "shopid"));
                if (shop == null)
                {
                    return Api.Fail("签到失败", "没有找到这个商户", 404);
                }
                if (shop["Status"] != null && (int)shop["Status"] == 1)
                {
                    return Api.Fail("签到失败", "该商户暂停签到");
                }
                var config = store.Find("config", 0);
                if (config != null && config["checkinServerVerify"] != null && (bool)config["checkinServerVerify"])
                {
                    string refused = TooFar(store, shop, f);
                    if (refused != null)
                    {
                        return Api.Fail("签到失败", refused);
                    }
                }
                int userId = (int)user["ID"];
                string callId = Api.Str(f, "callid");
                var checkins = store.Get("checkins");
                if (!string.IsNullOrEmpty(callId) && checkins.Any(c => (string)c["CallID"] == callId))
                {
                    return Api.Ok(Api.Msg("签到成功", "你已在" + (string)shop["Name"] + "签到"));
                }
                int queuing = Api.Int(f, "queuing");
                int id = store.NextId("checkins");
                var checkin = new JsonObject
                {
                    ["ID"] = id,
                    ["ShopID"] = (int)shop["ID"],
                    ["UserID"] = userId,
                    ["Star"] = Math.Max(0, Math.Min(50, Api.Int(f, "star"))),
                    ["Tips"] = Api.Str(f, "tips") ?? "",
                    ["Queuing"] = queuing > 0 && queuing < Queuings.Length ? Queuings[queuing] : "",
                    ["ThumbImage"] = photo == null ? "" : Members.SavePhoto("c" + id, photo),
                    ["CommentCount"] = 0,
                    ["Time"] = Members.Now(),
                    ["Feed"] = Api.Int(f, "feed") & (int)user["FeedFlag"],
                    ["CallID"] = callId
                };
                checkins.Add(checkin);
                var text = new List<string>();
                text.Add("你已在" + (string)shop["Name"] + "签到，获得" + Members.AddScore(store, user, 10, "签到") + "积分");
                if (UpdateMayor(store, shop, user))
                {
                    text.Add("你成为了这里的酋长");
                }
                foreach (var badge in AwardBadges(store, user, checkin))
                {
                    text.Add("获得徽章【" + (string)badge["Title"] + "】");
                }
                if ((int)checkin["Feed"] != 0)
                {
                    Console.WriteLine("Feed " + (int)checkin["Feed"] + ": " + (string)user["NickName"] + " 在" + (string)shop["Name"] + "签到");
                }
                return Api.Ok(Api.Msg("签到成功", string.Join("，", text) + "！"));
            }
        }

        // Stored check-ins in the shape of the CheckIn entity (User filled in).
        private static IResult CheckinList(Store store, IFormCollection f, JsonObject user)
        {
            int userId = (int)user["ID"];
            var mine = store.Get("checkins").Where(c => (int)c["UserID"] == userId).OrderBy(c => (string)c["Time"]).ToList();
            var list = new List<JsonNode>();
            foreach (JsonObject c in mine)
            {
                var shop = store.Find("shops", (int)c["ShopID"]);
                var o = Members.WithUser(store, c, "CallID", "Feed");
                o["ShopName"] = shop == null ? "" : (string)shop["Name"];
                o["Count"] = list.Count(x => (int)x["ShopID"] == (int)c["ShopID"]) + 1;
                list.Add(o);
            }
            list.Reverse();
            return Api.Ok(Api.Page(list, Api.Int(f, "start")));
        }

        // The mayor is the user with the most check-ins; a challenger must pass the current mayor.
        private static bool UpdateMayor(Store store, JsonObject shop, JsonObject user)
        {
            int shopId = (int)shop["ID"];
            int userId = (int)user["ID"];
            int mayorId = shop["MayorID"] == null ? 0 : (int)shop["MayorID"];
            if (mayorId == userId)
            {
                return false;
            }
            var here = store.Get("checkins").Where(c => (int)c["ShopID"] == shopId).ToList();
            int mine = here.Count(c => (int)c["UserID"] == userId);
            int theirs = here.Count(c => (int)c["UserID"] == mayorId);
            if (mine <= theirs)
            {
                return false;
            }
            shop["MayorID"] = userId;
            shop["MayorTime"] = Members.Now();
            string action = "lantero://shopinfo?id=" + shopId;
            Members.Notify(store, userId, "成为酋长", "你成为了" + (string)shop["Name"] + "的酋长", (string)shop["DefaultPic"], action);
            if (mayorId != 0)
            {
                Members.Notify(store, mayorId, "酋长易主", (string)user["NickName"] + "成为了" + (string)shop["Name"] + "的新酋长", (string)shop["DefaultPic"], action);
            }
            return true;
        }

        // Badges whose rule (top-level "badgerules") the user meets now and does not hold yet.
        private static List<JsonObject> AwardBadges(Store store, JsonObject user, JsonObject checkin)
        {
            int userId = (int)user["ID"];
            var held = store.Get("userbadges").Where(b => (int)b["UserID"] == userId).Select(b => (int)b["BadgeID"]).ToList();
            var mine = store.Get("checkins").Where(c => (int)c["UserID"] == userId).ToList();
            var won = new List<JsonObject>();
            foreach (JsonObject rule in store.Get("badgerules"))
            {
                var badge = store.Find("badges", (int)rule["BadgeID"]);
                if (badge == null || held.Contains((int)badge["ID"]))
                {
                    continue;
                }
                int count = rule["Count"] == null ? 1 : (int)rule["Count"];
                DateTime time = DateTime.Parse((string)checkin["Time"]);
                bool ok;
                switch ((string)rule["Kind"])
                {
                    case "checkins":
                        ok = mine.Count >= count;
                        break;
                    case "restaurants":
                        ok = mine.Select(c => store.Find("shops", (int)c["ShopID"])).Where(s => s != null && (int)s["ShopType"] == 10)
                            .Select(s => (int)s["ID"]).Distinct().Count() >= count;
                        break;
                    case "period":
                        ok = time >= DateTime.Parse((string)rule["Begin"]) && time <= DateTime.Parse((string)rule["End"]);
                        break;
                    case "hours":
                        ok = time.Hour >= (int)rule["From"] && time.Hour < (int)rule["To"];
                        break;
                    default:
                        ok = false;
                        break;
                }
                if (!ok)
                {
                    continue;
                }
                // Each holder gets own serials for the badge's reward credits.
                var rewards = new JsonArray();
                int n = 0;
                foreach (JsonObject r in (JsonArray)badge["Rewards"])
                {
                    n++;
                    rewards.Add(Api.Pair(string.Format("R{0}-{1}-{2}", (int)badge["ID"], userId, n), (string)r["Name"], 0));
                }
                store.Get("userbadges").Add(new JsonObject
                {
                    ["ID"] = store.NextId("userbadges"),
                    ["UserID"] = userId,
                    ["BadgeID"] = (int)badge["ID"],
                    ["Time"] = Members.Now(),
                    ["Rewards"] = rewards
                });
                Members.Notify(store, userId, "新徽章", "恭喜你获得了【" + (string)badge["Title"] + "】徽章", (string)badge["ThumbImage"],
                    "lantero://badgeinfo?userid=" + userId + "&id=" + (int)badge["ID"]);
                won.Add(badge);
            }
            return won;
        }

        private static JsonObject BadgeJson(Store store, JsonObject badge, JsonObject user, bool own)
        {
            var o = (JsonObject)badge.DeepClone();
            var ub = store.Get("userbadges").OfType<JsonObject>()
                .FirstOrDefault(b => (int)b["UserID"] == (int)user["ID"] && (int)b["BadgeID"] == (int)badge["ID"]);
            o["Active"] = ub != null;
            o["Rewards"] = own && ub != null ? ub["Rewards"].DeepClone() : new JsonArray();
            return o;
        }

        #region Score

        // Lower bounds of the levels 1, 2, 3 ...
        private static readonly int[] Levels = { 0, 100, 300, 600, 1000, 1500, 2100, 2800, 3600, 4500, 5500 };

        public static int LevelOf(int score)
        {
            int level = 1;
            while (level < Levels.Length && score >= Levels[level])
            {
                level++;
            }
            return level;
        }

        private static int Weekly(Store store, int userId)
        {
            string since = DateTime.Now.AddDays(-7).ToString("s");
            return store.Get("scorelog").Where(l => (int)l["UserID"] == userId && string.CompareOrdinal((string)l["Time"], since) >= 0).Sum(l => (int)l["Points"]);
        }

        // Ranks: among all users (TotalHoneyRank / WeeklyHoneyRank) and among the users of the same city.
        private static JsonObject Score(Store store, JsonObject user)
        {
            int total = (int)user["Score"];
            int level = LevelOf(total);
            int weekly = Weekly(store, (int)user["ID"]);
            var users = store.Get("users").OfType<JsonObject>().ToList();
            var city = users.Where(u => (int)u["CityID"] == (int)user["CityID"]).ToList();
            return new JsonObject
            {
                ["Level"] = level,
                ["ScoreStart"] = Levels[level - 1],
                ["ScoreEnd"] = level < Levels.Length ? Levels[level] : Levels[level - 1] * 2,
                ["TotalScore"] = total,
                ["TotalHoneyRank"] = 1 + users.Count(u => (int)u["Score"] > total),
                ["TotalCityRank"] = 1 + city.Count(u => (int)u["Score"] > total),
                ["WeeklyScore"] = weekly,
                ["WeeklyHoneyRank"] = 1 + users.Count(u => Weekly(store, (int)u["ID"]) > weekly),
                ["WeeklyCityRank"] = 1 + city.Count(u => Weekly(store, (int)u["ID"]) > weekly)
            };
        }

        #endregion
    }

    // Helpers shared by the review, check-in and account endpoints (and the shop pages' authors).
    public static class Members
    {
        // Uploaded pictures by path (/upload/{name}).
        private static readonly ConcurrentDictionary<string, byte[]> Uploads = new ConcurrentDictionary<string, byte[]>();

        // A blank 1x1 picture.
        private static readonly byte[] Blank = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAQAAAC1HAwCAAAAC0lEQVR42mNkYAAAAAYAAjCB0C8AAAAASUVORK5CYII=");

        // Pictures by path: an uploaded one with its bytes, the seed's (stored without bytes) as a blank picture.
        public static void MapPictures(WebApplication app)
        {
            app.MapGet("/{folder}/{name}", (string folder, string name) =>
            {
                byte[] bytes;
                if (Uploads.TryGetValue("/" + folder + "/" + name, out bytes))
                {
                    return Results.Bytes(bytes, "image/jpeg");
                }
                return name.EndsWith(".jpg") || name.EndsWith(".png") ? Results.Bytes(Blank, "image/png") : Results.NotFound();
            });
        }

        // The path of the stored picture.
        public static string SavePhoto(string name, byte[] bytes)
        {
            string path = "/upload/" + name + ".jpg";
            Uploads[path] = bytes;
            return path;
        }

        public static byte[] ReadAll(IFormFile file)
        {
            using (var ms = new MemoryStream())
            {
                file.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static string Now()
        {
            return DateTime.Now.ToString("s");
        }

        // Maps POST path for a member's page: userid 0 means the user of the token (401 without one), otherwise
        // the user with that id (token not needed; 404 when unknown).
        public static void Post(WebApplication app, Store store, string path, Func<IFormCollection, JsonObject, IResult> handler)
        {
            Api.Post(app, store, path, (f, req) =>
            {
                int userId = Api.Int(f, "userid");
                var user = userId == 0 ? store.UserByToken(Api.Str(f, "token")) : store.Find("users", userId);
                if (user == null)
                {
                    return userId == 0 ? Api.Fail("请先登录", "请先登录", 401) : Api.Fail("用户不存在", "没有找到这个用户", 404);
                }
                return handler(f, user);
            });
        }

        // The public part of a member (never the password or token): the author shown with a review, photo or check-in.
        public static JsonObject UserJson(Store store, int userId)
        {
            var u = store.Find("users", userId);
            if (u == null)
            {
                return new JsonObject { ["UserID"] = userId, ["NickName"] = "匿名用户", ["Avatar"] = "", ["UserPower"] = 0, ["Level"] = 0 };
            }
            return new JsonObject
            {
                ["UserID"] = userId,
                ["NickName"] = (string)u["NickName"],
                ["Avatar"] = (string)u["Avatar"] ?? "",
                ["UserPower"] = (int)u["UserPower"],
                ["Level"] = (int)u["Level"]
            };
        }

        // A stored review, photo or check-in as the app reads it: all its fields but the ones left out, with the author as User.
        public static JsonObject WithUser(Store store, JsonObject stored, params string[] leaveOut)
        {
            var o = new JsonObject();
            foreach (var kv in stored)
            {
                if (!leaveOut.Contains(kv.Key))
                {
                    o[kv.Key] = kv.Value == null ? null : kv.Value.DeepClone();
                }
            }
            o["User"] = UserJson(store, (int)stored["UserID"]);
            return o;
        }

        // Adds points to the user's score (and the week's log) and moves the level along; returns the points.
        public static int AddScore(Store store, JsonObject user, int points, string reason)
        {
            int score = (int)user["Score"] + points;
            user["Score"] = score;
            user["Level"] = CheckinEndpoints.LevelOf(score);
            store.Get("scorelog").Add(new JsonObject
            {
                ["ID"] = store.NextId("scorelog"),
                ["UserID"] = (int)user["ID"],
                ["Points"] = points,
                ["Reason"] = reason,
                ["Time"] = Now()
            });
            return points;
        }

        public static void Notify(Store store, int userId, string name, string content, string image, string action)
        {
            store.Get("notifications").Add(new JsonObject
            {
                ["ID"] = store.NextId("notifications"),
                ["UserID"] = userId,
                ["Name"] = name,
                ["Content"] = content,
                ["Image"] = image ?? "",
                ["Time"] = Now(),
                ["IsRead"] = false,
                ["Actions"] = new JsonArray(Api.Pair("1", action, 0))
            });
        }
    }
}
