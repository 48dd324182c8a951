/*
 * Drives the phone app through the shared PhoneFixture to check coupon behaviour end to end. Each
 * test starts from fx.Home(), issues text commands through fx.Run or fx.Shown, then reads controls
 * by name and compares them with rows in the fixture's store. Tests that change shared state (the
 * promos array, the current city, App.IsGPSAvailable) undo it in finally blocks, so later tests in
 * the "phone" collection see the seeded data. Count reads a coupon's DownloadCount from the store,
 * so a send can be checked as exactly one increment. Console redirects System.Console.Out while a
 * send runs, and the SMS text is looked for there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lantero.Mobile.WindowsPhone;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Xunit;

namespace Lantero.Tests
{
    /// <summary>
    /// Coupons: nearby and hottest lists, a coupon's page sent by SMS, its picture, the Start tile.
    /// </summary>
    [Collection("phone")]
    public class CouponTests
    {
        /// <summary>
        /// Shared by every test in the collection: it holds the running phone, the command runner
        /// and the store the requests read.
        /// </summary>
        private readonly PhoneFixture fx;

        /// <summary>
        /// xUnit passes in the collection fixture and does not recreate it per test, so state one
        /// test leaves behind is seen by the next.
        /// </summary>
        public CouponTests(PhoneFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void NearbyCouponsFilterByCategoryAndHottestPageByUse()
        {
            fx.Home();
            // Position updates arriving while the first nearby page loads start no second load.
            fx.Phone.Do(delegate
            {
                PhoneInput.Tap(fx.Phone.Element("ht_promo"));
                // App.CurLocation is passed back unchanged, so neither event carries a move. Both
                // fire inside the same Do block as the tap, before the first load can finish, and
                // the three-item list below shows nothing was added twice.
                App.onLocationChanged(null, new objEventArgs(App.CurLocation));
                App.onLocationChanged(null, new objEventArgs(App.CurLocation));
            });
            // 附近1000米 by default, nearest first.
            Assert.Equal(new[] { "老弄堂本帮馆", "沪上人家", "欢唱KTV" }, Titles("LB_LocalPromoList"));
            // Distance is the formatted string, checked on the nearest item only.
            Assert.Equal("310m", fx.Items<VMPromoItem>("LB_LocalPromoList")[0].Distance);
            // Category index 2 must be the entertainment category named in the next assertion;
            // within the default range only the KTV item falls in it.
            fx.Run("select LP_Category 2");
            Assert.Equal("休闲娱乐", ((Pair)fx.Get<ListPicker>("LP_Category").SelectedItem).Name);
            Assert.Equal(new[] { "欢唱KTV" }, Titles("LB_LocalPromoList"));
            // Range index 3 widens the search but keeps the category filter, so one more item of
            // the same category appears.
            fx.Run("select LP_Range 3");
            Assert.Equal(new[] { "欢唱KTV", "星光影城" }, Titles("LB_LocalPromoList"));

            // The expected hottest count comes from the store (every promo of city 1) rather than
            // a literal. The first page shows 10, and the scroll loads the rest.
            int inCity = fx.Rows("promos").Count(p => (int)p["CityID"] == 1);
            fx.Run("select pvt_root 1");
            Assert.Equal(10, fx.Items<VMPromoItem>("LB_HotPromoList").Count);
            fx.Run("scroll LB_HotPromoList");
            List<VMPromoItem> hot = fx.Items<VMPromoItem>("LB_HotPromoList");
            Assert.Equal(inCity, hot.Count);
            // OrderByDescending is stable, so items with equal DownloadCount keep their display
            // order and the comparison still passes.
            Assert.Equal(hot.OrderByDescending(p => p.DownloadCount).Select(p => p.CID), hot.Select(p => p.CID));

            // Taps the last item (index hot.Count - 1), so the shop page URL must carry that
            // item's ShopID and CID.
            string page = fx.Run("tap LB_HotPromoList " + (hot.Count - 1));
            Assert.Contains("== /DPShopInfoPage.xaml?id=" + hot.Last().ShopID + "&pid=" + hot.Last().CID, page);
            // The shop page's coupon button shows the Body of the coupon named by pid.
            Assert.Equal(hot.Last().Body, fx.Get<Button>("btn_Promo").Content);
        }

        [Fact]
        public void NearbyPageCouponTabListsWithin500MetresAndOpensTheShop()
        {
            fx.Home();
            // Pivot page 1 of the nearby page is its coupon tab.
            fx.Run("tap ht_nearby", "select pvt_root 1");
            Assert.Equal(new[] { "老弄堂本帮馆" }, Titles("LB_PromoList"));
            // Range index 1 widens the list from one coupon to three.
            fx.Run("select LP_Range 1");
            Assert.Equal(new[] { "老弄堂本帮馆", "沪上人家", "欢唱KTV" }, Titles("LB_PromoList"));
            string page = fx.Run("tap LB_PromoList 1");
            // Item 1 leads to coupon 6 of shop 9, the same pair the SMS tests below open directly.
            Assert.Contains("== /DPShopInfoPage.xaml?id=9&pid=6", page);
        }

        [Fact]
        public void CouponPageSendsItBySmsCountsTheUseAndShowsItsPicture()
        {
            fx.Home();
            // Opening the shop page with pid=6 and tapping btn_Promo opens the coupon page for
            // coupon 6.
            fx.Run("go /DPShopInfoPage.xaml?id=9&pid=6", "tap btn_Promo");
            Assert.Equal("满100减20", fx.Get<TextBlock>("tb_title").Text);
            Assert.Equal("【沪上人家】满100减20，出示本短信即可享受。", fx.Get<TextBlock>("tb_content").Text);
            Assert.Equal("有效期：2012/01/01-2030/12/31", fx.Get<TextBlock>("tb_time").Text);

            // The count is read first, so the check is a relative +1 and does not depend on
            // earlier tests that sent coupon 6.
            int before = Count(6);
            // Output is captured only while these two commands run, so the SMS line must come from
            // this send.
            string sms = Console(delegate { fx.Run("type ptb_PhoneNumber 13900001111", "appbar 发送"); });
            Assert.Contains("SMS to 13900001111: 【沪上人家】满100减20，出示本短信即可享受。", sms);
            Assert.Equal(before + 1, Count(6));
            Assert.Equal("优惠券已通过短信发送到 13900001111，请查收。", MessageBox.Log.Last());
            // After a successful send the app is on the shop page. A refused send leaves it on
            // DPPromoInfoPage instead.
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPShopInfoPage>(fx.Phone.Page);

            // The number is kept for the next coupon; the picture is the coupon's download photo.
            fx.Run("tap btn_Promo");
            Assert.Equal("13900001111", fx.Get<PhoneTextBox>("ptb_PhoneNumber").Text);
            string photo = fx.Run("appbar 图片");
            Assert.Contains("== /DPPhotoPage.xaml", photo);
            // The photo page lists exactly one URL, built from fx.Url plus promo/<id>_d.jpg.
            Assert.Equal(new[] { fx.Url + "promo/6_d.jpg" }, fx.Get<ListBox>("lb_Photo").ItemsSource.Cast<string>());
            fx.Run("back");
            // Back returns to the same coupon page with its content intact.
            Assert.Equal("满100减20", fx.Get<TextBlock>("tb_title").Text);

            // The picture opened while a send is on its way (a slow network) cancels it; back
            // here it can be sent.
            var bar = fx.Phone.Page.ApplicationBar.Buttons.Cast<ApplicationBarIconButton>();
            fx.DoOnASlowNetwork(delegate { PhoneInput.Click(bar.Single(b => b.Text == "发送")); PhoneInput.Click(bar.Single(b => b.Text == "图片")); });
            fx.Run("back");
            // The collapsed load hint shows the cancelled send left no loading state behind; the
            // next send must still count exactly once.
            Assert.Equal(Visibility.Collapsed, fx.Get<TextBlock>("tb_loadHint").Visibility);
            before = Count(6);
            fx.Run("appbar 发送");
            Assert.Equal(before + 1, Count(6));
        }

        [Fact]
        public void AWrongNumberIsCaughtBeforeSending()
        {
            fx.Home();
            fx.Run("go /DPShopInfoPage.xaml?id=9&pid=6", "tap btn_Promo");
            int before = Count(6);
            // The typed number has ten digits. The message appears, the count is unchanged and the
            // app stays on the coupon page.
            Assert.Equal("请输入正确的手机号！", fx.Shown("type ptb_PhoneNumber 1390000111", "appbar 发送"));
            Assert.Equal(before, Count(6));
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPPromoInfoPage>(fx.Phone.Page);
        }

        [Fact]
        public void ARefusalFromTheServerIsShownAndTheCouponCanBeSentAgain()
        {
            fx.Home();
            fx.Run("go /DPShopInfoPage.xaml?id=5&pid=4", "tap btn_Promo", "type ptb_PhoneNumber 13900002222");
            JsonNode promo;
            int index;
            // The row is removed under the store's lock and its index kept, so the finally block
            // can put it back at the same position for later tests.
            lock (fx.Store.Lock)
            {
                JsonArray promos = fx.Store.Get("promos");
                promo = fx.Store.Find("promos", 4);
                index = promos.IndexOf(promo);
                promos.RemoveAt(index);
            }
            try
            {
                // The server's refusal text is shown as the message, and the app stays on the
                // coupon page with no load hint visible.
                Assert.Equal("该优惠券不存在", fx.Shown("appbar 发送"));
                Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPPromoInfoPage>(fx.Phone.Page);
                Assert.Equal(Visibility.Collapsed, fx.Get<TextBlock>("tb_loadHint").Visibility);
            }
            finally
            {
                lock (fx.Store.Lock)
                {
                    fx.Store.Get("promos").Insert(index, promo);
                }
            }
            // With the row restored, the same page sends again, counts once and returns to the
            // shop page, so the refusal left no blocking state.
            int before = Count(4);
            fx.Run("appbar 发送");
            Assert.Equal(before + 1, Count(4));
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPShopInfoPage>(fx.Phone.Page);
        }

        [Fact]
        public void CityFlagsDecideTheNearbyTabAndACityWithoutCouponsGoesHome()
        {
            fx.Home();
            try
            {
                // 北京 has coupons but no nearby-coupon tab: only its hottest ones are listed.
                fx.Run("tap bt_City", "select lls_CityList 2", "tap ht_promo");
                // The nearby tab is missing when PI_Local is not among pvt_root's items.
                Assert.DoesNotContain(fx.Get<PivotItem>("PI_Local"), fx.Get<Pivot>("pvt_root").Items.Cast<object>());
                Assert.Equal(new[] { "东来顺涮肉", "三里屯咖啡" }, Titles("LB_HotPromoList"));

                // 广州 has none: its tile is hidden, and the page reached from a pinned tile says so
                // and goes home.
                fx.Run("back", "tap bt_City", "select lls_CityList 3");
                // Navigating straight to DPPromoPage is how this test enters the page as if from a
                // pinned tile.
                string page = fx.Run("go /DPPromoPage.xaml");
                Assert.Equal("您当前选择的城市 广州 还没有优惠券哦！", MessageBox.Log.Last());
                Assert.Contains("== /DPMainPage.xaml", page);
            }
            finally
            {
                // Restores city index 0 from the main page whichever step failed; the assertion
                // after it checks that this is the city the other tests expect.
                fx.Run("go /DPMainPage.xaml", "tap bt_City", "select lls_CityList 0");
            }
            Assert.Equal("上海", App.CurCity.Name);
        }

        [Fact]
        public void RefusingLocationOnTheCouponPageRemovesTheNearbyTab()
        {
            fx.Home();
            // Location is reported unavailable before the tap so the page asks for it. "answer
            // cancel" is given first, so that prompt gets Cancel.
            App.IsGPSAvailable = false;
            try
            {
                Assert.Equal("附近优惠券需要打开定位才能获取信息，请允许我们打开您的定位开关:)", fx.Shown("answer cancel", "tap ht_promo"));
                Assert.DoesNotContain(fx.Get<PivotItem>("PI_Local"), fx.Get<Pivot>("pvt_root").Items.Cast<object>());
            }
            finally
            {
                App.IsGPSAvailable = true;
            }
        }

        [Fact]
        public void PinningTheCouponPageHidesThePinButtonAndBackWithoutHistoryAsks()
        {
            fx.Home();
            // The pin button is in the page print before pinning.
            Assert.Contains("appbar button: 固定", fx.Run("tap ht_promo"));
            fx.Run("appbar 固定");
            Assert.Contains("ShellTile.Create /DPPromoPage.xaml", Launchers.Log);
            // Single fails unless exactly one tile points at this URI.
            ShellTile tile = ShellTile.ActiveTiles.Single(t => t.NavigationUri.OriginalString == "/DPPromoPage.xaml");
            Assert.Equal("coupon.png", ((StandardTileData)tile.Data).BackgroundImage.OriginalString);
            Assert.DoesNotContain("appbar button: 固定", fx.Run("back", "tap ht_promo"));

            // With history, Back just goes back.
            int shown = MessageBox.Log.Count;
            // An unchanged MessageBox.Log count shows Back asked nothing.
            Assert.Contains("== /DPMainPage.xaml", fx.Run("back"));
            Assert.Equal(shown, MessageBox.Log.Count);

            // Started from the tile (on the same phone) the page is the only one in the journal:
            // Back asks, Cancel stays.
            string storage = PhoneFixture.NewFolder();
            foreach (string file in Directory.GetFiles(IsolatedStorageSettings.StorageFolder))
            {
                File.Copy(file, Path.Combine(storage, Path.GetFileName(file)));
            }
            // --tile starts the app on the coupon page as the only journal entry. "answer cancel"
            // is preset for the exit prompt that Back raises.
            string output = PhoneProcess.Run(fx.Url, storage, new[] { "--tile", "/DPPromoPage.xaml" }, "answer cancel", "back", "quit");
            Assert.StartsWith("== /DPPromoPage.xaml", output.TrimStart());
            Assert.Contains("MessageBox: : 确定要退出优享城市网吗？", output);
            // Searching after the last "> back" marker checks that the page printed after Cancel
            // is still the coupon page.
            Assert.Contains("== /DPPromoPage.xaml", output.Substring(output.LastIndexOf("> back")));
        }

        /// <summary>
        /// Titles of the VMPromoItem items bound to the named list, in display order.
        /// </summary>
        private string[] Titles(string list)
        {
            return fx.Items<VMPromoItem>(list).Select(p => p.Title).ToArray();
        }

        /// <summary>
        /// Reads DownloadCount for the promo with that ID straight from the store.
        /// </summary>
        private int Count(int promoId)
        {
            return (int)fx.Find("promos", promoId)["DownloadCount"];
        }

        /// <summary>
        /// What the server prints on its console (the SMS stand-in) while the commands run.
        /// </summary>
        private static string Console(Action run)
        {
            // The method's own name Console hides System.Console here, hence the full name. The
            // synchronized wrapper serialises writes that may arrive from other threads while run
            // executes.
            TextWriter old = System.Console.Out;
            StringWriter w = new StringWriter();
            System.Console.SetOut(TextWriter.Synchronized(w));
            try
            {
                run();
            }
            finally
            {
                // Restored in finally, so an assertion failing inside run still leaves the real
                // console in place.
                System.Console.SetOut(old);
            }
            return w.ToString();
        }
    }
}
