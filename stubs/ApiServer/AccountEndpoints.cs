// Part of the small working replacement of the app's web API server: log in and sign up, weibo linking (with a stand-in OAuth provider), notifications, feedback.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ApiServer
{
    public static class AccountEndpoints
    {
        // Stand-in OAuth provider state: request tokens (with their feed, secret, callback and verifier) and access tokens.
        private class Grant
        {
            public int Feed;
            public string Secret;
            public string Callback;
            public string Verifier;
        }

        private static readonly ConcurrentDictionary<string, Grant> Requests = new ConcurrentDictionary<string, Grant>();
        private static readonly ConcurrentDictionary<string, Grant> Accesses = new ConcurrentDictionary<string, Grant>();
        private static readonly Random Rnd = new Random();

        public static void Map(WebApplication app, Store store)
        {
            // user is the e-mail or the nick name.
            Api.Post(app, store, "/login", (f, req) =>
            {
                string name = (Api.Str(f, "user") ?? "").Trim();
                string password = Api.Str(f, "password") ?? "";
                var user = store.Get("users").OfType<JsonObject>().FirstOrDefault(u =>
                    string.Equals((string)u["Email"], name, StringComparison.OrdinalIgnoreCase) || (string)u["NickName"] == name);
                if (user == null)
                {
                    return Api.Fail("登录失败", "用户名不存在");
                }
                if ((string)user["Password"] != password)
                {
                    return Api.Fail("登录失败", "密码错误，请重新输入");
                }
                return Api.Ok(CoreEndpoints.Profile(store, user, store.IssueToken(user)));
            });

            Api.Post(app, store, "/signup", (f, req) =>
            {
                string email = (Api.Str(f, "email") ?? "").Trim();
                string nick = (Api.Str(f, "nick") ?? "").Trim();
                string password = Api.Str(f, "password") ?? "";
                if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
                {
                    return Api.Fail("注册失败", "请输入正确的邮箱地址");
                }
                if (nick.Length == 0 || nick.Length > 20)
                {
                    return Api.Fail("注册失败", "昵称应为1到20个字");
                }
                if (password.Length < 6)
                {
                    return Api.Fail("注册失败", "密码至少需要6位");
                }
                var users = store.Get("users");
                if (users.Any(u => string.Equals((string)u["Email"], email, StringComparison.OrdinalIgnoreCase)))
                {
                    return Api.Fail("注册失败", "该邮箱已被注册");
                }
                if (users.Any(u => (string)u["NickName"] == nick))
                {
                    return Api.Fail("注册失败", "该昵称已被使用");
                }
                int id = store.NextId("users");
                var user = new JsonObject
                {
                    ["ID"] = id,
                    ["UserID"] = id,
                    ["Email"] = email,
                    ["Password"] = password,
                    ["NickName"] = nick,
                    ["Avatar"] = "",
                    ["Level"] = 1,
                    ["Score"] = 0,
                    ["UserPower"] = 0,
                    ["FeedFlag"] = 0,
                    ["Phone"] = "",
                    ["CityID"] = Api.Int(f, "cityid")
                };
                users.Add(user);
                Members.Notify(store, id, "系统消息", "欢迎加入，" + nick + "！", "", "lantero://home");
                return Api.Ok(CoreEndpoints.Profile(store, user, store.IssueToken(user)));
            });

            Api.Post(app, store, "/getnotification", "请先登录", "请先登录", (f, user, req) =>
            {
                var mine = store.Get("notifications").OfType<JsonObject>().Where(n => (int)n["UserID"] == (int)user["ID"])
                    .OrderByDescending(n => (string)n["Time"]).ThenByDescending(n => (int)n["ID"]).ToList();
                var page = Api.Page(mine, Api.Int(f, "start"));
                foreach (var n in mine.Skip((int)page["StartIndex"]).Take(Api.PageSize))
                {
                    n["IsRead"] = true;
                }
                return Api.Ok(page);
            });

            Api.Post(app, store, "/addfeedback", (f, req) => Feedback(store, f, 0));

            Api.Post(app, store, "/addshopfeedback", (f, req) =>
            {
                int shopId = Api.Int(f, "shopid");
                if (store.Find("shops", shopId) == null)
                {
                    return Api.Fail("提交失败", "没有找到这个商户", 404);
                }
                return Feedback(store, f, shopId);
            });

            #region weibo linking

            // Answers the sign-in page of the stand-in provider and the Auth to send back with the verifier.
            app.MapPost("/thirdauth", async (HttpRequest req) =>
            {
                var f = await req.ReadFormAsync();
                int feed = Api.Int(f, "feed");
                if (feed != 1 && feed != 4)
                {
                    return Api.Fail("授权失败", "不支持的分享渠道");
                }
                string auth = NewKey();
                Requests[auth] = new Grant { Feed = feed, Secret = NewKey(), Callback = Api.Str(f, "callback") };
                return Api.Ok(new JsonObject { ["Auth"] = auth, ["Url"] = Base(req) + "oauth/authorize?oauth_token=" + auth });
            });

            // The stand-in provider's sign-in page: it signs in at once and sends the browser back to the callback with a verifier.
            app.MapGet("/oauth/authorize", (HttpRequest req) =>
            {
                string token = req.Query["oauth_token"].ToString();
                Grant grant;
                if (!Requests.TryGetValue(token, out grant))
                {
                    return Results.Content("<html><body>授权已失效</body></html>", "text/html; charset=utf-8", null, 400);
                }
                if (grant.Verifier == null)
                {
                    // In this stub the verifier is issued without any sign-in or consent step. A
                    // real OAuth 1.0 provider first has the user sign in and approve access before
                    // it redirects with a verifier.
                    grant.Verifier = Rnd.Next(100000, 1000000).ToString();
                }
                string callback = grant.Callback;
                if (string.IsNullOrEmpty(callback) || !(callback.StartsWith("http://") || callback.StartsWith("https://")))
                {
                    callback = Base(req) + "oauth/callback";
                }
                // Sina answers oauth_verifier, Tencent v.
                string key = grant.Feed == 4 ? "v" : "oauth_verifier";
                return Results.Redirect(callback + (callback.Contains("?") ? "&" : "?") + "oauth_token=" + token + "&" + key + "=" + grant.Verifier);
            });

            app.MapGet("/oauth/callback", () =>
            {
                return Results.Content("<html><body>授权成功，请返回应用</body></html>", "text/html; charset=utf-8");
            });

            Api.Post(app, store, "/bindthird", "请先登录", "请先登录", (f, user, req) =>
            {
                Grant grant;
                string auth = Api.Str(f, "auth") ?? "";
                if (!Requests.TryGetValue(auth, out grant) || grant.Feed != Api.Int(f, "feed"))
                {
                    return Api.Fail("绑定失败", "授权已失效，请重新授权");
                }
                if (grant.Verifier == null || grant.Verifier != Api.Str(f, "verifier"))
                {
                    return Api.Fail("绑定失败", "授权码错误，请重新授权");
                }
                Requests.TryRemove(auth, out grant);
                return Bind(user, grant.Feed);
            });

            // OAuth 1.0 steps of the stand-in provider (the url names the provider's endpoint; the answer is form-encoded).
            app.MapPost("/getrequesttoken", async (HttpRequest req) =>
            {
                var f = await req.ReadFormAsync();
                string url = Api.Str(f, "url") ?? "";
                string token = NewKey();
                var grant = new Grant { Feed = url.Contains("qq.com") ? 4 : 1, Secret = NewKey(), Callback = null };
                Requests[token] = grant;
                // The request is not checked for an OAuth signature or consumer key, and any
                // request gets a token. Real OAuth 1.0 providers reject requests whose signature
                // does not verify.
                return Results.Text("oauth_token=" + token + "&oauth_token_secret=" + grant.Secret, "text/plain; charset=utf-8");
            });

            app.MapPost("/getaccesstoken", async (HttpRequest req) =>
            {
                var f = await req.ReadFormAsync();
                Grant grant;
                string token = Api.Str(f, "tokenkey") ?? "";
                if (!Requests.TryGetValue(token, out grant) || grant.Secret != Api.Str(f, "tokensecret")
                    || grant.Verifier == null || grant.Verifier != Api.Str(f, "verifier"))
                {
                    return Api.Fail("授权失败", "授权已失效，请重新授权");
                }
                Requests.TryRemove(token, out grant);
                string key = NewKey();
                var access = new Grant { Feed = grant.Feed, Secret = NewKey() };
                Accesses[key] = access;
                // The access token is issued after matching only the token, secret and verifier.
                // No OAuth signature is checked here, unlike the real provider endpoints.
                return Results.Text("oauth_token=" + key + "&oauth_token_secret=" + access.Secret, "text/plain; charset=utf-8");
            });

            // auth is "key|secret" of an access token.
            Api.Post(app, store, "/feedauth", "请先登录", "请先登录", (f, user, req) =>
            {
                string[] parts = (Api.Str(f, "auth") ?? "").Split('|');
                Grant grant;
                if (parts.Length != 2 || !Accesses.TryGetValue(parts[0], out grant) || grant.Secret != parts[1] || grant.Feed != Api.Int(f, "feed"))
                {
                    return Api.Fail("绑定失败", "授权已失效，请重新授权");
                }
                return Bind(user, grant.Feed);
            });

            #endregion
        }

        private static IResult Bind(JsonObject user, int feed)
        {
            user["FeedFlag"] = (int)user["FeedFlag"] | feed;
            string name = feed == 1 ? "新浪微博" : "腾讯微博";
            return Api.Ok(Api.Msg("绑定成功", "已绑定" + name));
        }

        // content arrives escaped once more by the app (Uri.EscapeDataString). Runs under the store lock.
        private static IResult Feedback(Store store, IFormCollection f, int shopId)
        {
            string content = Api.Str(f, "content") ?? "";
            try
            {
                content = Uri.UnescapeDataString(content);
            }
            catch (Exception)
            {
            }
            content = content.Trim();
            string email = (Api.Str(f, "email") ?? "").Trim();
            if (content.Length == 0 || content.Length > 500)
            {
                return Api.Fail("提交失败", "请输入内容！不要超过500字哦！");
            }
            if ((shopId > 0 || email.Length > 0) && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                return Api.Fail("提交失败", "请输入正确的邮箱地址！");
            }
            store.Get("feedbacks").Add(new JsonObject
            {
                ["ID"] = store.NextId("feedbacks"),
                ["ShopID"] = shopId,
                ["Content"] = content,
                ["Email"] = email,
                ["Time"] = Members.Now()
            });
            Console.WriteLine("Feedback" + (shopId > 0 ? " on shop " + shopId : "") + " from " + (email.Length > 0 ? email : "anonymous") + ": " + content);
            return Api.Ok(Api.Msg("提交成功", shopId > 0 ? "感谢您的报错，我们会尽快核实！" : "感谢您的反馈！"));
        }

        private static string Base(HttpRequest req)
        {
            return req.Scheme + "://" + req.Host + "/";
        }

        private static string NewKey()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
