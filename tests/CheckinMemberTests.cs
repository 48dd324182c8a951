/*
 * Exercises check-in, check-in history, badges and their rewards, mayorships, score and other
 * users' profiles end to end through the shared PhoneFixture. Each test creates its own users and
 * shops, drives the app with scripted commands such as go, tap, select, scroll and appbar, and
 * then checks both the visible controls and the rows in the fixture's store. Code that writes the
 * store directly holds fx.Store.Lock while the app may be using it. Configuration changes and
 * added rows are undone in finally blocks so later tests in the "phone" collection see the
 * defaults. The helpers AddCheckins and GiveBadge seed rows that several tests read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Lantero.Mobile.WindowsPhone;
using Lantero.Mobile.WindowsPhone.Control;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Microsoft.Phone.Controls;
using Phone;
using Xunit;

namespace Lantero.Tests
{
    /// <summary>
    /// Issue 6: check in (J18), check-in history (J35), badges and rewards (J38, J39), mayorships
    /// (J40), score (J41), another user's profile (J42). Each test owns its users and shops.
    /// </summary>
    [Collection("phone")]
    public class CheckinMemberTests
    {
        /// <summary>
        /// Fixture shared by every test in the "phone" collection; it owns the running phone, the
        /// store and the command helpers, so state changed here outlives the test unless it is
        /// restored.
        /// </summary>
        private readonly PhoneFixture fx;

        /// <summary>
        /// xUnit passes in the collection's single fixture instance.
        /// </summary>
        public CheckinMemberTests(PhoneFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void CheckInWithTipsStarsAndPhotoIsStoredScoredAndListed()
        {
            // The shop sits where a check-in is accepted; the refusal test places its far shop
            // about 0.019 degrees of latitude further north.
            int user = fx.NewUser("i6"), shop = fx.NewShop("签到店", 31.2310, 121.4740);
            fx.Home(user);
            fx.Run("go /DPShopInfoPage.xaml?id=" + shop, "appbar 签到");
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPCheckInPage>(fx.Phone.Page);
            // RunChoosing hands these bytes to the photo chooser that tapping img_Upload opens;
            // the stored ThumbImage later points under /upload/.
            fx.RunChoosing(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0xFF, 0xD9 }, "tap img_Upload");
            // Shown returns the message box text that follows the commands. Tapping star4 is
            // stored as Star 40, and picking item 2 of lp_queuing is stored as "1-5人".
            string msg = fx.Shown("type tb_Tips 红烧肉不错", "tap star4", "select lp_queuing 2", "appbar 签到");
            Assert.StartsWith("你已在签到店" + shop + "签到，获得10积分，你成为了这里的酋长，获得徽章【新人】", msg);
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPShopInfoPage>(fx.Phone.Page);
            JsonObject c = fx.Rows("checkins", user).Single();
            Assert.Equal(shop, (int)c["ShopID"]);
            Assert.Equal("红烧肉不错", (string)c["Tips"]);
            Assert.Equal(40, (int)c["Star"]);
            Assert.Equal("1-5人", (string)c["Queuing"]);
            Assert.Contains("/upload/", (string)c["ThumbImage"]);
            Assert.Equal(10, (int)fx.Find("users", user)["Score"]);
            Assert.Equal(user, (int)fx.Find("shops", shop)["MayorID"]);
            Assert.Contains(fx.Rows("userbadges", user), b => (int)b["BadgeID"] == 1);
            // Pivot item 4 of the shop page lists its check-ins; Star 40 picks the image
            // Images/star40.png.
            fx.Run("select pvt_root 4");
            VMCheckinItem item = fx.Items<VMCheckinItem>("lb_CheckinList").Single();
            Assert.Equal("红烧肉不错", item.Tips);
            Assert.Equal("Images/star40.png", item.PowerImg);
            fx.Run("go /DPCheckinListPage.xaml");
            Assert.Equal("共1次签到", fx.Get<TextBlock>("tb_CheckinCount").Text);
            // On the user's own list the UserName field carries the shop's name.
            Assert.Equal("签到店" + shop, fx.Items<VMCheckinItem>("lb_CheckinList").Single().UserName);
        }

        // The local rule (config distance + accuracy), the server's rule when it verifies, and the login first.
        [Fact]
        public void CheckInIsRefusedFarAwayLocallyAndByTheServerAndAsksForLoginFirst()
        {
            // 31.2500 minus 31.2310 is 0.019 degrees of latitude, about 2.1 km, past the 1000 m
            // limit that the refusal message names.
            int user = fx.NewUser("i6"), near = fx.NewShop("签到店", 31.2310, 121.4740), far = fx.NewShop("签到店", 31.2500, 121.4737);
            fx.Home(user);
            fx.Run("go /DPShopInfoPage.xaml?id=" + far);
            Assert.Equal("您到此商户的距离超过1000米了，不能签到哦！", fx.Shown("appbar 签到"));
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPShopInfoPage>(fx.Phone.Page);
            fx.SetConfig("checkinServerVerify", true);
            try
            {
                // Home is called again so App.Config is reloaded with the changed setting before
                // it is asserted.
                fx.Home(user);
                Assert.True(App.Config.CheckInServerVerify);
                fx.Run("go /DPShopInfoPage.xaml?id=" + far);
                Assert.Equal("您到此商户的距离超过1000米了，不能签到哦！", fx.Shown("appbar 签到"));
                Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPShopInfoPage>(fx.Phone.Page);
                // the server allows a wider distance: the local rule would refuse, the server does not
                fx.SetConfig("checkinDistance", 3000);
                fx.Run("go /DPShopInfoPage.xaml?id=" + far, "appbar 签到");
                Assert.StartsWith("你已在签到店" + far + "签到", fx.Shown("appbar 签到"));
            }
            finally
            {
                // Both settings go back to their defaults even when an assert failed, because
                // later tests rely on a 1000 m local check.
                fx.SetConfig("checkinServerVerify", false);
                fx.SetConfig("checkinDistance", 1000);
            }
            // Only the accepted check-in at the far shop was stored; the refused attempts left no
            // row.
            Assert.Equal(far, (int)fx.Rows("checkins", user).Single()["ShopID"]);
            // Home without a user logs out; a check-in then sends the phone to the login page
            // instead of the check-in page.
            fx.Home();
            fx.Run("go /DPShopInfoPage.xaml?id=" + near, "appbar 签到");
            Assert.StartsWith("/DPLoginSignupPage.xaml?page=login", fx.Phone.Frame.Source.OriginalString);
        }

        [Fact]
        public void CheckinHistoryPagesForMeAndForAnotherUser()
        {
            int me = fx.NewUser("i6"), other = fx.NewUser("i6"), shop = fx.NewShop("签到店", 31.2310, 121.4740);
            // Twelve check-ins are two more than the first page of 10 holds, so scrolling must
            // load a second page.
            AddCheckins(me, shop, 12);
            fx.Home(me);
            fx.Run("go /DPCheckinListPage.xaml");
            Assert.Equal("我的签到", fx.Get<TextBlock>("ApplicationTitle").Text);
            Assert.Equal("共12次签到", fx.Get<TextBlock>("tb_CheckinCount").Text);
            Assert.Equal(10, fx.Items<VMCheckinItem>("lb_CheckinList").Count);
            fx.Run("scroll lb_CheckinList");
            // The list is newest first: after the scroll, index 0 is 第11次 and index 11 is 第0次,
            // both from AddCheckins.
            Assert.Equal(new[] { "第11次", "第0次" }, fx.Items<VMCheckinItem>("lb_CheckinList").Where((c, i) => i == 0 || i == 11).Select(c => c.Tips).ToArray());
            fx.Run("tap lb_CheckinList 0");
            Assert.Equal("/DPShopInfoPage.xaml?id=" + shop, fx.Phone.Frame.Source.OriginalString);
            fx.Home(other);
            // A userid other than the logged-in user's switches the title to TA的签到.
            fx.Run("go /DPCheckinListPage.xaml?userid=" + me);
            Assert.Equal("TA的签到", fx.Get<TextBlock>("ApplicationTitle").Text);
            Assert.Equal("共12次签到", fx.Get<TextBlock>("tb_CheckinCount").Text);
            fx.Run("go /DPCheckinListPage.xaml?userid=" + other);
            // The empty text differs by owner: TA还没有签到 for another user, 您还没有签到 for oneself.
            Assert.Equal("TA还没有签到", fx.Get<TextBlock>("tb_CheckinCount").Text);
            fx.Run("go /DPCheckinListPage.xaml");
            Assert.Equal("您还没有签到", fx.Get<TextBlock>("tb_CheckinCount").Text);
            fx.Home();
            // When logged out, opening one's own check-in list ends on the main page.
            fx.Run("go /DPCheckinListPage.xaml");
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPMainPage>(fx.Phone.Page);
            // A list of its own keeps its rows.
            VMCheckinList own = new VMCheckinList();
            // A list model created on its own is filled directly by LoadData; its item's CID comes
            // from the check-in's ShopID.
            own.LoadData(new List<CheckIn> { new CheckIn { User = new UserProfile(), ShopID = shop, ShopName = "签到店" } }, false);
            Assert.Equal(shop, own.Items.Single().CID);
        }

        [Fact]
        public void AnotherUsersProfileShowsCountsAndOpensTheirListsOrSaysUnknown()
        {
            // The other user has 650 points and is mayor of the shop. 650 is past the 600 that the
            // score test reaches as 440 plus 160, hence 4级.
            int me = fx.NewUser("i6"), other = fx.NewUser("i6", 650), shop = fx.NewShop("签到店", 31.2310, 121.4740, other);
            GiveBadge(other, 1);
            fx.Home(me);
            fx.Run("go /DPUserPage.xaml?userid=" + other);
            Assert.Equal("i6用户" + other, fx.Get<TextBlock>("tb_Nick").Text);
            Assert.Equal("4级", fx.Get<TextBlock>("tb_level").Text);
            // The button contents are the badge count, the mayorship count and the score, in that
            // order.
            Assert.Equal(new object[] { "1", "1", "650" }, new[] { "btn_badge", "btn_mayor", "btn_score" }.Select(b => fx.Get<Button>(b).Content).ToArray());
            fx.Run("tap btn_mayor");
            Assert.Equal("/DPMayorListPage.xaml?userid=" + other, fx.Phone.Frame.Source.OriginalString);
            Assert.Equal(shop, fx.Items<VMMayorItem>("LB_MayorList").Single().ID);
            fx.Run("back", "tap btn_badge");
            Assert.Equal("TA的徽章", fx.Get<Pivot>("pvt_root").Title);
            Assert.Equal("1枚个性徽章", fx.Get<TextBlock>("tb_perBadgeCount").Text);
            // Left before the profile came, then back: it is requested again.
            fx.Phone.Do(delegate { Go("/DPUserPage.xaml?userid=" + other); Go("/DPAboutPage.xaml"); });
            fx.Run("back");
            Assert.Equal("i6用户" + other, fx.Get<TextBlock>("tb_Nick").Text);
            Assert.Equal("没有找到这个用户", fx.Shown("go /DPUserPage.xaml?userid=987654"));
            // For an unknown user, tapping the badge button leaves the profile address in the
            // output, so no badge list opens.
            Assert.Contains("== /DPUserPage.xaml?userid=987654", fx.Run("tap btn_badge"));
        }

        [Fact]
        public void BadgeListAndOwnBadgePageWithItsRewards()
        {
            int user = fx.NewUser("i6");
            // Badge 3 is the event badge 美食节 with two rewards, so GiveBadge creates two unused
            // credits and the button reads 使用优惠(2次).
            GiveBadge(user, 3);
            fx.Home(user);
            fx.Run("go /DPBadgeListPage.xaml");
            Assert.Equal("我的徽章", fx.Get<Pivot>("pvt_root").Title);
            Assert.Equal("0枚个性徽章", fx.Get<TextBlock>("tb_perBadgeCount").Text);
            fx.Run("select pvt_root 1");
            Assert.Equal("2枚活动徽章", fx.Get<TextBlock>("tb_ebCount").Text);
            Assert.Equal("美食节", ((DPBadgeListItem)fx.Get<WrapPanel>("wp_evtBadge").Children[0]).BadgeInfo.Title);
            fx.Run("tap wp_evtBadge 0");
            // The user's own badge is opened with userid=0.
            Assert.Equal("/DPBadgeInfoPage.xaml?userid=0&id=3", fx.Phone.Frame.Source.OriginalString);
            Assert.Equal("凭徽章可在老弄堂本帮馆兑换饮料一杯", fx.Get<TextBlock>("tb_memo").Text);
            Assert.Equal("使用优惠(2次)", fx.Get<Button>("btn_useBadge").Content);
            // someone else's badge shows no rewards
            int other = fx.NewUser("i6");
            fx.Home(other);
            // The deep link opens the badge of another user, whose rewards the viewer cannot use,
            // so the button is hidden.
            fx.Run("go lantero://badgeinfo?userid=" + user + "&id=3");
            Assert.Equal("美食节", fx.Get<TextBlock>("tb_title").Text);
            Assert.Equal(Visibility.Collapsed, fx.Get<Button>("btn_useBadge").Visibility);
        }

        // A tab pages on after its page request was left, also while the other tab's panel is empty.
        [Fact]
        public void BadgeTabsPageOnAfterALeftRequest()
        {
            int user = fx.NewUser("i6");
            List<JsonObject> added = new List<JsonObject>();
            // Nine copies of badge 3 with fresh IDs add enough event badges to need a second page;
            // the finally removes exactly these objects.
            lock (fx.Store.Lock)
            {
                for (int i = 0; i < 9; i++)
                {
                    JsonObject b = (JsonObject)fx.Store.Find("badges", 3).DeepClone();
                    b["ID"] = fx.Store.NextId("badges");
                    fx.Store.Get("badges").Add(b);
                    added.Add(b);
                }
            }
            try
            {
                fx.Home(user);
                // The list page is left in the same action that opens it, so its first request
                // answers after the page is gone.
                fx.Phone.Do(delegate { Go("/DPBadgeListPage.xaml"); Go("/DPAboutPage.xaml"); });
                fx.Run("back", "select pvt_root 1");
                // The personal panel stays empty while the event tab still fills its first page of
                // 10.
                Assert.Empty(fx.Get<WrapPanel>("wp_perBadge").Children);
                Assert.Equal(10, fx.Get<WrapPanel>("wp_evtBadge").Children.Count);
                ScrollViewer sv = fx.Phone.ScrollerOf("pi_evtBadge");
                // Scrolling to the end starts the next page request, the pump lets it go out, and
                // the page is then left before it answers.
                fx.Phone.Do(delegate
                {
                    PhoneHost.ScrollToEnd(sv);
                    Dispatcher.Current.Pump();
                    Go("/DPAboutPage.xaml");
                });
                fx.Run("back");
                // After coming back the load hint is hidden, and a new scroll still loads the next
                // page, bringing the count to 11.
                Assert.Equal(Visibility.Collapsed, fx.Get<TextBlock>("tb_loadHint").Visibility);
                fx.Run("scroll wp_evtBadge");
                Assert.Equal(11, fx.Get<WrapPanel>("wp_evtBadge").Children.Count);
            }
            finally
            {
                lock (fx.Store.Lock)
                {
                    added.ForEach(b => fx.Store.Get("badges").Remove(b));
                }
            }
        }

        // Cancel keeps the credit; OK uses it on the server; a credit used meanwhile is refused there.
        [Fact]
        public void RedeemingARewardUsesItOnceAndTheServerRefusesItAgain()
        {
            int user = fx.NewUser("i6");
            JsonArray rewards = GiveBadge(user, 3);
            fx.Home(user);
            // "answer cancel" sets the reply for the confirmation that the tap opens, so the
            // credit is kept and the count stays 2.
            fx.Run("go lantero://badgeinfo?userid=" + user + "&id=3", "answer cancel", "tap btn_useBadge");
            Assert.Equal("使用优惠(2次)", fx.Get<Button>("btn_useBadge").Content);
            // Without a set answer the confirmation is accepted, one credit is used on the server
            // and the count drops to 1.
            fx.Run("tap btn_useBadge");
            Assert.Equal("使用优惠(1次)", fx.Get<Button>("btn_useBadge").Content);
            Assert.StartsWith("使用记录", fx.Get<TextBlock>("tb_history").Text);
            lock (fx.Store.Lock)
            {
                // Type 1 marks a used credit and 0 an unused one; the first credit was used.
                Assert.Equal(new[] { 1, 0 }, rewards.Select(r => (int)r["Type"]).ToArray());
                // the last credit is used at another phone while this page still offers it
                rewards[1]["Type"] = 1;
                rewards[1]["Name"] = "2012-05-01 12:00:00";
            }
            // The server refuses, and the message carries the stored Name of the used credit.
            Assert.Equal("该优惠已经使用过了（2012-05-01 12:00:00）", fx.Shown("tap btn_useBadge"));
            Assert.Equal("优惠已使用", fx.Get<TextBlock>("tb_memo").Text);
            fx.Run("back", "go lantero://badgeinfo?userid=" + user + "&id=3");
            // Once every credit is used, a freshly opened badge page hides the button.
            Assert.Equal(Visibility.Collapsed, fx.Get<Button>("btn_useBadge").Visibility);
        }

        [Fact]
        public void MayorshipsArePagedAndOpenTheShop()
        {
            int user = fx.NewUser("i6"), none = fx.NewUser("i6");
            // The first shop is created first and appears last in the list (index 11), so the list
            // runs newest first.
            int first = fx.NewShop("签到店", 31.2310, 121.4740, user);
            for (int i = 1; i < 12; i++)
            {
                fx.NewShop("签到店", 31.2310, 121.4740, user);
            }
            fx.Home(user);
            fx.Run("go /DPMayorListPage.xaml");
            Assert.Equal("12个商户的酋长", fx.Get<TextBlock>("PageTitle").Text);
            Assert.Equal(10, fx.Items<VMMayorItem>("LB_MayorList").Count);
            // Twelve mayorships: the first page shows 10 and scrolling loads the remaining 2.
            fx.Run("scroll LB_MayorList");
            Assert.Equal(12, fx.Items<VMMayorItem>("LB_MayorList").Count);
            Assert.Equal(first, fx.Items<VMMayorItem>("LB_MayorList")[11].ID);
            fx.Run("tap LB_MayorList 11");
            // Opening a shop from the mayor list adds pid=0 to the address.
            Assert.Equal("/DPShopInfoPage.xaml?id=" + first + "&pid=0", fx.Phone.Frame.Source.OriginalString);
            // A user with no mayorships gets an empty list and the no-result hint.
            fx.Run("go /DPMayorListPage.xaml?userid=" + none);
            Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_NoResultHint").Visibility);
            Assert.Empty(fx.Items<VMMayorItem>("LB_MayorList"));
        }

        [Fact]
        public void ScoreShowsLevelProgressAndRanks()
        {
            int user = fx.NewUser("i6", 440);
            // Rank is one plus the number of users with strictly more points, so users with equal
            // scores share a rank.
            int rank = 1 + fx.Rows("users").Count(u => (int)u["Score"] > 440);
            fx.Home(user);
            fx.Run("go /DPScorePage.xaml");
            Assert.Equal("3级", fx.Get<TextBlock>("tb_LowLevel").Text);
            Assert.Equal("4级", fx.Get<TextBlock>("tb_HighLevel").Text);
            // 440 points with 160 still needed puts level 4 at 600.
            Assert.Equal("升到下一级还需160分", fx.Get<TextBlock>("tb_upgrade").Text);
            Assert.Equal(46, fx.Get<DPProgressBar>("ScoreProgress").Percent);
            Assert.Equal("440", fx.Get<TextBlock>("tb_TotalScore").Text);
            Assert.Equal(rank.ToString(), fx.Get<TextBlock>("tb_TotalHoneyRank").Text);
            Assert.Equal("0", fx.Get<TextBlock>("tb_WeeklyScore").Text);
        }

        #region helpers

        // Navigates as a page does, inside a phone action.
        private void Go(string uri)
        {
            fx.Phone.Frame.Navigate(new Uri(uri, UriKind.Relative));
        }

        // Check-ins 第0次 .. 第n-1次 of the user at the shop, oldest first.
        private void AddCheckins(int user, int shop, int n)
        {
            // Rows are written under the store lock because the app may read checkins at the same
            // time.
            lock (fx.Store.Lock)
            {
                for (int i = 0; i < n; i++)
                {
                    // IDs come from NextId and the minute of Time is i, so a higher i is later; i
                    // has two digits only while n stays below 60.
                    fx.Store.Get("checkins").Add(new JsonObject
                    {
                        ["ID"] = fx.Store.NextId("checkins"), ["ShopID"] = shop, ["UserID"] = user, ["Star"] = 30, ["Tips"] = "第" + i + "次",
                        ["Queuing"] = "", ["ThumbImage"] = "", ["CommentCount"] = 0, ["Time"] = "2012-05-01T12:" + i.ToString("00") + ":00"
                    });
                }
            }
        }

        // The badge held by the user, with fresh credits for each of its rewards; returns them.
        private JsonArray GiveBadge(int user, int badge)
        {
            lock (fx.Store.Lock)
            {
                JsonArray rewards = new JsonArray();
                // One credit per reward of the badge, copying its Name; the ID joins the user and
                // the credit's index, and Type 0 marks it unused.
                foreach (JsonObject r in (JsonArray)fx.Store.Find("badges", badge)["Rewards"])
                {
                    rewards.Add(new JsonObject { ["ID"] = "i6-" + user + "-" + rewards.Count, ["Name"] = (string)r["Name"], ["Type"] = 0 });
                }
                fx.Store.Get("userbadges").Add(new JsonObject
                {
                    ["ID"] = fx.Store.NextId("userbadges"), ["UserID"] = user, ["BadgeID"] = badge, ["Time"] = "2012-05-01T12:00:00", ["Rewards"] = rewards
                });
                // The returned array is the one stored in the userbadges row, so callers can
                // change credits in place under the lock, as the redeeming test does.
                return rewards;
            }
        }

        #endregion
    }
}
