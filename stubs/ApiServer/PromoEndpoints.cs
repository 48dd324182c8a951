// Part of the small working replacement of the app's web API server: shop coupons (promos), nearby and hottest, sent by SMS.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApiServer
{
    public static class PromoEndpoints
    {
        public static void Map(WebApplication app, Store store)
        {
            // getLocalPromo(cityId, lat, lng, range, startIndex, category): the city's coupons within range, nearest first.
            Api.Post(app, store, "/getlocalpromo", (f, req) =>
            {
                int city = Api.Int(f, "cityid"), range = Api.Int(f, "range"), category = Api.Int(f, "category");
                double lat = Api.Dbl(f, "lat"), lng = Api.Dbl(f, "lng");
                var near = Promos(store, city)
                    .Select(p => new { P = p, D = Api.Distance(lat, lng, (double)p["Latitude"], (double)p["Longitude"]) })
                    .Where(x => range <= 0 || x.D <= range).OrderBy(x => x.D).Select(x => x.P).ToList();
                var page = Api.Page(near.Where(p => category == 0 || InCategory(store, p, category)), Api.Int(f, "start"));
                page["CategoryNavs"] = Navs(store, near);
                return Api.Ok(page);
            });

            // SearchPromo("<cityId>_2", startIndex, keyword): the city's hottest coupons, most used first.
            Api.Post(app, store, "/searchpromo", (f, req) =>
            {
                string key = Api.Str(f, "citykey") ?? "", keyword = Api.Str(f, "keyword");
                int city;
                int.TryParse(key.Split('_')[0], out city);
                var hot = Promos(store, city)
                    .Where(p => string.IsNullOrEmpty(keyword) || ((string)p["PromoTitle"] + (string)p["ShopName"]).Contains(keyword))
                    .OrderByDescending(p => (int)p["DownloadCount"]);
                return Api.Ok(Api.Page(hot, Api.Int(f, "start")));
            });

            // SendPromo(promoId, phone, smsText, deviceId, callId): the coupon goes to the phone by SMS and counts as used once more.
            Api.Post(app, store, "/sendpromo", (f, req) =>
            {
                string phone = Api.Str(f, "phone");
                var promo = store.Find("promos", Api.Int(f, "promoid"));
                if (promo == null)
                {
                    return Api.Fail("优惠券", "该优惠券不存在", 404);
                }
                if (!IsCellNo(phone))
                {
                    return Api.Fail("优惠券", "请输入正确的手机号！");
                }
                Sms.Send(phone, (string)promo["SMSText"]);
                promo["DownloadCount"] = (int)promo["DownloadCount"] + 1;
                return Api.Ok(Api.Msg("发送成功", "优惠券已通过短信发送到 " + phone + "，请查收。"));
            });

            // The disclaimer the coupon page links to (DPWebPage, url=disclaimers.html).
            Api.Html(app, "/disclaimers.html", "免责声明", "<p>优惠券由商户提供，使用规则以商户说明为准。</p>");
        }

        public static bool IsCellNo(string phone)
        {
            return phone != null && Regex.IsMatch(phone, @"^1\d{10}$");
        }

        private static IEnumerable<JsonObject> Promos(Store store, int city)
        {
            return store.Get("promos").Cast<JsonObject>().Where(p => (int)p["CityID"] == city && DealEndpoints.Date(p["EndTime"]) >= DateTime.Now);
        }

        private static JsonObject Category(Store store, JsonObject promo)
        {
            return store.Find("categories", (int)promo["CategoryID"]);
        }

        private static bool InCategory(Store store, JsonObject promo, int category)
        {
            var c = Category(store, promo);
            return c != null && ((int)c["ID"] == category || (int)c["ParentID"] == category);
        }

        // One entry per top-level category among the given coupons.
        private static JsonArray Navs(Store store, IEnumerable<JsonObject> promos)
        {
            var navs = new JsonArray();
            foreach (int id in promos.Select(p => Category(store, p)).Where(c => c != null)
                .Select(c => (int)c["ParentID"] == 0 ? (int)c["ID"] : (int)c["ParentID"]).Distinct())
            {
                var c = store.Find("categories", id);
                navs.Add(new JsonObject { ["ID"] = id, ["Name"] = (string)c["Name"] });
            }
            return navs;
        }
    }
}
