/*
 * Covers app start with location consent and city choice, the home page tiles and account area,
 * the announcement and terms pages, the new-version prompt, page-view tracking, account flags and
 * the about page. Start-up tests launch a separate phone process with PhoneProcess.Run, giving it
 * a storage folder and a command list, and then search its printed output. The other tests drive
 * the shared phone through the fixture. Changes to configuration or static App state are put back
 * in finally blocks so that later tests in the collection start from the defaults.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lantero.Mobile.WindowsPhone;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Microsoft.Phone.Controls;
using Xunit;

namespace Lantero.Tests
{
    /// <summary>
    /// Start, city choice, home page, announcement, new version, tracking, account flags, about.
    /// </summary>
    [Collection("phone")]
    public class CityAndHomeTests
    {
        /// <summary>
        /// Prompt text that must appear on a first start and must not appear once the storage
        /// folder remembers the choice.
        /// </summary>
        private const string Consent = "请先确定您同意我们获取您的位置";

        private readonly PhoneFixture fx;

        public CityAndHomeTests(PhoneFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void FirstStartAsksConsentLocatesAndKeepsCityAcrossRestarts()
        {
            string storage = PhoneFixture.NewFolder();
            // "answer cancel" sets the reply to the quit confirmation that back raises on home;
            // print then shows that the phone is still on the main page.
            string first = PhoneProcess.Run(fx.Url, storage, null, "select lls_CityList 0", "answer cancel", "back", "print", "quit");
            Assert.Contains(Consent, first);
            // The located city comes first, under GPS定位, before the hot cities.
            Assert.Matches(@"\[GPS定位\]\s+0: ID=1, Name=上海", first);
            Assert.Contains("bt_City [Button] \"上海站\"", first);
            // Back on home asks before quitting; Cancel stays.
            Assert.Contains("确定要退出", first);
            Assert.Contains("== /DPMainPage.xaml", first.Substring(first.LastIndexOf("> print")));

            // The same storage folder is reused, so no consent is asked. The app starts on the
            // main page, and back exits, its quit confirmation being accepted.
            string second = PhoneProcess.Run(fx.Url, storage, null, "back");
            Assert.DoesNotContain(Consent, second);
            Assert.StartsWith("== /DPMainPage.xaml", second.TrimStart());
            Assert.Contains("(the app has exited)", second);
        }

        [Fact]
        public void BackFromTheBackgroundShowsThePageAgainOrHomeOnceTombstoned()
        {
            // The restored shop page starts its requests and is sent home at once, cancelling them while
            // they go out; that is a race, so it is tried in many rounds, each of which must end on home.
            const int Rounds = 20;
            // The first round returns once normally and once tombstoned; the remaining Rounds
            // minus 1 rounds repeat only the tombstoned return.
            var commands = new[] { "select lls_CityList 0", "go /DPShopInfoPage.xaml?id=1", "leave", "return", "leave", "return tombstoned" }
                .Concat(Enumerable.Repeat(new[] { "go /DPShopInfoPage.xaml?id=1", "leave", "return tombstoned" }, Rounds - 1).SelectMany(round => round));
            string output = PhoneProcess.Run(fx.Url, PhoneFixture.NewFolder(), null, commands.Concat(new[] { "quit" }).ToArray());
            Assert.StartsWith("== /DPShopInfoPage.xaml?id=1", output.Substring(output.IndexOf("> return")).Split('\n')[1]);
            // Each chunk after a tombstoned return must show the main page, and all Rounds chunks
            // must, so a single lost race fails the test.
            Assert.Equal(Rounds, output.Split("> return tombstoned").Skip(1).Count(round => round.Split('\n')[2].StartsWith("== /DPMainPage.xaml")));
        }

        [Fact]
        public void WithoutConsentNoCityIsLocated()
        {
            // Refusing consent at start leaves only the hot cities, with no located group.
            string output = PhoneProcess.Run(fx.Url, PhoneFixture.NewFolder(), new[] { "--answer", "cancel" }, "quit");
            Assert.Contains(Consent, output);
            Assert.DoesNotContain("GPS定位", output);
            Assert.Contains("[热门城市]", output);
        }

        [Fact]
        public void StartLocatesThePhoneIntoCityAndAddress()
        {
            // The shared phone was located when the fixture started it.
            Assert.Equal("上海", App.CurLocation.City.Name);
            Assert.Contains("上海", App.CurLocation.Address);
        }

        [Fact]
        public void SwitchingCityFromHomeStoresItAndReturnsHome()
        {
            fx.Home();
            // Picking a city from home stores it and returns to the main page; list index 2 is 北京
            // and index 3 is 广州.
            string page = fx.Run("tap bt_City", "select lls_CityList 2");
            Assert.Contains("== /DPMainPage.xaml", page);
            Assert.Equal("北京站", fx.Get<Button>("bt_City").Content);
            Assert.Equal("北京", App.CurCity.Name);
            // 广州 has no deals and no coupons: their tiles go.
            fx.Run("tap bt_City", "select lls_CityList 3");
            Assert.Equal(Visibility.Collapsed, fx.Get<Button>("ht_tuan").Visibility);
            Assert.Equal(Visibility.Collapsed, fx.Get<Button>("ht_promo").Visibility);
            fx.Run("tap bt_City", "select lls_CityList 0");
            Assert.Equal("上海站", fx.Get<Button>("bt_City").Content);
            Assert.Equal(Visibility.Visible, fx.Get<Button>("ht_tuan").Visibility);

            // A city with coupons but no deals: more takes the coupons' cell and coupons the deals'
            // cell, also after coming back from a tile's page.
            int flag = App.CurCity.Flag;
            // The city's original Flag is kept and put back in the finally, because App.CurCity is
            // shared by later tests.
            App.CurCity.Flag = 1;
            try
            {
                fx.Home();
                fx.Run("tap ht_search", "back");
                Assert.Equal(new object[] { 1, 1, 1, 0 }, new[] { "ht_more", "ht_promo" }.SelectMany(n => new[] { fx.Get<Button>(n).GetValue(Grid.RowProperty), fx.Get<Button>(n).GetValue(Grid.ColumnProperty) }));
            }
            finally
            {
                App.CurCity.Flag = flag;
            }
        }

        [Fact]
        public void HomeShowsTheStoredUsersAccountOrLoginButtons()
        {
            // A notification with no IsRead value counts as unread.
            int unread = fx.Rows("notifications", 1).Count(n => !(bool)(n["IsRead"] ?? false));
            fx.Home(1);
            Assert.Equal("小明", fx.Get<TextBlock>("tb_Nick").Text);
            Assert.Equal("3级", fx.Get<TextBlock>("tb_level").Text);
            Assert.Equal(Visibility.Visible, fx.Get<FrameworkElement>("grid_userinfo").Visibility);
            Assert.Equal(unread > 0 ? unread + "条新消息" : "消息", fx.Get<Button>("btn_msg").Content);

            // Left while the unread count is asked (on a slow network), then back: it is asked again.
            fx.DoOnASlowNetwork(delegate
            {
                fx.Phone.Frame.Navigate(new Uri("/DPMainPage.xaml", UriKind.Relative));
                fx.Phone.Frame.Navigate(new Uri("/DPAboutPage.xaml", UriKind.Relative));
            });
            fx.Run("back");
            Assert.Equal(unread > 0 ? unread + "条新消息" : "消息", fx.Get<Button>("btn_msg").Content);
            // After asking failed, opening the account tab asks again.
            NetworkDAC.isFakeError = true;
            try
            {
                fx.Home(1);
            }
            finally
            {
                NetworkDAC.isFakeError = false;
            }
            fx.Run("select pnrm_root 1");
            Assert.Equal(unread > 0 ? unread + "条新消息" : "消息", fx.Get<Button>("btn_msg").Content);

            // With no stored user the account area hides and the login buttons show.
            fx.Home();
            Assert.Equal(Visibility.Collapsed, fx.Get<FrameworkElement>("grid_userinfo").Visibility);
            Assert.Equal(Visibility.Visible, fx.Get<FrameworkElement>("sp_LoginButton").Visibility);
        }

        [Fact]
        public void AnnouncementAndTermsOpenInTheWebPageAndAnExpiredAnnouncementHides()
        {
            fx.Home();
            Assert.Equal("新春美食节开幕啦", fx.Get<Button>("ht_announce").Content);
            string page = fx.Run("tap ht_announce");
            Assert.Contains("== /DPWebPage.xaml", page);
            // The announcement opens the server's announce.html in the web page's browser control.
            Assert.Equal(fx.Url + "announce.html", fx.Get<WebBrowser>("wb_content").Source.ToString());
            Assert.Contains("活动期间签到即送饮料一杯。", page);
            fx.Home();
            // Item 4 of the settings list opens the terms of service.
            page = fx.Run("tap ht_more", "tap LB_Setting 4");
            Assert.Equal("服务条款", fx.Get<TextBlock>("ApplicationTitle").Text);
            Assert.Contains("使用本应用即表示您同意以下条款", page);
            // A secure address is opened as it is (this server speaks no TLS), not under the API's.
            page = fx.Run("go /DPWebPage.xaml?title=x&url=" + Uri.EscapeDataString(fx.Url.Replace("http:", "https:") + "tos.html"));
            Assert.DoesNotContain(fx.Url + "https", page);

            // With this end time the announcement tile is hidden; the finally puts back the value
            // other tests expect.
            fx.SetConfig("announceEndTime", 1325462400000);
            try
            {
                fx.Home();
                Assert.Equal(Visibility.Collapsed, fx.Get<Button>("ht_announce").Visibility);
            }
            finally
            {
                fx.SetConfig("announceEndTime", 4102444800000);
            }
        }

        [Fact]
        public void NewerVersionAsksOnceAndOpensTheStore()
        {
            // A server version above the app's 1.0.0 raises an update prompt and records a store
            // launch.
            fx.SetConfig("versionName", "9.0.0");
            try
            {
                // Only message boxes shown after this point are searched, since MessageBox.Log
                // holds earlier tests' messages too.
                int shown = MessageBox.Log.Count;
                fx.Home();
                Assert.Contains(MessageBox.Log.Skip(shown), m => m.Contains("推出9.0.0版"));
                Assert.Contains(Microsoft.Phone.Tasks.Launchers.Log, l => l.Contains("5a1b7c3e-0000-4000-8000-000000000001"));
            }
            finally
            {
                fx.SetConfig("versionName", "1.0.0");
            }
        }

        [Fact]
        public void PageViewsReachTheServerAtOnceOrByTheTimer()
        {
            fx.Home();
            // Waiting 16 seconds outlasts the 15 second send interval, so every stored page view
            // has been sent.
            fx.Phone.Wait(16);
            Assert.Equal(0, TrackHelper.GetAllDataCount());
            int before = fx.Rows("tracks").Count;
            fx.Run("go /DPAboutPage.xaml");
            // The app's own 15 s send may fall on that step; a second view comes well before the next.
            if (fx.Rows("tracks").Count != before)
            {
                before = fx.Rows("tracks").Count;
                fx.Run("go /DPAboutPage.xaml");
            }
            Assert.Equal(before, fx.Rows("tracks").Count);
            fx.Phone.Wait(16);
            // After the next interval the stored views reach the server and nothing is left
            // stored.
            Assert.True(fx.Rows("tracks").Count > before);
            Assert.Equal(0, TrackHelper.GetAllDataCount());

            // Past 15 stored records the send starts without waiting for the timer.
            before = fx.Rows("tracks").Count;
            // Sixteen views pass the 15 stored records at which a send starts at once.
            for (int i = 0; i < 16; i++)
            {
                fx.Run("go /DPAboutPage.xaml");
            }
            Assert.True(fx.Rows("tracks").Count > before);
        }

        [Fact]
        public void AccountChangeSetsOrClearsTheWeiboFlagsAndPhone()
        {
            fx.Home(1);
            // User 1's account sets only the first flag; logging out clears it and empties the
            // stored phone number.
            Assert.True(App.SinaWeiboFlag);
            Assert.False(App.TengXunWeiboFlag);
            App.PhoneNumber = "13800138000";
            fx.Home();
            Assert.False(App.SinaWeiboFlag);
            Assert.Equal("", App.PhoneNumber);
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            // With debugging off the debug button is hidden and the about text shows the four-part
            // version.
            App.IsDebug = false;
            fx.Run("go /DPAboutPage.xaml");
            Assert.Contains("软件版本：1.0.0.0", fx.Get<TextBlock>("tb_about").Text);
            Assert.Equal(Visibility.Collapsed, fx.Get<Button>("btn_debug").Visibility);
        }
    }
}
