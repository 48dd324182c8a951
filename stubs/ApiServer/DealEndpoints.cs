// Part of the small working replacement of the app's web API server: group deals, orders, lotteries, deal coupons, phone binding.
// Payment is billing: its stand-in pay page answers unpaid; only a test's own call (MarkPaid) marks an order paid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApiServer
{
    public static class DealEndpoints
    {
        private static readonly Random random = new Random();

        public static void Map(WebApplication app, Store store)
        {
            // getPageDealList(cityId, sort, lat, lng, startIndex, parentRegionId, regionId, categoryId)
            Api.Post(app, store, "/getpagedeallist", (f, req) =>
            {
                int city = Api.Int(f, "cityid"), sort = Api.Int(f, "sort"), region = Api.Int(f, "regionid"), category = Api.Int(f, "categoryid");
                double lat = Api.Dbl(f, "lat"), lng = Api.Dbl(f, "lng");
                var deals = store.Get("deals").Cast<JsonObject>().Where(d => (int)d["CityID"] == city).ToList();
                var list = deals.Where(d => (region == 0 || Under(store, "regions", (int)d["RegionID"], region))
                    && (category == 0 || Under(store, "categories", (int)d["CategoryID"], category)));
                switch (sort)
                {
                    case 2:
                        list = list.OrderBy(d => Api.Distance(lat, lng, (double)d["Latitude"], (double)d["Longitude"]));
                        break;
                    case 3:
                        list = list.OrderBy(d => Dec(d["Price"]));
                        break;
                    case 4:
                        list = list.OrderByDescending(d => (int)d["Count"]);
                        break;
                }
                var page = Api.Page(list, Api.Int(f, "start"));
                page["Revision"] = 1;
                page["RegionNavs"] = Navs(store, "regions", deals.Select(d => (int)d["RegionID"]), true);
                page["CategoryNavs"] = Navs(store, "categories", deals.Select(d => (int)d["CategoryID"]), false);
                page["FilterNavs"] = new JsonArray(Api.Pair("1", "默认排序", 1), Api.Pair("2", "离我最近", 1), Api.Pair("3", "价格最低", 1), Api.Pair("4", "人气最高", 1));
                return Api.Ok(page);
            });

            // getDeal(dealId, cityId, token): one deal with its options; the token may be absent.
            Api.Post(app, store, "/getdeal", (f, req) =>
            {
                var deal = store.Find("deals", Api.Int(f, "dealid"));
                return deal == null ? Api.Fail("团购", "该团购不存在", 404) : Api.Ok(deal.DeepClone());
            });

            // BuyGroupon(dealId, dealSelectId, token): the sale terms of one option for this user.
            Api.Post(app, store, "/buygroupon", "提示", "请先登录", (f, user, req) =>
            {
                JsonObject deal, option;
                IResult refusal = Buyable(store, f, out deal, out option);
                if (refusal != null)
                {
                    return refusal;
                }
                return Api.Ok(new JsonObject
                {
                    ["Phone"] = (string)user["Phone"] ?? "",
                    ["DeliveryList"] = new JsonArray(Mine(store, "deliveries", user).Select(d => d.DeepClone()).ToArray()),
                    ["DeliveryType"] = new JsonArray(Times.Select((t, i) => (JsonNode)Api.Pair((i + 1).ToString(), t, 0)).ToArray()),
                    ["BuyLimit"] = ((int?)option["BuyLimit"] ?? 0)
                });
            });

            // SubmitOrder(token, dealId, dealSelectId, count, cityId): how the order can be paid.
            Api.Post(app, store, "/submitorder", "提示", "请先登录", (f, user, req) =>
            {
                JsonObject deal, option;
                IResult refusal = Buyable(store, f, out deal, out option) ?? CountRefusal(option, Api.Int(f, "count"));
                return refusal ?? Api.Ok(PaymentInfo(store, user));
            });

            // VerifyCouponCode(token, dealId, dealSelectId, cityId, count, code): a discount code turned into its discount.
            Api.Post(app, store, "/verifycouponcode", "提示", "请先登录", (f, user, req) =>
            {
                string code = (Api.Str(f, "code") ?? "").Trim();
                var discount = store.Get("discounts").Cast<JsonObject>().FirstOrDefault(d => string.Equals((string)d["Code"], code, StringComparison.OrdinalIgnoreCase));
                if (code.Length == 0 || discount == null || !Usable(discount, user))
                {
                    return Api.Fail("优惠码", "优惠码无效或已过期");
                }
                return Api.Ok(Discount(discount));
            });

            // CheckOutOrder: a new order from the cart (dealid ...) or an unpaid order (orderid); answers the pay page URL.
            Api.Post(app, store, "/checkoutorder", "提示", "请先登录", (f, user, req) =>
            {
                JsonObject order;
                if (f.ContainsKey("orderid"))
                {
                    order = store.Find("orders", Api.Int(f, "orderid"));
                    if (order == null || (int)order["UserID"] != (int)user["ID"])
                    {
                        return Api.Fail("订单", "该订单不存在", 404);
                    }
                    if ((int)order["Status"] != 1)
                    {
                        return Api.Fail("订单", "该订单已付款");
                    }
                }
                else
                {
                    IResult refusal = NewOrder(store, f, user, out order);
                    if (refusal != null)
                    {
                        return refusal;
                    }
                }
                order["Payment"] = Api.Str(f, "payment");
                string url = "http://" + req.Host + "/pay?orderid=" + order["ID"] + "&amount=" + Api.Str(f, "totalprice");
                return Api.Ok(Api.Msg("订单已提交", url));
            });

            // The payment stand-in: answers unpaid and sends the browser straight back to the app's result link.
            app.MapGet("/pay", (HttpRequest req) =>
            {
                string q = "title=" + Uri.EscapeDataString("支付未完成") + "&msg="
                    + Uri.EscapeDataString("订单" + req.Query["orderid"] + "尚未付款，您可以稍后在“我的订单”中继续支付。") + "&type=fail";
                return Results.Redirect("http://lantero/paymsg?" + q);
            });

            // VerifyOrder(token, orderId): how an unpaid order can be paid.
            Api.Post(app, store, "/verifyorder", "提示", "请先登录", (f, user, req) =>
            {
                var order = store.Find("orders", Api.Int(f, "orderid"));
                if (order == null || (int)order["UserID"] != (int)user["ID"])
                {
                    return Api.Fail("订单", "该订单不存在", 404);
                }
                return (int)order["Status"] != 1 ? Api.Fail("订单", "该订单已付款") : Api.Ok(PaymentInfo(store, user));
            });

            // getOrderList(token, startIndex, status): 1 unpaid, 2 paid; newest first.
            Api.Post(app, store, "/getorderlist", "提示", "请先登录", (f, user, req) =>
            {
                int status = Api.Int(f, "status");
                var mine = Mine(store, "orders", user).Where(o => (int)o["Status"] == status);
                return Api.Ok(Api.Page(mine, Api.Int(f, "start")));
            });

            // getCouponList(token, status, startIndex): 1 unused, 2 used, 4 expired; each with its deal.
            Api.Post(app, store, "/getcouponlist", "提示", "请先登录", (f, user, req) =>
            {
                int status = Api.Int(f, "status");
                var list = new List<JsonNode>();
                foreach (var c in Mine(store, "coupons", user))
                {
                    c["IsExpired"] = !(bool)c["IsUsed"] && Date(c["Date"]) < DateTime.Now;
                    if ((status == 2 && (bool)c["IsUsed"]) || (status == 4 && (bool)c["IsExpired"]) || (status == 1 && !(bool)c["IsUsed"] && !(bool)c["IsExpired"]))
                    {
                        var copy = c.DeepClone();
                        copy["RelativeDeal"] = store.Find("deals", (int)c["DealID"]).DeepClone();
                        list.Add(copy);
                    }
                }
                return Api.Ok(Api.Page(list, Api.Int(f, "start")));
            });

            // SendGroupon(couponId, token, phone, callId): an unused deal coupon sent to a phone by SMS.
            Api.Post(app, store, "/sendgroupon", "提示", "请先登录", (f, user, req) =>
            {
                var coupon = store.Find("coupons", Api.Int(f, "couponid"));
                string phone = Api.Str(f, "phone");
                if (coupon == null || (int)coupon["UserID"] != (int)user["ID"])
                {
                    return Api.Fail("团购券", "该团购券不存在", 404);
                }
                if ((bool)coupon["IsUsed"] || Date(coupon["Date"]) < DateTime.Now)
                {
                    return Api.Fail("团购券", "团购券已使用或已过期");
                }
                if (!PromoEndpoints.IsCellNo(phone))
                {
                    return Api.Fail("团购券", "请输入正确的手机号！");
                }
                SendCoupon(phone, coupon);
                return Api.Ok(Api.Msg("发送成功", "团购券已通过短信发送到 " + phone));
            });

            // SubmitLottery(token, dealId, dealSelectId, cityId, callId): one numbered entry per user and deal.
            Api.Post(app, store, "/submitlottery", "提示", "请先登录", (f, user, req) =>
            {
                JsonObject deal, option;
                IResult refusal = Buyable(store, f, out deal, out option);
                if (refusal != null)
                {
                    return refusal;
                }
                if ((int)deal["DealType"] != 3)
                {
                    return Api.Fail("抽奖", "该团购不是抽奖活动");
                }
                if (string.IsNullOrEmpty((string)user["Phone"]))
                {
                    return Api.Fail("抽奖", "请先绑定手机号码");
                }
                var entries = store.Get("lotteries");
                var entry = entries.Cast<JsonObject>().FirstOrDefault(l => (int)l["DealID"] == (int)deal["ID"] && (int)l["UserID"] == (int)user["ID"]);
                if (entry == null)
                {
                    int no = entries.Count(l => (int)l["DealID"] == (int)deal["ID"]) + 1;
                    entry = new JsonObject { ["ID"] = store.NextId("lotteries"), ["DealID"] = (int)deal["ID"], ["UserID"] = (int)user["ID"], ["No"] = ((int)deal["ID"] * 100000 + no).ToString() };
                    entries.Add(entry);
                    deal["Count"] = (int)deal["Count"] + 1;
                }
                return Api.Ok(Api.Msg("参与成功", (string)entry["No"]));
            });

            // SendVerifyCode(token, phone, callId): a fresh code for this user and phone, sent by SMS.
            Api.Post(app, store, "/sendverifycode", "提示", "请先登录", (f, user, req) =>
            {
                string phone = Api.Str(f, "phone");
                if (!PromoEndpoints.IsCellNo(phone))
                {
                    return Api.Fail("绑定手机号", "请正确填写11位手机号码");
                }
                var codes = store.Get("smscodes");
                foreach (var old in codes.Where(c => (int)c["UserID"] == (int)user["ID"]).ToList())
                {
                    codes.Remove(old);
                }
                string code = random.Next(100000, 1000000).ToString();
                codes.Add(new JsonObject { ["ID"] = store.NextId("smscodes"), ["UserID"] = (int)user["ID"], ["Phone"] = phone, ["Code"] = code });
                Sms.Send(phone, "您的验证码是 " + code + "，请在绑定手机页面输入。");
                return Api.Ok(Api.Msg("绑定手机号", "验证码已发送到 " + phone + "，请查收短信。"));
            });

            // BindPhone(token, phone, code, callId): binds the phone the code was sent to.
            Api.Post(app, store, "/bindphone", "提示", "请先登录", (f, user, req) =>
            {
                string phone = Api.Str(f, "phone"), code = Api.Str(f, "code");
                var codes = store.Get("smscodes");
                var sent = codes.Cast<JsonObject>().FirstOrDefault(c => (int)c["UserID"] == (int)user["ID"]);
                if (sent == null || (string)sent["Phone"] != phone)
                {
                    return Api.Fail("绑定手机号", "请先获取该手机号的验证码");
                }
                if ((string)sent["Code"] != (code ?? "").Trim())
                {
                    return Api.Fail("绑定手机号", "验证码错误");
                }
                codes.Remove(sent);
                user["Phone"] = phone;
                return Api.Ok(Api.Msg("绑定成功", "手机号 " + phone + " 已绑定"));
            });
        }

        /// <summary>
        /// Marks an order paid (a test's own call; the pay page never does): the balance and discount are spent,
        /// the deal counts the sale, and e-coupon deals issue one coupon per unit, sent by SMS to the bound phone.
        /// </summary>
        public static void MarkPaid(Store store, int orderId)
        {
            lock (store.Lock)
            {
                var order = store.Find("orders", orderId);
                if (order == null || (int)order["Status"] != 1)
                {
                    return;
                }
                var user = store.Find("users", (int)order["UserID"]);
                var deal = store.Find("deals", (int)order["DealID"]);
                var option = Option(deal, (int)order["DealSelectID"]);
                int count = (int)order["Count"];
                order["Status"] = 2;
                order["StatusMemo"] = "已付款";
                user["Balance"] = Dec(user["Balance"]) - Dec(order["Balance"]);
                if (order["Discount"] != null)
                {
                    store.Find("discounts", (int)order["Discount"]["ID"])["Used"] = true;
                }
                deal["Count"] = (int)deal["Count"] + count;
                if ((int)deal["RemainCount"] > 0)
                {
                    deal["RemainCount"] = Math.Max(0, (int)deal["RemainCount"] - count);
                    if ((int)deal["RemainCount"] == 0)
                    {
                        deal["Status"] = 2;
                        option["Status"] = 2;
                    }
                }
                if ((int)order["DealType"] == 2)
                {
                    return;
                }
                var coupons = store.Get("coupons");
                for (int i = 0; i < count; i++)
                {
                    string code = "8801 " + random.Next(1000, 10000) + " " + random.Next(1000, 10000);
                    var coupon = new JsonObject
                    {
                        ["ID"] = store.NextId("coupons"), ["UserID"] = (int)user["ID"], ["DealID"] = (int)deal["ID"], ["OrderID"] = orderId,
                        ["Title"] = (string)deal["ShortTitle"], ["RegionName"] = (string)deal["RegionName"],
                        ["Date"] = (string)deal["Time"], ["IsUsed"] = false, ["IsExpired"] = false,
                        ["Code"] = Api.Pair(store.NextId("coupons").ToString(), code, 0)
                    };
                    coupons.Add(coupon);
                    if (!string.IsNullOrEmpty((string)user["Phone"]))
                    {
                        SendCoupon((string)user["Phone"], coupon);
                    }
                }
            }
        }

        // The Delivery members; the cart sends each as its lower-case form field.
        private static readonly string[] Keys = { "Receiver", "Province", "City", "County", "Address", "PostCode", "PhoneNo" };

        // The delivery-time choices; the cart sends the chosen one's ID (1-based) as timetype.
        private static readonly string[] Times = { "不限送货时间", "只工作日送货", "只双休日、假日送货" };

        private static IResult NewOrder(Store store, IFormCollection f, JsonObject user, out JsonObject order)
        {
            order = null;
            JsonObject deal, option;
            int count = Api.Int(f, "count");
            IResult refusal = Buyable(store, f, out deal, out option) ?? CountRefusal(option, count);
            if (refusal != null)
            {
                return refusal;
            }
            int type = (int)option["DealType"];
            JsonObject discount = null;
            if (Api.Int(f, "discountid") > 0)
            {
                discount = store.Find("discounts", Api.Int(f, "discountid"));
                if (discount == null || !Usable(discount, user))
                {
                    return Api.Fail("优惠券", "优惠券无效或已过期");
                }
            }
            var extra = new JsonArray();
            if (type == 2)
            {
                if (Keys.Any(k => string.IsNullOrEmpty(Api.Str(f, k.ToLowerInvariant()))))
                {
                    return Api.Fail("提交订单", "请填写收获地址");
                }
                var delivery = new JsonObject();
                foreach (string k in Keys)
                {
                    delivery[k] = Api.Str(f, k.ToLowerInvariant());
                }
                delivery["UserID"] = (int)user["ID"];
                if (!Mine(store, "deliveries", user).Any(d => Keys.All(k => (string)d[k] == (string)delivery[k])))
                {
                    delivery["ID"] = store.NextId("deliveries");
                    store.Get("deliveries").Add(delivery);
                }
                extra.Add(Api.Pair("姓名", (string)delivery["Receiver"], 0));
                extra.Add(Api.Pair("地址", (string)delivery["Province"] + (string)delivery["City"] + (string)delivery["County"] + (string)delivery["Address"], 0));
                extra.Add(Api.Pair("邮编", (string)delivery["PostCode"], 0));
                extra.Add(Api.Pair("电话", (string)delivery["PhoneNo"], 0));
            }
            decimal unit = Dec(option["Price"]), total = unit * count, off = discount == null ? 0 : Dec(discount["Price"]);
            decimal due = Math.Max(0, total - off), balance = Math.Min(due, Dec(user["Balance"]));
            int time = Api.Int(f, "timetype");
            order = new JsonObject
            {
                ["ID"] = store.NextId("orders"), ["UserID"] = (int)user["ID"], ["DealID"] = (int)deal["ID"], ["DealSelectID"] = (int)option["ID"],
                ["Title"] = (string)deal["ShortTitle"], ["Photo"] = (string)deal["Photo"], ["DealType"] = type,
                ["Count"] = count, ["UnitPrice"] = unit, ["TotalPrice"] = total, ["Price"] = off, ["Balance"] = balance,
                ["Discount"] = discount == null ? null : Discount(discount),
                ["DeliveryType"] = type == 2 && time >= 1 && time <= Times.Length ? Api.Pair(time.ToString(), Times[time - 1], 0) : null,
                ["Extra"] = extra, ["ExtraTitle"] = type == 2 ? "收货信息" : null, ["ExtraInfo"] = Api.Str(f, "extrainfo"),
                ["date"] = DateTime.Now.ToString("s"), ["Status"] = 1, ["StatusMemo"] = "未付款"
            };
            store.Get("orders").Add(order);
            return null;
        }

        // The deal and option named by dealid / dealselectid, or the refusal when they cannot be bought.
        private static IResult Buyable(Store store, IFormCollection f, out JsonObject deal, out JsonObject option)
        {
            deal = store.Find("deals", Api.Int(f, "dealid"));
            option = Option(deal, Api.Int(f, "dealselectid"));
            if (deal == null || option == null)
            {
                return Api.Fail("团购", "该团购不存在", 404);
            }
            switch ((int)deal["Status"])
            {
                case 2:
                    return Api.Fail("团购", "该团购已卖光了");
                case 8:
                    return Api.Fail("团购", "该团购暂不能购买");
                case 16:
                    return Api.Fail("团购", "该团购尚未开始");
            }
            return (int)option["Status"] != 1 ? Api.Fail("团购", "该选项已卖光了") : null;
        }

        private static IResult CountRefusal(JsonObject option, int count)
        {
            int limit = ((int?)option["BuyLimit"] ?? 0);
            return count < 1 || (limit > 0 && count > limit) ? Api.Fail("提交订单", "请正确填写购单数量") : null;
        }

        private static JsonObject Option(JsonObject deal, int id)
        {
            return deal == null ? null : deal["DealSelectList"].AsArray().Cast<JsonObject>().FirstOrDefault(o => (int)o["ID"] == id);
        }

        private static JsonObject PaymentInfo(Store store, JsonObject user)
        {
            var list = new JsonArray();
            foreach (JsonObject d in store.Get("discounts").Cast<JsonObject>().Where(d => (int)d["UserID"] == (int)user["ID"] && Usable(d, user)))
            {
                list.Add(Discount(d));
            }
            return new JsonObject
            {
                ["Balance"] = Dec(user["Balance"]),
                ["PaymentType"] = new JsonArray(Api.Pair("1", "储蓄卡支付", 0), Api.Pair("2", "信用卡支付", 0)),
                ["DiscountList"] = list
            };
        }

        // A discount is usable by its owner (or by anyone with the code when it has none) until used or expired.
        private static bool Usable(JsonObject discount, JsonObject user)
        {
            int owner = (int)discount["UserID"];
            return (owner == 0 || owner == (int)user["ID"]) && (bool?)discount["Used"] != true && Date(discount["Date"]) >= DateTime.Now;
        }

        private static JsonObject Discount(JsonObject d)
        {
            return new JsonObject { ["ID"] = (int)d["ID"], ["Title"] = (string)d["Title"], ["Price"] = Dec(d["Price"]), ["Date"] = (string)d["Date"] };
        }

        private static IEnumerable<JsonObject> Mine(Store store, string collection, JsonObject user)
        {
            return store.Get(collection).Cast<JsonObject>().Where(o => (int)o["UserID"] == (int)user["ID"]).OrderByDescending(o => (int)o["ID"]);
        }

        // Whether the item id (region or category) is the given one or lies under it.
        private static bool Under(Store store, string collection, int id, int parent)
        {
            var item = store.Find(collection, id);
            return id == parent || (item != null && (int)item["ParentID"] == parent);
        }

        // The items the deals use, each with its parent; regions keep ID, Name, ParentID, categories ID, Name.
        private static JsonArray Navs(Store store, string collection, IEnumerable<int> ids, bool withParent)
        {
            var all = new List<int>();
            foreach (int id in ids.Distinct())
            {
                var item = store.Find(collection, id);
                if (item != null && (int)item["ParentID"] != 0 && !all.Contains((int)item["ParentID"]))
                {
                    all.Add((int)item["ParentID"]);
                }
                if (item != null && !all.Contains(id))
                {
                    all.Add(id);
                }
            }
            var navs = new JsonArray();
            foreach (int id in all.OrderBy(i => i))
            {
                var item = store.Find(collection, id);
                var nav = new JsonObject { ["ID"] = id, ["Name"] = (string)item["Name"] };
                if (withParent)
                {
                    nav["ParentID"] = (int)item["ParentID"];
                }
                navs.Add(nav);
            }
            return navs;
        }

        private static void SendCoupon(string phone, JsonObject coupon)
        {
            Sms.Send(phone, "团购券：" + (string)coupon["Title"] + "，券号 " + (string)coupon["Code"]["Name"] + "，有效期至 " + (Date(coupon["Date"])).ToString("yyyy-MM-dd") + "。");
        }

        private static decimal Dec(JsonNode n)
        {
            return n == null ? 0 : decimal.Parse(n.ToJsonString(), CultureInfo.InvariantCulture);
        }

        public static DateTime Date(JsonNode n)
        {
            return DateTime.Parse((string)n, CultureInfo.InvariantCulture);
        }
    }
}
