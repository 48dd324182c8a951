// Part of the small working replacement of the app's web API server: writing reviews, uploading and editing photos, a user's reviews and photos.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApiServer
{
    public static class ReviewEndpoints
    {
        public static void Map(WebApplication app, Store store)
        {
            Members.MapPictures(app);

            // The form template ("reviewform"), filled with the user's own review of the shop when there is one.
            Api.Post(app, store, "/getreviewform", "请先登录", "请先登录", (f, user, req) =>
            {
                var shop = store.Find("shops", Api.Int(f, "shopid"));
                if (shop == null)
                {
                    return Api.Fail("点评失败", "没有找到这个商户", 404);
                }
                var own = OwnReview(store, (int)shop["ID"], (int)user["ID"]);
                var list = new JsonArray();
                foreach (JsonObject item in store.Get("reviewform"))
                {
                    var o = (JsonObject)item.DeepClone();
                    if (own != null)
                    {
                        string key = FieldOf((string)o["Param"]);
                        if (own[key] != null)
                        {
                            o["Value"] = own[key].ToString();
                        }
                    }
                    list.Add(o);
                }
                return Api.Ok(new JsonObject { ["List"] = list });
            });

            // A second review of the same shop by the same user replaces the first (the app's 修改点评).
            Api.Post(app, store, "/addreview", "请先登录", "请先登录", (f, user, req) =>
            {
                var shop = store.Find("shops", Api.Int(f, "shopid"));
                if (shop == null)
                {
                    return Api.Fail("点评失败", "没有找到这个商户", 404);
                }
                if (shop["Status"] != null && ((int)shop["Status"] == 1 || (int)shop["Status"] == 4))
                {
                    return Api.Fail("点评失败", "该商户暂停点评");
                }
                int star = Api.Int(f, "star");
                if (star < 1 || star > 50)
                {
                    return Api.Fail("点评失败", "请为商户打分");
                }
                int[] scores = { Api.Int(f, "score1"), Api.Int(f, "score2"), Api.Int(f, "score3") };
                if (scores.Any(s => s < 0 || s > 5))
                {
                    return Api.Fail("点评失败", "评分应在1到5之间");
                }
                string body = (Api.Str(f, "body") ?? "").Trim();
                if (body.Length < 50 || body.Length > 2000)
                {
                    return Api.Fail("点评失败", "点评内容应在50到2000字之间");
                }
                string avg = (Api.Str(f, "avgprice") ?? "").Trim();
                double price = 0;
                if (avg.Length > 0 && (!double.TryParse(avg, NumberStyles.Float, CultureInfo.InvariantCulture, out price) || price < 0 || price > 999999))
                {
                    return Api.Fail("点评失败", "请输入0-999999范围的数字");
                }
                string callId = Api.Str(f, "callid");
                var reviews = store.Get("reviews");
                if (!string.IsNullOrEmpty(callId) && reviews.Any(r => (string)r["CallID"] == callId))
                {
                    return Api.Ok(Api.Msg("点评成功", "感谢您的点评！"));
                }
                var review = OwnReview(store, (int)shop["ID"], (int)user["ID"]);
                bool isNew = review == null;
                if (isNew)
                {
                    review = new JsonObject { ["ID"] = store.NextId("reviews"), ["ShopID"] = (int)shop["ID"], ["UserID"] = (int)user["ID"] };
                    reviews.Add(review);
                }
                review["Star"] = star;
                review["Score1"] = scores[0];
                review["Score2"] = scores[1];
                review["Score3"] = scores[2];
                review["AvgPrice"] = avg;
                review["PriceText"] = avg.Length > 0 ? "人均￥" + avg : "";
                review["Setag"] = Api.Str(f, "setag") ?? "";
                review["ReviewBody"] = body;
                review["Time"] = Members.Now();
                review["CallID"] = callId;
                if (isNew)
                {
                    int points = Members.AddScore(store, user, 20, "点评");
                    return Api.Ok(Api.Msg("点评成功", "感谢您的点评，获得" + points + "积分！"));
                }
                return Api.Ok(Api.Msg("修改成功", "您的点评已更新！"));
            });

            Api.Post(app, store, "/addshopphoto", "请先登录", "请先登录", (f, user, req) =>
            {
                var file = f.Files.GetFile("photo");
                var shop = store.Find("shops", Api.Int(f, "shopid"));
                if (shop == null)
                {
                    return Api.Fail("上传失败", "没有找到这个商户", 404);
                }
                if (file == null || file.Length == 0)
                {
                    return Api.Fail("上传失败", "请选择照片");
                }
                string callId = Api.Str(f, "callid");
                var photos = store.Get("photos");
                if (!string.IsNullOrEmpty(callId) && photos.Any(p => (string)p["CallID"] == callId))
                {
                    return Api.Ok(Api.Msg("上传成功", "照片已上传"));
                }
                int id = store.NextId("photos");
                string url = Members.SavePhoto("p" + id, Members.ReadAll(file));
                photos.Add(new JsonObject
                {
                    ["ID"] = id,
                    ["ShopID"] = (int)shop["ID"],
                    ["UserID"] = (int)user["ID"],
                    ["Url"] = url,
                    ["ThumbUrl"] = url,
                    ["Name"] = Api.Str(f, "name") ?? "",
                    ["Price"] = ParsePrice(Api.Str(f, "price")),
                    ["Star"] = Api.Int(f, "star"),
                    ["Time"] = Members.Now(),
                    ["Tag"] = Api.Int(f, "tag"),
                    ["CallID"] = callId
                });
                int sync = Api.Int(f, "sync") & (int)user["FeedFlag"];
                if (sync != 0)
                {
                    Console.WriteLine("Feed " + sync + ": " + (string)user["NickName"] + " 上传了" + (string)shop["Name"] + "的照片");
                }
                int points = Members.AddScore(store, user, 5, "上传照片");
                return Api.Ok(Api.Msg("上传成功", "照片已上传，获得" + points + "积分！"));
            });

            // Only the uploader edits; an empty price keeps the old one.
            Api.Post(app, store, "/updatephoto", "请先登录", "请先登录", (f, user, req) =>
            {
                var photo = store.Find("photos", Api.Int(f, "photoid"));
                if (photo == null)
                {
                    return Api.Fail("编辑失败", "没有找到这张照片", 404);
                }
                if ((int)photo["UserID"] != (int)user["ID"])
                {
                    return Api.Fail("编辑失败", "只能编辑自己上传的照片", 403);
                }
                photo["Name"] = Api.Str(f, "name") ?? "";
                photo["Star"] = Api.Int(f, "star");
                photo["Tag"] = Api.Int(f, "tag");
                string price = Api.Str(f, "price");
                if (!string.IsNullOrEmpty(price))
                {
                    photo["Price"] = ParsePrice(price);
                }
                return Api.Ok(Api.Msg("修改成功", "照片信息已更新"));
            });

            // userid 0 means the user of the token; RelativeShop carries the shops, whose names the list shows.
            Members.Post(app, store, "/getuserreviewlist", (f, user) => UserList(store, f, user, "reviews"));
            Members.Post(app, store, "/getuserphotolist", (f, user) => UserList(store, f, user, "photos"));
        }

        // The user's latest review of the shop.
        public static JsonObject OwnReview(Store store, int shopId, int userId)
        {
            return store.Get("reviews").OfType<JsonObject>().Where(r => (int)r["ShopID"] == shopId && (int)r["UserID"] == userId)
                .OrderByDescending(r => (string)r["Time"]).FirstOrDefault();
        }

        private static string FieldOf(string param)
        {
            switch (param)
            {
                case "star":
                    return "Star";
                case "setag":
                    return "Setag";
                case "score1":
                    return "Score1";
                case "score2":
                    return "Score2";
                case "score3":
                    return "Score3";
                case "avgPrice":
                    return "AvgPrice";
                default:
                    return "ReviewBody";
            }
        }

        private static int ParsePrice(string price)
        {
            double v;
            return double.TryParse(price, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? (int)Math.Round(v) : 0;
        }

        // The user's reviews or photos, newest first, in the shape of the Review / ShopPhoto entities (User filled
        // in); the review list also carries OwnerReview.
        private static IResult UserList(Store store, IFormCollection f, JsonObject user, string collection)
        {
            var items = store.Get(collection).Where(n => (int)n["UserID"] == (int)user["ID"])
                .OrderByDescending(n => (string)n["Time"]).Select(n => (JsonNode)Members.WithUser(store, (JsonObject)n, "CallID")).ToList();
            var page = Api.Page(items, Api.Int(f, "start"), Api.Int(f, "pagesize"));
            if (collection == "reviews")
            {
                page["OwnerReview"] = null;
            }
            var shops = new JsonArray();
            foreach (int id in ((JsonArray)page["List"]).Select(n => (int)n["ShopID"]).Distinct())
            {
                var shop = store.Find("shops", id);
                if (shop != null)
                {
                    shops.Add(shop.DeepClone());
                }
            }
            page["RelativeShop"] = shops;
            return Api.Ok(page);
        }
    }
}
