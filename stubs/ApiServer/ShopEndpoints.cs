// Part of the small working replacement of the app's web API server: shops, categories, regions,
// rankings, dishes, photos, a shop's reviews and check-ins (with its mayor), favourite shops.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApiServer
{
    public static class ShopEndpoints
    {
        private static readonly int[] Ranges = { 500, 1000, 2000, 5000 };

        // nearby dishes are looked for within this distance (metres)
        private const int DishRange = 5000;

        public static void Map(WebApplication app, Store store)
        {
            Api.Post(app, store, "/getlocalcategory", (f, req) => GetLocalCategory(store));
            Api.Post(app, store, "/getcategory", (f, req) => Api.Ok(Categories(store)));
            Api.Post(app, store, "/getregion", (f, req) => Api.Ok(Regions(store, Api.Int(f, "cityid"))));
            Api.Post(app, store, "/getlocalshop", (f, req) => GetLocalShop(store, f));
            Api.Post(app, store, "/searchshop", (f, req) => SearchShop(store, f));
            Api.Post(app, store, "/getrankindex", (f, req) => GetRankIndex(store, Api.Int(f, "cityid")));
            Api.Post(app, store, "/searchrank", (f, req) => SearchRank(store, f));
            Api.Post(app, store, "/getlocaldish", (f, req) => GetLocalDish(store, f));
            Api.Post(app, store, "/getshoplist", (f, req) => GetShopList(store, f));
            Api.Post(app, store, "/getshop", (f, req) => GetShop(store, f));
            Api.Post(app, store, "/getreview", (f, req) => GetReview(store, f));
            Api.Post(app, store, "/getshopdish", (f, req) => GetShopDish(store, f));
            Api.Post(app, store, "/getshopphotolist", (f, req) => GetShopPhotoList(store, f));
            Api.Post(app, store, "/getdishphotolist", (f, req) => GetDishPhotoList(store, f));
            Api.Post(app, store, "/getshopcheckin", (f, req) => GetShopCheckIn(store, f));
            Api.Post(app, store, "/addfavoriteshop", "提示", "请先登录", (f, user, req) => ChangeFavorite(store, f, user, true));
            Api.Post(app, store, "/delfavoriteshop", "提示", "请先登录", (f, user, req) => ChangeFavorite(store, f, user, false));
        }

        #region Categories, regions, rankings

        private static IResult GetLocalCategory(Store store)
        {
            var list = new JsonArray();
            foreach (var c in Objects(store, "categories").Where(c => I(c["ParentID"]) == 0))
            {
                list.Add(c.DeepClone());
            }
            // ID 0 opens the list of all nearby shops
            list.Add(new JsonObject { ["ID"] = 0, ["Name"] = "全部分类", ["ParentID"] = 0, ["FavIcon"] = "/icon/all.png" });
            return Api.Ok(list);
        }

        // every category, each top-level one followed by its children
        private static JsonArray Categories(Store store)
        {
            return Tree(Objects(store, "categories").ToList());
        }

        private static JsonArray Regions(Store store, int cityId)
        {
            return Tree(Objects(store, "regions").Where(r => I(r["CityID"]) == cityId).ToList());
        }

        private static JsonArray Tree(List<JsonObject> all)
        {
            var list = new JsonArray();
            foreach (var top in all.Where(x => I(x["ParentID"]) == 0))
            {
                list.Add(top.DeepClone());
                foreach (var child in all.Where(x => I(x["ParentID"]) == I(top["ID"])))
                {
                    list.Add(child.DeepClone());
                }
            }
            return list;
        }

        private static IResult GetRankIndex(Store store, int cityId)
        {
            var list = new JsonArray();
            foreach (var r in Objects(store, "rankindex").Where(r => I(r["CityID"]) == cityId))
            {
                list.Add(new JsonObject { ["ID"] = S(r["ID"]), ["Name"] = S(r["Name"]), ["Type"] = I(r["Type"]) });
            }
            return Api.Ok(list);
        }

        private static IResult SearchRank(Store store, IFormCollection f)
        {
            string rankType = Api.Str(f, "ranktype");
            var rank = Objects(store, "rankindex").FirstOrDefault(r => I(r["Type"]) != 0 && S(r["ID"]) == rankType);
            if (rank == null)
            {
                return Api.Fail("提示", "该排行榜不存在", 404);
            }
            var shops = new List<JsonObject>();
            var ids = rank["ShopIDs"] as JsonArray;
            if (ids != null)
            {
                foreach (var id in ids)
                {
                    var s = store.Find("shops", I(id));
                    if (s != null)
                    {
                        shops.Add(s);
                    }
                }
            }
            return Api.Ok(Api.Page(shops.Select(s => (JsonNode)ShopOut(store, s, false)), Api.Int(f, "start")));
        }

        #endregion

        #region Shop lists

        private static IResult GetLocalShop(Store store, IFormCollection f)
        {
            double lat = Api.Dbl(f, "lat");
            double lng = Api.Dbl(f, "lng");
            if (lat == 0 && lng == 0)
            {
                return Api.Fail("提示", "暂时无法获取您的位置，请稍后再试！");
            }
            int range = Api.Int(f, "range");
            var shops = Filter(store, Api.Int(f, "cityid"), Api.Str(f, "keyword"), Api.Int(f, "category"), 0);
            if (range > 0)
            {
                shops = shops.Where(s => Distance(s, lat, lng) <= range).ToList();
            }
            shops = Sort(store, shops, Api.Str(f, "sort"), lat, lng, true);

            var result = Api.Page(shops.Select(s => (JsonNode)ShopOut(store, s, false)), Api.Int(f, "start"));
            var rangeNavs = new JsonArray();
            foreach (int r in Ranges)
            {
                rangeNavs.Add(Api.Pair(r.ToString(CultureInfo.InvariantCulture), r + "米", 1));
            }
            result["RangeNavs"] = rangeNavs;
            result["CategoryNavs"] = Categories(store);
            result["FilterNavs"] = SortNavs(true, true);
            return Api.Ok(result);
        }

        private static IResult SearchShop(Store store, IFormCollection f)
        {
            double lat = Api.Dbl(f, "lat");
            double lng = Api.Dbl(f, "lng");
            bool located = lat != 0 || lng != 0;
            int cityId = Api.Int(f, "cityid");
            var shops = Filter(store, cityId, Api.Str(f, "keyword"), Api.Int(f, "category"), Api.Int(f, "region"));
            shops = Sort(store, shops, Api.Str(f, "sort"), lat, lng, false);

            var result = Api.Page(shops.Select(s => (JsonNode)ShopOut(store, s, false)), Api.Int(f, "start"));
            result["RegionNavs"] = Regions(store, cityId);
            result["CategoryNavs"] = Categories(store);
            result["FilterNavs"] = SortNavs(false, located);
            return Api.Ok(result);
        }

        private static IResult GetShopList(Store store, IFormCollection f)
        {
            var shops = new List<JsonObject>();
            foreach (string part in (Api.Str(f, "shopids") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int id;
                var s = int.TryParse(part.Trim(), out id) ? store.Find("shops", id) : null;
                if (s != null && !shops.Contains(s))
                {
                    shops.Add(s);
                }
            }
            // the given order is kept unless a sort is asked for
            string sort = Api.Str(f, "sort");
            if (!string.IsNullOrEmpty(sort))
            {
                shops = Sort(store, shops, sort, Api.Dbl(f, "lat"), Api.Dbl(f, "lng"), false);
            }
            return Api.Ok(Api.Page(shops.Select(s => (JsonNode)ShopOut(store, s, false)), Api.Int(f, "start")));
        }

        // shops of the city whose name, branch or address holds the keyword, in the category and
        // region or one of their children (0 = any)
        private static List<JsonObject> Filter(Store store, int cityId, string keyword, int category, int region)
        {
            var categories = category > 0 ? WithChildren(store, "categories", category) : null;
            var regions = region > 0 ? WithChildren(store, "regions", region) : null;
            keyword = (keyword ?? "").Trim();
            return Objects(store, "shops").Where(s =>
                I(s["CityID"]) == cityId
                && (categories == null || categories.Contains(I(s["CategoryID"])))
                && (regions == null || regions.Contains(I(s["RegionID"])))
                && (keyword.Length == 0
                    || Has(S(s["Name"]), keyword) || Has(S(s["BranchName"]), keyword) || Has(S(s["Address"]), keyword)))
                .ToList();
        }

        private static bool Has(string text, string keyword)
        {
            return text != null && text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static HashSet<int> WithChildren(Store store, string collection, int id)
        {
            var all = Objects(store, collection).ToList();
            var set = new HashSet<int> { id };
            bool added = true;
            while (added)
            {
                added = false;
                foreach (var x in all)
                {
                    if (set.Contains(I(x["ParentID"])) && set.Add(I(x["ID"])))
                    {
                        added = true;
                    }
                }
            }
            return set;
        }

        // Sort values (FilterNavs IDs): -1 or none = default (distance for nearby shops, stars
        // otherwise), 1 distance, 2 stars, 3 reviews, 4 average price, 5 group deals first,
        // 6 coupons first, 7 member cards first.
        private static JsonArray SortNavs(bool nearby, bool located)
        {
            var navs = new JsonArray();
            if (nearby)
            {
                navs.Add(Api.Pair("-1", "按距离", 1));
            }
            else
            {
                navs.Add(Api.Pair("-1", "默认排序", 1));
                // offered only when the request carried a position
                navs.Add(Api.Pair("1", "按距离", located ? 1 : 0));
            }
            navs.Add(Api.Pair("2", "按星级", 1));
            navs.Add(Api.Pair("3", "按点评数", 1));
            navs.Add(Api.Pair("4", "按人均价格", 1));
            navs.Add(Api.Pair("5", "团购商户优先", 1));
            navs.Add(Api.Pair("6", "优惠券商户优先", 1));
            navs.Add(Api.Pair("7", "会员卡商户优先", 1));
            return navs;
        }

        private static List<JsonObject> Sort(Store store, List<JsonObject> shops, string sort, double lat, double lng, bool nearby)
        {
            bool located = lat != 0 || lng != 0;
            Func<JsonObject, double> byDefault;
            if (nearby)
            {
                byDefault = s => Distance(s, lat, lng);
            }
            else
            {
                byDefault = s => -I(s["ShopPower"]);
            }
            switch (sort)
            {
                case "1":
                    return located ? shops.OrderBy(s => Distance(s, lat, lng)).ToList() : shops.OrderBy(byDefault).ToList();
                case "2":
                    return shops.OrderByDescending(s => I(s["ShopPower"])).ToList();
                case "3":
                    var reviews = Objects(store, "reviews").ToList();
                    return shops.OrderByDescending(s => reviews.Count(r => I(r["ShopID"]) == I(s["ID"]))).ToList();
                case "4":
                    return shops.OrderBy(s => D(s["AvgPrice"])).ToList();
                case "5":
                    return shops.OrderBy(s => Deals(store, s).Count > 0 ? 0 : 1).ThenBy(byDefault).ToList();
                case "6":
                    return shops.OrderBy(s => Promo(store, s, 0) != null ? 0 : 1).ThenBy(byDefault).ToList();
                case "7":
                    return shops.OrderBy(s => string.IsNullOrEmpty(S(s["Card"])) ? 1 : 0).ThenBy(byDefault).ToList();
                default:
                    return shops.OrderBy(byDefault).ToList();
            }
        }

        private static IResult GetLocalDish(Store store, IFormCollection f)
        {
            double lat = Api.Dbl(f, "lat");
            double lng = Api.Dbl(f, "lng");
            bool located = lat != 0 || lng != 0;
            int cityId = Api.Int(f, "cityid");
            var found = new List<KeyValuePair<int, JsonObject>>();
            foreach (var d in Objects(store, "dishes"))
            {
                var shop = store.Find("shops", I(d["ShopID"]));
                var pic = shop == null ? null : DishPic(store, d);
                if (pic == null || I(shop["CityID"]) != cityId)
                {
                    continue;
                }
                int distance = located ? Distance(shop, lat, lng) : 0;
                if (distance > DishRange)
                {
                    continue;
                }
                found.Add(new KeyValuePair<int, JsonObject>(distance, new JsonObject
                {
                    ["ID"] = I(d["ID"]),
                    ["ShopID"] = I(shop["ID"]),
                    ["Name"] = S(d["Name"]),
                    ["ShopName"] = S(shop["Name"]),
                    ["Count"] = I(d["Count"]),
                    ["DefaultPic"] = pic
                }));
            }
            var list = found.OrderBy(p => p.Key).ThenByDescending(p => I(p.Value["Count"])).Select(p => (JsonNode)p.Value);
            return Api.Ok(Api.Page(list, Api.Int(f, "start")));
        }

        #endregion

        #region One shop

        private static IResult GetShop(Store store, IFormCollection f)
        {
            var shop = store.Find("shops", Api.Int(f, "shopid"));
            if (shop == null)
            {
                return Api.Fail("提示", "该商户不存在", 404);
            }
            var result = ShopOut(store, shop, true);
            var promo = Promo(store, shop, Api.Int(f, "promoid"));
            if (promo != null)
            {
                result["Promo"] = promo;
            }
            int id = I(shop["ID"]);
            result["ReviewCount"] = Objects(store, "reviews").Count(r => I(r["ShopID"]) == id);
            result["PhotoCount"] = Objects(store, "photos").Count(p => I(p["ShopID"]) == id);
            result["CheckInCount"] = Objects(store, "checkins").Count(c => I(c["ShopID"]) == id);
            var mayor = Mayor(store, id);
            result["MayorID"] = mayor == null ? 0 : I(mayor["UserID"]);
            return Api.Ok(result);
        }

        private static IResult GetReview(Store store, IFormCollection f)
        {
            int shopId = Api.Int(f, "shopid");
            if (store.Find("shops", shopId) == null)
            {
                return Api.Fail("提示", "该商户不存在", 404);
            }
            var user = store.UserByToken(Api.Str(f, "token"));
            int userId = user == null ? 0 : UserId(user);
            var reviews = Objects(store, "reviews").Where(r => I(r["ShopID"]) == shopId)
                .OrderByDescending(r => T(r["Time"])).ThenByDescending(r => I(r["ID"])).ToList();
            // the signed-in user's own review is answered apart and shown first by the app
            var own = userId == 0 ? null : reviews.FirstOrDefault(r => I(r["UserID"]) == userId);
            var result = Api.Page(reviews.Where(r => r != own).Select(r => (JsonNode)ReviewOut(store, r)), Api.Int(f, "start"));
            if (own != null)
            {
                result["OwnerReview"] = ReviewOut(store, own);
            }
            return Api.Ok(result);
        }

        private static IResult GetShopDish(Store store, IFormCollection f)
        {
            int shopId = Api.Int(f, "shopid");
            if (store.Find("shops", shopId) == null)
            {
                return Api.Fail("提示", "该商户不存在", 404);
            }
            var dishes = Objects(store, "dishes").Where(d => I(d["ShopID"]) == shopId)
                .OrderByDescending(d => I(d["Count"])).ThenBy(d => I(d["ID"]))
                .Select(d =>
                {
                    var o = new JsonObject { ["ID"] = I(d["ID"]), ["ShopID"] = shopId, ["Name"] = S(d["Name"]), ["Count"] = I(d["Count"]) };
                    var pic = DishPic(store, d);
                    if (pic != null)
                    {
                        o["DefaultPic"] = pic;
                    }
                    return (JsonNode)o;
                });
            return Api.Ok(Api.Page(dishes, Api.Int(f, "start")));
        }

        private static IResult GetShopPhotoList(Store store, IFormCollection f)
        {
            int shopId = Api.Int(f, "shopid");
            if (store.Find("shops", shopId) == null)
            {
                return Api.Fail("提示", "该商户不存在", 404);
            }
            var photos = Photos(store, p => I(p["ShopID"]) == shopId);
            return Api.Ok(Api.Page(photos, Api.Int(f, "start"), Api.Int(f, "pagesize")));
        }

        private static IResult GetDishPhotoList(Store store, IFormCollection f)
        {
            int shopId = Api.Int(f, "shopid");
            string name = Api.Str(f, "dishname");
            var dish = store.Find("dishes", Api.Int(f, "dishid"));
            if (dish != null)
            {
                name = S(dish["Name"]);
            }
            // the dishes' own pictures count even when renamed since
            var own = new HashSet<int>(Objects(store, "dishes")
                .Where(d => I(d["ShopID"]) == shopId && S(d["Name"]) == name).Select(d => I(d["DefaultPicID"])));
            var photos = Photos(store, p => I(p["ShopID"]) == shopId && (S(p["Name"]) == name || own.Contains(I(p["ID"]))));
            if (photos.Count == 0)
            {
                return Api.Fail("提示", "这道菜还没有图片", 404);
            }
            return Api.Ok(Api.Page(photos, Api.Int(f, "start"), Api.Int(f, "pagesize")));
        }

        // One row per member who checked in here: the latest check-in with the member's count,
        // newest first.
        private static IResult GetShopCheckIn(Store store, IFormCollection f)
        {
            int shopId = Api.Int(f, "shopid");
            var shop = store.Find("shops", shopId);
            if (shop == null)
            {
                return Api.Fail("提示", "该商户不存在", 404);
            }
            var rows = Objects(store, "checkins").Where(c => I(c["ShopID"]) == shopId)
                .GroupBy(c => I(c["UserID"]))
                .Select(g =>
                {
                    var last = g.OrderByDescending(c => T(c["Time"])).ThenByDescending(c => I(c["ID"])).First();
                    return CheckInOut(store, last, shop, g.Count());
                })
                .OrderByDescending(o => T(o["Time"]))
                .Select(o => (JsonNode)o);
            var result = Api.Page(rows, Api.Int(f, "start"));
            var mayor = Mayor(store, shopId);
            if (mayor != null)
            {
                result["Mayor"] = mayor;
            }
            return Api.Ok(result);
        }

        /// <summary>
        /// The mayor of a shop: the member with the most check-ins there; on a tie the one who
        /// got there first keeps it. Time is when the mayor took the lead. Null without check-ins.
        /// The check-in endpoint keeps "MayorID"/"MayorTime" on the shop by the same rule; when
        /// set they are used as they are.
        /// </summary>
        public static JsonObject Mayor(Store store, int shopId)
        {
            var shop = store.Find("shops", shopId);
            var counts = new Dictionary<int, int>();
            int leader = 0;
            string time;
            if (shop != null && I(shop["MayorID"]) > 0 && store.Find("users", I(shop["MayorID"])) != null)
            {
                leader = I(shop["MayorID"]);
                time = S(shop["MayorTime"]) ?? "2012-01-01T00:00:00";
                counts[leader] = Objects(store, "checkins").Count(c => I(c["ShopID"]) == shopId && I(c["UserID"]) == leader);
            }
            else
            {
                DateTime since = DateTime.MinValue;
                var checkins = Objects(store, "checkins").Where(c => I(c["ShopID"]) == shopId)
                    .OrderBy(c => T(c["Time"])).ThenBy(c => I(c["ID"]));
                foreach (var c in checkins)
                {
                    int uid = I(c["UserID"]);
                    int n;
                    counts.TryGetValue(uid, out n);
                    counts[uid] = n + 1;
                    if (leader == 0 || (uid != leader && counts[uid] > counts[leader]))
                    {
                        leader = uid;
                        since = T(c["Time"]);
                    }
                }
                if (leader == 0)
                {
                    return null;
                }
                time = since.ToString("s", CultureInfo.InvariantCulture);
            }
            var user = Members.UserJson(store, leader);
            return new JsonObject
            {
                ["UserID"] = leader,
                ["NickName"] = user["NickName"]?.DeepClone(),
                ["Avatar"] = user["Avatar"]?.DeepClone(),
                ["Time"] = time,
                ["Count"] = counts[leader]
            };
        }

        #endregion

        #region Favourites

        // stored per user as "FavShops": [{ID, Time}], the newest last, with the time it was added
        private static IResult ChangeFavorite(Store store, IFormCollection f, JsonObject user, bool add)
        {
            int shopId = Api.Int(f, "shopid");
            var shop = store.Find("shops", shopId);
            if (shop == null)
            {
                return Api.Fail("提示", "该商户不存在", 404);
            }
            var ids = CoreEndpoints.FavShops(user);
            var present = ids.Where(n => I(n["ID"]) == shopId).ToList();
            string name = S(shop["Name"]);
            if (add)
            {
                if (present.Count > 0)
                {
                    return Api.Ok(Api.Msg("收藏商户", "您已经收藏过" + name + "了"));
                }
                ids.Add(new JsonObject { ["ID"] = shopId, ["Time"] = Members.Now() });
                return Api.Ok(Api.Msg("收藏成功", "已将" + name + "加入收藏"));
            }
            if (present.Count == 0)
            {
                return Api.Ok(Api.Msg("取消收藏", name + "不在您的收藏中"));
            }
            foreach (var n in present)
            {
                ids.Remove(n);
            }
            return Api.Ok(Api.Msg("取消收藏成功", "已将" + name + "从收藏中移除"));
        }

        #endregion

        #region Shapes

        // The shop as the app reads it. Lists leave out the write-up and dish tags, so the shop
        // page fetches the full shop.
        private static JsonObject ShopOut(Store store, JsonObject shop, bool full)
        {
            var o = (JsonObject)shop.DeepClone();
            o.Remove("PromoID");
            o.Remove("MayorID");
            o.Remove("MayorTime");
            if (!full)
            {
                o.Remove("DishTags");
                o.Remove("WriteUp");
            }
            if (!(o["Extra"] is JsonArray))
            {
                o["Extra"] = new JsonArray();
            }
            var promo = Promo(store, shop, 0);
            if (promo != null)
            {
                o["Promo"] = promo;
            }
            var deals = Deals(store, shop);
            if (deals.Count > 0)
            {
                o["Deals"] = Api.Page(deals, 0, int.MaxValue);
            }
            return o;
        }

        // the asked coupon when it belongs to the shop, otherwise the shop's own one
        private static JsonObject Promo(Store store, JsonObject shop, int promoId)
        {
            var promo = promoId > 0 ? store.Find("promos", promoId) : null;
            if (promo == null || I(promo["ShopID"]) != I(shop["ID"]))
            {
                int own = I(shop["PromoID"]);
                promo = own > 0 ? store.Find("promos", own) : null;
            }
            return promo == null ? null : (JsonObject)promo.DeepClone();
        }

        private static List<JsonObject> Deals(Store store, JsonObject shop)
        {
            string id = I(shop["ID"]).ToString(CultureInfo.InvariantCulture);
            return Objects(store, "deals").Where(d => (S(d["ShopIDs"]) ?? "").Split(',').Any(x => x.Trim() == id)).ToList();
        }

        // the dish's own picture, else the newest photo of the shop with the dish's name
        private static JsonObject DishPic(Store store, JsonObject dish)
        {
            var pic = store.Find("photos", I(dish["DefaultPicID"]));
            if (pic == null)
            {
                pic = Objects(store, "photos")
                    .Where(p => I(p["ShopID"]) == I(dish["ShopID"]) && S(p["Name"]) == S(dish["Name"]))
                    .OrderByDescending(p => T(p["Time"])).FirstOrDefault();
            }
            return pic == null ? null : Members.WithUser(store, pic);
        }

        private static List<JsonNode> Photos(Store store, Func<JsonObject, bool> which)
        {
            return Objects(store, "photos").Where(which)
                .OrderByDescending(p => T(p["Time"])).ThenByDescending(p => I(p["ID"]))
                .Select(p => (JsonNode)Members.WithUser(store, p)).ToList();
        }

        private static JsonObject ReviewOut(Store store, JsonObject review)
        {
            return new JsonObject
            {
                ["ID"] = I(review["ID"]),
                ["ShopID"] = I(review["ShopID"]),
                ["Star"] = I(review["Star"]),
                ["Time"] = review["Time"]?.DeepClone(),
                ["PriceText"] = S(review["PriceText"]),
                ["ReviewBody"] = S(review["ReviewBody"]),
                ["User"] = Members.UserJson(store, I(review["UserID"]))
            };
        }

        private static JsonObject CheckInOut(Store store, JsonObject checkin, JsonObject shop, int count)
        {
            string queuing = S(checkin["Queuing"]);
            int index;
            if (queuing != null && int.TryParse(queuing, out index))
            {
                queuing = index > 0 && index < CheckinEndpoints.Queuings.Length ? CheckinEndpoints.Queuings[index] : "";
            }
            return new JsonObject
            {
                ["ID"] = I(checkin["ID"]),
                ["ShopID"] = I(shop["ID"]),
                ["ShopName"] = S(shop["Name"]),
                ["User"] = Members.UserJson(store, I(checkin["UserID"])),
                ["Star"] = I(checkin["Star"]),
                ["Time"] = checkin["Time"]?.DeepClone(),
                ["Tips"] = S(checkin["Tips"]),
                ["Queuing"] = queuing ?? "",
                ["ThumbImage"] = S(checkin["ThumbImage"]) ?? "",
                ["CommentCount"] = I(checkin["CommentCount"]),
                ["Count"] = count
            };
        }

        private static int UserId(JsonObject user)
        {
            return user["UserID"] != null ? I(user["UserID"]) : I(user["ID"]);
        }

        #endregion

        #region Values

        private static IEnumerable<JsonObject> Objects(Store store, string collection)
        {
            return store.Get(collection).OfType<JsonObject>();
        }

        private static int Distance(JsonObject shop, double lat, double lng)
        {
            return Api.Distance(lat, lng, D(shop["Latitude"]), D(shop["Longitude"]));
        }

        private static int I(JsonNode n)
        {
            return (int)Math.Round(D(n));
        }

        private static double D(JsonNode n)
        {
            var v = n as JsonValue;
            if (v == null)
            {
                return 0;
            }
            double d;
            int i;
            long l;
            decimal m;
            string s;
            if (v.TryGetValue(out d))
            {
                return d;
            }
            if (v.TryGetValue(out i))
            {
                return i;
            }
            if (v.TryGetValue(out l))
            {
                return l;
            }
            if (v.TryGetValue(out m))
            {
                return (double)m;
            }
            if (v.TryGetValue(out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            return 0;
        }

        private static string S(JsonNode n)
        {
            var v = n as JsonValue;
            if (v == null)
            {
                return null;
            }
            string s;
            if (v.TryGetValue(out s))
            {
                return s;
            }
            return v.ToJsonString();
        }

        private static DateTime T(JsonNode n)
        {
            DateTime t;
            string s = S(n);
            if (s != null && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            {
                return t;
            }
            return DateTime.MinValue;
        }

        #endregion
    }
}
