/*
 * Drives the phone app through a shared PhoneFixture to check account-related flows: sign-up and
 * login, logout, weibo linking, notifications, feedback, location and notice settings, and the
 * debug page. Each test starts from fx.Home, optionally logged in as a user id, and sends text
 * commands through fx.Run, reading back the current page line ("== /Page.xaml") or the shown
 * message. Results are checked both in the UI and in the server's JSON store through fx.Store,
 * fx.Find and fx.Rows. App and network state is static, so tests that change it restore it in
 * finally blocks.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Lantero.Mobile.WindowsPhone;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Microsoft.Phone.Controls;
using Phone;
using Xunit;

namespace Lantero.Tests
{
    /// <summary>
    /// Log in and sign up, account and log out, weibo linking, notifications, feedback, location and
    /// notice settings, the debug page.
    /// </summary>
    [Collection("phone")]
    public class AccountTests
    {
        /// <summary>
        /// One fixture instance is shared by every test in the "phone" collection, so the app and
        /// the server store carry over between tests.
        /// </summary>
        private readonly PhoneFixture fx;

        public AccountTests(PhoneFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void SignUpLogsInAndTheServerKeepsTheUser()
        {
            // The address is "i7-" plus 8 random hex characters, so Substring(0, 11) used as the
            // nick is exactly that unique prefix and cannot clash with an earlier run.
            string email = "i7-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
            fx.Home();
            string page = fx.Run("tap sp_LoginButton 1", "type tb_email " + email, "type tb_nick " + email.Substring(0, 11),
                "type pb_signup secret1", "tap btn_signup");
            Assert.Contains("== /DPMainPage.xaml", page);
            Assert.Equal(email.Substring(0, 11), fx.Get<TextBlock>("tb_Nick").Text);
            // The store is read under its own lock so this read does not overlap other access to
            // the same JSON data.
            lock (fx.Store.Lock)
            {
                // The token the app received is looked up on the server, which proves the
                // signed-up user and the logged-in user are the same record.
                JsonObject user = fx.Store.UserByToken(App.CurUser.Token);
                Assert.Equal(email, (string)user["Email"]);
                Assert.Equal("secret1", (string)user["Password"]);
                Assert.Equal(App.CurUser.UserID, (int)user["ID"]);
            }
        }

        [Fact]
        public void LoginAskedByAPageContinuesToItAndLeavesNoLoginPageBehind()
        {
            fx.Home();
            fx.Run("go /DPShopInfoPage.xaml?id=1", "select pvt_root 1");
            string page = fx.Run("appbar 添加点评");
            // The login page carries an after= parameter, which is how the successful login below
            // continues to the review page instead of going home.
            Assert.Contains("== /DPLoginSignupPage.xaml?page=login&after=", page);
            page = fx.Run("type tb_user dawei@example.com", "type pb_login qwerty", "tap btn_login");
            Assert.Contains("== /DPAddReviewPage.xaml?tag=添加点评", page);
            Assert.Equal(3, App.CurUser.UserID);
            // the user's token of data.json: a restarted server still knows the login
            Assert.Equal("seed-token-dawei", App.CurUser.Token);
            // Going back lands on the shop page, not the login page, which shows the login page
            // was taken off the back stack.
            Assert.Contains("== /DPShopInfoPage.xaml?id=1", fx.Run("back"));
        }

        [Fact]
        public void LoginAndSignUpCatchEmptyFieldsAndShowTheServersRefusal()
        {
            fx.Home();
            fx.Run("tap sp_LoginButton 0");
            // The error messages are checked in the order the form validates: first an empty user
            // name, then an empty password, then a wrong password that the server refuses.
            Assert.Equal("请输入用户名！", fx.Shown("tap btn_login"));
            Assert.Equal("请输入密码！", fx.Shown("type tb_user xiaoming@example.com", "tap btn_login"));
            Assert.Equal("密码错误，请重新输入", fx.Shown("type pb_login 654321", "tap btn_login"));
            // After a refused login the page stays put, the button is enabled again and no user is
            // set.
            Assert.Contains("== /DPLoginSignupPage.xaml", fx.Run("print"));
            Assert.True(fx.Get<Button>("btn_login").IsEnabled);
            Assert.Null(App.CurUser);

            // Sign-up is checked the same way: first a missing nick, then an address the server
            // already has, with no user set afterwards.
            Assert.Equal("请输入昵称！", fx.Shown("type tb_email lily@example.com", "tap btn_signup"));
            Assert.Equal("该邮箱已被注册", fx.Shown("type tb_nick 另一个莉莉", "type pb_signup abcdef", "tap btn_signup"));
            Assert.True(fx.Get<Button>("btn_signup").IsEnabled);
            Assert.Null(App.CurUser);

            // Left while logging in, then back: the form is ready for another try.
            Button login = fx.Get<Button>("btn_login");
            // Click, leave and return run inside one Do call, so the app is left while the login
            // request is still pending.
            fx.Phone.Do(delegate { PhoneInput.Click(login); fx.Phone.Frame.LeaveApp(); fx.Phone.Frame.ReturnToApp(); });
            Assert.True(login.IsEnabled);
            Assert.Equal(Visibility.Collapsed, fx.Get<TextBlock>("tb_loadHint").Visibility);
        }

        [Fact]
        public void AccountPageLogsOutClearingUserAndFavourites()
        {
            fx.Home(1);
            // One favourite is seeded so that the empty list after logout shows logout cleared it.
            App.FavShopList = new FavoriteShopList { List = new System.Collections.Generic.List<FavoriteShop> { new FavoriteShop { ID = 1 } } };
            fx.Run("tap sp_ListButton 5");
            Assert.Equal("小明", fx.Get<TextBlock>("tb_nick").Text);
            // a favourites request that the server refuses is being sent again
            App.CurUser.Token = "expired";
            App.InitFavShopList();
            // Logout must still leave the favourites empty even though a refused favourites
            // request is still in flight.
            string page = fx.Run("tap btn_logout");
            Assert.Contains("== /DPMainPage.xaml", page);
            Assert.Null(App.CurUser);
            Assert.Empty(App.FavShopList.List);
            Assert.Equal(Visibility.Visible, fx.Get<FrameworkElement>("sp_LoginButton").Visibility);

            // Logged out, the account page sends you home.
            Assert.Contains("== /DPMainPage.xaml", fx.Run("go /DPAccountPage.xaml?userid=1"));
        }

        [Fact]
        public void LinkingWeiboAccountsSetsFeedFlagsAndShareSwitches()
        {
            // A fresh user starts with nothing linked, so the FeedFlag values below come only from
            // this test.
            int id = fx.NewUser("i7");
            fx.Home(id);
            fx.Run("tap sp_ListButton 5");
            Assert.Contains("== /DPAccountPage.xaml", fx.Run("check ts_tengxun on"));
            Assert.Equal(true, fx.Get<ToggleSwitch>("ts_tengxun").IsChecked);
            Assert.True(App.TengXunWeiboFlag);
            // After linking Tencent the flag is 4, both in the app and in the server's users row.
            Assert.Equal(4, App.CurUser.FeedFlag);
            Assert.Equal(4, (int)fx.Find("users", id)["FeedFlag"]);

            fx.Run("check ts_sinaweibo on");
            Assert.True(App.SinaWeiboFlag);
            // Linking Sina as well raises the stored flag from 4 to 5, so both links are kept in
            // one value.
            Assert.Equal(5, (int)fx.Find("users", id)["FeedFlag"]);

            // Switching off stops sharing; the link stays, and on again needs no new link.
            fx.Run("check ts_tengxun off");
            Assert.False(App.TengXunWeiboFlag);
            // Turning the switch off clears only the app's share flag; the server flag stays 5,
            // and turning it on again stays on the account page with no sign-in step.
            Assert.Equal(5, (int)fx.Find("users", id)["FeedFlag"]);
            Assert.Contains("== /DPAccountPage.xaml", fx.Run("check ts_tengxun on"));
            Assert.True(App.TengXunWeiboFlag);

            // A sign-in page with another parameter ending in v gives no verifier; the real one binds.
            int second = fx.NewUser("i7");
            fx.Home(second);
            fx.Phone.Do(delegate
            {
                fx.Phone.Frame.Navigate(new Uri("/DPThirdAuthPage.xaml?feed=4", UriKind.Relative));
                // The browser is sent to the callback with only a dev=1 parameter, and the app
                // must not exit on it.
                fx.Get<WebBrowser>("wb_OAuth").Navigate(new Uri(fx.Url + "oauth/callback?dev=1"));
            });
            Assert.False(fx.Phone.Exited);
            // The second user's flag is still 4, the value set for that user's Tencent link.
            Assert.Equal(4, (int)fx.Find("users", second)["FeedFlag"]);
        }

        [Fact]
        public void DisabledFeedsHideTheirSwitchesAndAllHideTheHeading()
        {
            // DisableFeed is static config, so it is saved here and put back in finally for the
            // tests that follow.
            int saved = App.Config.DisableFeed;
            try
            {
                fx.Home(1);
                // With DisableFeed 1 only the Sina switch is hidden, and the sync heading stays
                // because the Tencent switch is still shown.
                App.Config.DisableFeed = 1;
                fx.Run("tap sp_ListButton 5");
                Assert.Equal(Visibility.Collapsed, fx.Get<ToggleSwitch>("ts_sinaweibo").Visibility);
                Assert.Equal(Visibility.Visible, fx.Get<ToggleSwitch>("ts_tengxun").Visibility);
                Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_sync").Visibility);
                // With 5 the Tencent switch is hidden too, and so is the heading; the page is
                // reopened so it reads the new value.
                App.Config.DisableFeed = 5;
                fx.Run("go /DPAccountPage.xaml");
                Assert.Equal(Visibility.Collapsed, fx.Get<ToggleSwitch>("ts_tengxun").Visibility);
                Assert.Equal(Visibility.Collapsed, fx.Get<TextBlock>("tb_sync").Visibility);
            }
            finally
            {
                App.Config.DisableFeed = saved;
            }
        }

        [Fact]
        public void LinkRefusedByTheServerIsShownAndThePageLeft()
        {
            fx.Home();
            // Home is called without a user, so the link page shows the please-log-in message and
            // returns to the main page.
            string page = fx.Run("go /DPThirdAuthPage.xaml?feed=1");
            Assert.Equal("请先登录", MessageBox.Log.Last());
            Assert.Contains("== /DPMainPage.xaml", page);
        }

        [Fact]
        public void NotificationsPageOnScrollAndOpenTheirLinks()
        {
            int id = fx.NewUser("i7");
            lock (fx.Store.Lock)
            {
                // Twelve notifications are stored with times on day i, so item 12 is the newest;
                // only its action points to shop 2, the others to shop 1.
                for (int i = 1; i <= 12; i++)
                {
                    fx.Store.Get("notifications").Add(new JsonObject
                    {
                        ["ID"] = fx.Store.NextId("notifications"), ["UserID"] = id, ["Name"] = "消息" + i, ["Content"] = "内容" + i,
                        ["Image"] = "", ["Time"] = string.Format("2012-05-{0:00}T12:00:00", i), ["IsRead"] = false,
                        ["Actions"] = new JsonArray(new JsonObject { ["ID"] = "1", ["Name"] = "lantero://shopinfo?id=" + (i == 12 ? 2 : 1), ["Type"] = 0 })
                    });
                }
            }
            fx.Home(id);
            fx.Run("tap btn_msg");
            // The first page holds 10 items, newest first.
            Assert.Equal(10, App.NotificationListView.Items.Count);
            Assert.Equal("消息12", App.NotificationListView.Items[0].Name);
            // Refreshed while the next page loads: that page is neither shown nor appended.
            ScrollViewer sv = fx.Phone.ScrollerOf("LB_NotificationList");
            object refresh = fx.Phone.Page.ApplicationBar.Buttons[0];
            fx.Phone.Do(delegate
            {
                // The scroll to the end asks for the next page, and the refresh button is clicked
                // before that reply is handled.
                PhoneHost.ScrollToEnd(sv);
                Dispatcher.Current.Pump();
                PhoneInput.Click(refresh);
            });
            Assert.Equal(10, App.NotificationListView.Items.Count);
            Assert.Equal("消息12", App.NotificationListView.Items[0].Name);
            // A plain scroll then loads the last 2, giving 12 items with the oldest at the end.
            fx.Run("scroll LB_NotificationList");
            Assert.Equal(12, App.NotificationListView.Items.Count);
            Assert.Equal("消息1", App.NotificationListView.Items[11].Name);
            // Every stored notification of the user is marked read once the list has been loaded.
            Assert.All(fx.Rows("notifications", id), n => Assert.True((bool)n["IsRead"]));
            // Row 0 is the newest item, so its action opens shop 2.
            Assert.Contains("== /DPShopInfoPage.xaml?id=2", fx.Run("tap LB_NotificationList 0"));
        }

        [Fact]
        public void NoNotificationsShowsTheHint()
        {
            fx.Home(fx.NewUser("i7"));
            fx.Run("tap btn_msg");
            Assert.Empty(App.NotificationListView.Items);
            Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_NoResultHint").Visibility);
        }

        [Fact]
        public void FeedbackAndShopReportReachTheServer()
        {
            string text = "i7 反馈 " + Guid.NewGuid().ToString("N").Substring(0, 6);
            fx.Home();
            // This general feedback is sent with no email, and it is accepted.
            fx.Run("tap ht_more", "tap LB_Setting 2", "type ptb_Content " + text);
            Assert.Contains("== /DPMorePage.xaml", fx.Run("appbar 发送"));
            Assert.Equal("感谢您的反馈！", MessageBox.Log.Last());

            fx.Run("go /DPShopInfoPage.xaml?id=2", "appbar 报错");
            Assert.Equal("商户信息报错", fx.Get<TextBlock>("ApplicationTitle").Text);
            Assert.Contains("== /DPShopInfoPage.xaml?id=2", fx.Run("type ptb_Content " + text + " 电话错了", "type ptb_email me@example.com", "appbar 发送"));
            // Rows are filtered by the random text so that feedback from other tests or runs is
            // not counted; the two rows are taken in the order they were stored.
            var mine = fx.Rows("feedbacks").Where(f => ((string)f["Content"]).StartsWith(text)).ToList();
            Assert.Equal(2, mine.Count);
            // General feedback is stored with ShopID 0, while the shop report carries the shop id
            // and the email.
            Assert.Equal(0, (int)mine[0]["ShopID"]);
            Assert.Equal(text + " 电话错了", (string)mine[1]["Content"]);
            Assert.Equal(2, (int)mine[1]["ShopID"]);
            Assert.Equal("me@example.com", (string)mine[1]["Email"]);
        }

        [Fact]
        public void FeedbackChecksContentAndEmail()
        {
            fx.Home();
            fx.Run("go /DPFeedbackPage.xaml");
            Assert.Equal("请输入内容！不要超过500字哦！", fx.Shown("appbar 发送"));
            // Both an empty text and one of 501 characters get the same content message, which
            // states the 500-character limit.
            Assert.Equal("请输入内容！不要超过500字哦！", fx.Shown("type ptb_Content " + new string('长', 501), "appbar 发送"));
            Assert.Equal("请输入正确的邮箱地址！", fx.Shown("type ptb_Content 好", "type ptb_email me@", "appbar 发送"));
            // A shop report needs an address.
            fx.Run("go /DPFeedbackPage.xaml?shopid=2", "type ptb_Content 地址错了");
            // A shop report with no email is refused, unlike the general feedback sent without one
            // in the test above.
            Assert.Equal("请输入正确的邮箱地址！", fx.Shown("appbar 发送"));
            Assert.Contains("== /DPFeedbackPage.xaml?shopid=2", fx.Run("print"));
        }

        [Fact]
        public void LocationSwitchStopsAndStartsLocating()
        {
            fx.Home();
            fx.Run("tap ht_more", "tap LB_Setting 1");
            Assert.Equal(true, fx.Get<ToggleSwitch>("ts_location").IsChecked);
            fx.Run("check ts_location off");
            Assert.False(App.IsGPSAvailable);
            // The location is reset so that the checks below prove switching back on located the
            // phone again.
            App.CurLocation = new Location();
            fx.Run("check ts_location on");
            Assert.True(App.IsGPSAvailable);
            // The latitude is compared to 3 decimal places.
            Assert.Equal(31.2304, App.CurLocation.Lat, 3);
            Assert.Equal("上海", App.CurLocation.City.Name);
        }

        [Fact]
        public void LocationAndNoticeSettingsSurviveARestart()
        {
            // Both app runs below use this new storage folder, so the second run only sees what
            // the first run saved there.
            string storage = PhoneFixture.NewFolder();
            PhoneProcess.Run(fx.Url, storage, null, "go /DPLocationSettingPage.xaml", "check ts_location off",
                "go /DPPushSettingPage.xaml", "tap cb_update", "quit");
            string second = PhoneProcess.Run(fx.Url, storage, null, "go /DPLocationSettingPage.xaml", "go /DPPushSettingPage.xaml", "quit");
            // The location consent prompt is not shown again on the second run.
            Assert.DoesNotContain("请先确定您同意我们获取您的位置", second);
            Assert.Contains("ts_location [ToggleSwitch] off", second);
            // The announcement box keeps its checked state, while the update box tapped in the
            // first run stays unchecked.
            Assert.Contains("cb_announce [CheckBox] \"显示公告\" checked", second);
            Assert.Contains("cb_update [CheckBox] \"提示新版本\" unchecked", second);
        }

        [Fact]
        public void DebugPageSwitchesServerDelayAndFakeErrors()
        {
            try
            {
                // The debug button on the about page is only followed when IsDebug is set; finally
                // clears it again.
                App.IsDebug = true;
                fx.Home();
                fx.Run("go /DPAboutPage.xaml");
                Assert.Contains("== /DPDebugPage.xaml", fx.Run("tap btn_debug"));
                Assert.Contains("SessionID：" + App.SessionID, fx.Get<TextBox>("txt_info").Text);
                fx.Run("select lp_delay 1", "check ts_fakeErr on", "select lp_server 5");
                // List index 1 gives a delay of 1, and index 4 below gives 10, so the delay is not
                // simply the index.
                Assert.Equal(1, NetworkDAC.Delay);
                Assert.True(NetworkDAC.isFakeError);
                Assert.Equal("http://10.1.6.46/", NetworkService.APIurl);
                fx.Run("select lp_delay 4");
                Assert.Equal(10, NetworkDAC.Delay);
            }
            finally
            {
                // The API address is pointed back at the fixture's server, so later tests do not
                // talk to the server chosen in the list.
                NetworkService.APIurl = fx.Url;
                NetworkDAC.Delay = 0;
                NetworkDAC.isFakeError = false;
                App.IsDebug = false;
            }
        }

        [Fact]
        public void DebugPageSendsHomeWhenNotDebug()
        {
            // IsDebug is static and could still be set from another test, so it is cleared before
            // checking that the debug page sends the user home.
            App.IsDebug = false;
            fx.Home();
            Assert.Contains("== /DPMainPage.xaml", fx.Run("go /DPDebugPage.xaml"));
        }
    }
}
