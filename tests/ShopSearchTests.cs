/*
 * Drives the phone app's shop-finding screens and checks that each listed shop ID agrees with the
 * rows held in the fixture's data collections. Each test resets with fx.Home and sends scripted
 * commands through fx.Run, which returns a text dump of the page reached. It then reads controls
 * with fx.Get and fx.Items and looks up rows with fx.Find and fx.Rows. The "phone" collection
 * gives every test one shared fixture, so tests that change the chosen city, App.CurLocation or
 * App.FavShopList put them back in finally blocks. The helpers turn list items into shop IDs and
 * test distances and category or region ancestry against the stored rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lantero.Mobile.WindowsPhone;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Microsoft.Phone.Controls;
using Phone;
using Xunit;

namespace Lantero.Tests
{
    /// <summary>
    /// Finding shops: nearby (category, keyword, range), keyword search, categories and districts
    /// with the pickers, rankings, nearby dishes, favourite shops, paging.
    /// </summary>
    [Collection("phone")]
    public class ShopSearchTests
    {
        /// <summary>
        /// The collection fixture, shared by every test in the "phone" collection. It holds the
        /// running app and its data.
        /// </summary>
        private readonly PhoneFixture fx;

        /// <summary>
        /// xUnit builds a new instance of this class for each test and passes in the same
        /// collection fixture each time.
        /// </summary>
        public ShopSearchTests(PhoneFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void NearbyShopsByCategoryWiderRangeAndKeyword()
        {
            fx.Home();
            string page = fx.Run("tap ht_nearby");
            Assert.Contains("txtCurAddress [TextBlock] \"上海", page);
            // The tap target is found by its text, so the test does not depend on where the
            // category sits in the list.
            int food = fx.Items<VMIconItem>("LB_LocalCategory").FindIndex(i => i.Text == "美食");
            page = fx.Run("tap LB_LocalCategory " + food);
            Assert.Contains("== /DPShopListPage.xaml?type=local", page);
            Assert.Equal("附近商户", fx.Get<TextBlock>("ApplicationTitle").Text);
            // 500 m is the starting range; every shop listed is food and within it.
            Assert.Equal("500", ((Pair)fx.Get<ListPicker>("LP_Region").SelectedItem).ID);
            // Shop 1 must be inside the starting range. The next check also confirms the category
            // filter, because InTree accepts category 10 or any category under it.
            List<int> near = Shops();
            Assert.Contains(1, near);
            Assert.All(near, id => Assert.True(Distance(id) <= 500 && InTree("categories", id, 10)));

            // Picking index 1 of the range picker widens the search, and the assertions below
            // expect 1000 m. Shop 9 must now appear in the list.
            fx.Run("select LP_Region 1");
            List<int> wider = Shops();
            Assert.Contains(9, wider);
            Assert.All(wider, id => Assert.True(Distance(id) <= 1000 && InTree("categories", id, 10)));

            // "back" returns to the nearby page that holds tb_keyword. The keyword then narrows
            // the result to exactly shop 1, whose address is checked below.
            fx.Run("back", "type tb_keyword 南京东路", "enter tb_keyword");
            List<int> byKeyword = Shops();
            Assert.Equal(new[] { 1 }, byKeyword);
            Assert.Contains("南京东路", fx.Find("shops", 1)["Address"].ToString());
        }

        [Fact]
        public void NearbyRefusesWithoutLocationOrInAnotherCity()
        {
            fx.Home();
            // Switches the chosen city to list index 2 before opening the nearby page. The alert
            // text below shows that the location and the chosen city then differ.
            fx.Run("tap bt_City", "select lls_CityList 2", "tap ht_nearby");
            try
            {
                // MessageBox.Log keeps alerts from earlier tests. Only entries added after this
                // count are examined.
                int shown = MessageBox.Log.Count;
                string page = fx.Run("tap LB_LocalCategory 0", "type tb_keyword 咖啡", "enter tb_keyword");
                Assert.Contains("== /DPLocalPage.xaml", page);
                // Two alerts are expected: one from tapping the category and one from entering the
                // keyword. Each is refused while the page stays where it was.
                Assert.Equal(2, MessageBox.Log.Skip(shown).Count(m => m == "您当前选择的城市是北京，如需要使用附近功能，请切换城市到上海。"));
                // 北京 has neither the coupon tab (Flag bit 4) nor the dish tab (bit 6).
                Assert.Single(fx.Get<Pivot>("pvt_root").Items);
            }
            finally
            {
                // Restores city index 0 even when an assertion fails, so later tests start from
                // the default city.
                fx.Run("go /DPMainPage.xaml", "tap bt_City", "select lls_CityList 0");
            }

            // Before a fix arrives there is no location.
            Location located = App.CurLocation;
            App.CurLocation = null;
            try
            {
                int shown = MessageBox.Log.Count;
                fx.Run("tap ht_nearby", "type tb_keyword 咖啡", "enter tb_keyword");
                Assert.Contains("无法获取您当前的准确位置，请稍后再试。", MessageBox.Log.Skip(shown));
                // Navigates straight to the list page with type=local, skipping the nearby page's
                // own check. The list page raises its own message and ends back on the nearby
                // page.
                string page = fx.Run("go /DPShopListPage.xaml?type=local&keyword=&category=0&region=0");
                Assert.Contains("暂时无法获取您的位置，请稍后再试！", MessageBox.Log.Skip(shown));
                Assert.Contains("== /DPLocalPage.xaml", page);
            }
            finally
            {
                App.CurLocation = located;
            }

            // Located in 北京 with 上海 chosen: the coupon tab alerts once; a later fix whose city is
            // not resolved yet does not end the app.
            App.CurLocation = new Location { Lat = located.Lat, Lng = located.Lng, Address = located.Address, City = App.CityList.First(c => c.ID == 2) };
            try
            {
                int shown = MessageBox.Log.Count;
                fx.Run("go /DPMainPage.xaml", "tap ht_nearby", "select pvt_root 1");
                Assert.Contains("您当前选择的城市是上海，如需要使用附近功能，请切换城市到北京。", MessageBox.Log.Skip(shown));
                // Clears the resolved city on the live location. Selecting the tab again must not
                // throw, and the test only needs these calls to complete.
                App.CurLocation.City = null;
                fx.Run("select pvt_root 0", "select pvt_root 1");
            }
            finally
            {
                App.CurLocation = located;
            }
        }

        [Fact]
        public void KeywordSearchFromHomeAndEmptyKeywordFromSearchPage()
        {
            fx.Home();
            fx.Run("type tb_keyword 咖啡", "enter tb_keyword");
            Assert.Equal("咖啡", fx.Get<TextBlock>("ApplicationTitle").Text);
            List<int> found = Shops();
            Assert.NotEmpty(found);
            // 三里屯咖啡 is in 北京: only shops of the chosen city.
            Assert.All(found, id => Assert.True(City(id) == 1 && (fx.Find("shops", id)["Name"] + "" + fx.Find("shops", id)["Address"]).Contains("咖啡")));

            // Entering an empty keyword on the search page lists the first page unfiltered. That
            // page holds 10 shops, and no "no result" hint is shown.
            fx.Run("back", "tap ht_search", "enter tb_keyword_c");
            Assert.Equal("商户列表", fx.Get<TextBlock>("ApplicationTitle").Text);
            Assert.Equal(10, Shops().Count);
            Assert.Equal(Visibility.Collapsed, fx.Get<TextBlock>("tb_NoResultHint").Visibility);
        }

        [Fact]
        public void CategoryAndDistrictListsNarrowWithThePickers()
        {
            fx.Home();
            // Left while the categories load (on a slow network), then back: they load again.
            App.ShopTypeListView.ClearData();
            // Both navigations run inside the slow-network block, so the search page is left
            // before its category request completes.
            fx.DoOnASlowNetwork(delegate
            {
                fx.Phone.Frame.Navigate(new Uri("/DPSearchPage.xaml", UriKind.Relative));
                fx.Phone.Frame.Navigate(new Uri("/DPAboutPage.xaml", UriKind.Relative));
            });
            fx.Run("back");
            // A collapsed load hint after returning shows the categories finished loading again.
            Assert.Equal(Visibility.Collapsed, fx.Get<TextBlock>("tb_loadHint").Visibility);
            int fun = fx.Items<VMIconItem>("LB_ShopType").FindIndex(i => i.Text == "休闲娱乐");
            fx.Run("tap LB_ShopType " + fun);
            Assert.Equal("休闲娱乐", ((Pair)fx.Get<ListPicker>("LP_Category").SelectedItem).Name);
            Assert.True(Shops().Count >= 3);
            Assert.All(Shops(), id => Assert.True(City(id) == 1 && InTree("categories", id, 20)));

            // Picks KTV by name rather than position. Every shop then listed must carry CategoryID
            // 21 exactly.
            fx.Run("select LP_Category " + fx.Items<Pair>("LP_Category").FindIndex(p => p.Name == "KTV"));
            Assert.NotEmpty(Shops());
            Assert.All(Shops(), id => Assert.Equal(21, (int)fx.Find("shops", id)["CategoryID"]));

            // Pivot index 1 holds the district list. Tapping a district opens the list with that
            // district selected in LP_Region.
            fx.Run("back", "select Pivot 1");
            int pudong = fx.Items<VMIconItem>("LB_Region").FindIndex(i => i.Text == "浦东新区");
            fx.Run("tap LB_Region " + pudong);
            Assert.Equal("浦东新区", ((Pair)fx.Get<ListPicker>("LP_Region").SelectedItem).Name);
            Assert.All(Shops(), id => Assert.True(InTree("regions", id, 120)));

            // Sorting by average price must give an ascending AvgPrice list of at least two shops.
            // The recorded count is reused below.
            fx.Run("select LP_Sort " + fx.Items<Pair>("LP_Sort").FindIndex(p => p.Name == "人均价格"));
            List<double> prices = Shops().Select(id => (double)fx.Find("shops", id)["AvgPrice"]).ToList();
            Assert.True(prices.Count >= 2);
            Assert.Equal(prices.OrderBy(p => p), prices);

            // A filter that matches nothing can be changed back.
            fx.Run("select LP_Category " + fx.Items<Pair>("LP_Category").FindIndex(p => p.Name == "电影院"));
            Assert.Empty(Shops());
            // Index 0 of the category picker brings back as many shops as before the empty filter.
            // This shows the district and sort choices were kept.
            fx.Run("select LP_Category 0");
            Assert.Equal(prices.Count, Shops().Count);
        }

        [Fact]
        public void RankingFromTheMorePageOpensItsShops()
        {
            fx.Home();
            fx.Run("tap ht_more");
            List<Pair> ranks = fx.Items<Pair>("lls_RankType");
            // Entries of Type 0 must not be offered as rankings.
            Assert.DoesNotContain(ranks, r => r.Type == 0);
            int fun = ranks.FindIndex(r => r.ID == "1_fun");
            string page = fx.Run("tap lls_RankType " + fun);
            Assert.Contains("热门娱乐场所", page);
            Assert.Equal(Visibility.Collapsed, fx.Get<StackPanel>("sp_nav").Visibility);
            // The ranking's ShopIDs array fixes both membership and order. The listed shops must
            // match it element by element.
            JsonArray ids = (JsonArray)fx.Rows("rankindex").First(r => (string)r["ID"] == "1_fun")["ShopIDs"];
            Assert.Equal(ids.Select(n => (int)n), Shops());
            page = fx.Run("tap LB_ShopList 1");
            // Tapping the second row opens that shop's page with pid=0.
            Assert.Contains("== /DPShopInfoPage.xaml?id=" + (int)ids[1] + "&pid=0", page);
        }

        [Fact]
        public void RankPivotOnlyForCitiesWithTheFlagAndAnUnknownRankIsRefused()
        {
            fx.Home();
            fx.Run("tap bt_City", "select lls_CityList 3");
            try
            {
                // 广州 has no rankings (Flag bit 5): only the settings remain.
                fx.Run("tap ht_more");
                Pivot pivot = fx.Get<Pivot>("pvt_root");
                Assert.Single(pivot.Items);
                Assert.Equal("设置", ((PivotItem)pivot.Items[0]).Header);
                // Back from a page opened here: still no rankings asked for.
                fx.Run("tap LB_Setting 3", "back");
                // Going back to the more page must not have loaded ranking categories for this
                // city. The check uses 3 as that city's value.
                Assert.NotEqual(3, App.RankCategoryCity);
            }
            finally
            {
                fx.Run("go /DPMainPage.xaml", "tap bt_City", "select lls_CityList 0");
            }
            int shown = MessageBox.Log.Count;
            // An unknown pid in a rank list URL produces an alert rather than an empty list.
            fx.Run("go /DPShopListPage.xaml?type=rank&pid=nope&title=x");
            Assert.Contains("该排行榜不存在", MessageBox.Log.Skip(shown));
        }

        [Fact]
        public void NearbyDishesPageWithoutRepeatsAndOpenTheirShop()
        {
            fx.Home();
            // Pivot index 2 is the dish tab. Its first page holds 10 dishes, each labelled with
            // "@" and the shop name.
            fx.Run("tap ht_nearby", "select pvt_root 2");
            List<VMIconItem> dishes = fx.Items<VMIconItem>("LB_LocalDish");
            Assert.Equal(10, dishes.Count);
            Assert.Contains("@老弄堂本帮馆", dishes[0].Text);
            // Scrolled to the end twice before the next page arrives.
            ScrollViewer sv = fx.Phone.ScrollerOf("LB_LocalDish");
            // Both scrolls run inside one Do call, so the second reaches the end before the first
            // page request has answered.
            fx.Phone.Do(delegate
            {
                PhoneHost.ScrollToEnd(sv);
                PhoneHost.ScrollToEnd(sv);
            });
            // The second page is added once (13 dishes within 5 km), not after a repeat of the first.
            dishes = fx.Items<VMIconItem>("LB_LocalDish");
            // With 13 dishes in range, at least one and at most ten more are added. Distinct texts
            // show the first page was not appended twice.
            Assert.InRange(dishes.Count, 11, 20);
            Assert.Equal(dishes.Count, dishes.Select(d => d.Text).Distinct().Count());
            // A dish item's CID is its shop ID. Distances must come out non-decreasing and no
            // farther than 5000 m.
            List<int> distances = dishes.Select(d => Distance(int.Parse(d.CID))).ToList();
            Assert.Equal(distances.OrderBy(d => d), distances);
            Assert.True(distances.Last() <= 5000);
            int last = dishes.Count - 1;
            string page = fx.Run("tap LB_LocalDish " + last);
            Assert.Contains("== /DPShopInfoPage.xaml?id=" + dishes[last].CID + "&pid=0", page);
        }

        [Fact]
        public void FavouriteShopsNewestFirstAndLoggedOutGoesHome()
        {
            // Starts as user 1, whose FavShops row in the data supplies the expected list. It is
            // ordered by the Time string, descending.
            fx.Home(1);
            fx.Run("tap sp_ListButton 1", "appbar 刷新");
            List<int> expected = ((JsonArray)fx.Find("users", 1)["FavShops"]).OrderByDescending(f => (string)f["Time"]).Select(f => (int)f["ID"]).ToList();
            Assert.NotEmpty(expected);
            Assert.Equal(expected, Shops());
            string page = fx.Run("tap LB_ShopList 0");
            Assert.Contains("== /DPShopInfoPage.xaml?id=" + expected[0] + "&pid=0", page);

            fx.Home();
            // as App.UnLogin leaves it
            App.FavShopList = null;
            fx.Run("go /DPFavShopPage.xaml");
            Assert.Empty(Shops());
            Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_NoResultHint").Visibility);
            // Refreshing with no favourites list leaves the page and returns to the main page.
            page = fx.Run("appbar 刷新");
            Assert.Contains("== /DPMainPage.xaml", page);
        }

        [Fact]
        public void ScrollingLoadsTheNextPageAndStopsAtTheEnd()
        {
            // City 1 must have between 11 and 20 shops, so the full list spans exactly two pages
            // of 10.
            int total = fx.Rows("shops").Count(s => (int)s["CityID"] == 1);
            Assert.True(total > 10 && total <= 20);
            fx.Home();
            fx.Run("enter tb_keyword");
            Assert.Equal(10, Shops().Count);
            fx.Run("scroll LB_ShopList");
            // One scroll loads the rest without duplicates. A second scroll at the end adds
            // nothing.
            Assert.Equal(total, Shops().Count);
            Assert.Equal(total, Shops().Distinct().Count());
            fx.Run("scroll LB_ShopList");
            Assert.Equal(total, Shops().Count);
        }

        [Fact]
        public void AShopListOfItsOwnKeepsItsRows()
        {
            int shared = App.ShopListView.Items.Count;
            VMShopList own = new VMShopList();
            own.LoadData(new List<Shop> { new Shop { ID = 1, Name = "甲" } });
            // The second LoadData, given a ShopList, appends to the first rather than replacing
            // it, which gives IDs 1 then 2.
            own.LoadData(new ShopList { List = new List<Shop> { new Shop { ID = 2, Name = "乙" } } });
            Assert.Equal(new[] { 1, 2 }, own.Items.Select(i => i.CID));
            // Filling a separately created VMShopList leaves the app's shared App.ShopListView
            // untouched.
            Assert.Equal(shared, App.ShopListView.Items.Count);
        }

        [Fact]
        public void NoMatchShowsTheHintAndDisablesThePickers()
        {
            fx.Home();
            fx.Run("type tb_keyword 没有这家店", "enter tb_keyword");
            Assert.Empty(Shops());
            Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_NoResultHint").Visibility);
            // With nothing found, the category and sort pickers are disabled along with showing
            // the hint.
            Assert.False(fx.Get<ListPicker>("LP_Category").IsEnabled);
            Assert.False(fx.Get<ListPicker>("LP_Sort").IsEnabled);
        }

        #region Helpers

        /// <summary>
        /// The shop IDs currently shown in LB_ShopList, in display order.
        /// </summary>
        private List<int> Shops()
        {
            return fx.Items<VMShopItem>("LB_ShopList").Select(s => s.CID).ToList();
        }

        private int City(int id)
        {
            return (int)fx.Find("shops", id)["CityID"];
        }

        /// <summary>
        /// Distance from App.CurLocation to the shop's stored coordinates, computed by the API's
        /// own Distance. App.CurLocation must be non-null, and the result is compared with range
        /// limits given in metres.
        /// </summary>
        private int Distance(int id)
        {
            JsonObject s = fx.Find("shops", id);
            return ApiServer.Api.Distance(App.CurLocation.Lat, App.CurLocation.Lng, (double)s["Latitude"], (double)s["Longitude"]);
        }

        // whether the shop's category / region is the given one or below it
        private bool InTree(string collection, int shopId, int top)
        {
            // Takes the shop's CategoryID or RegionID, depending on which collection is walked.
            int id = (int)fx.Find("shops", shopId)[collection == "categories" ? "CategoryID" : "RegionID"];
            // Climbs ParentID links until reaching the top ID or 0. For example, if category 21
            // had ParentID 20, InTree("categories", id, 20) would stop at 20 and return true,
            // while a chain ending at 0 returns false.
            while (id != 0 && id != top)
            {
                id = (int)fx.Find(collection, id)["ParentID"];
            }
            return id == top;
        }

        #endregion
    }
}
