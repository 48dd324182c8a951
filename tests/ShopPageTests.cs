using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ApiServer;
using Lantero.Mobile.WindowsPhone;
using Lantero.Mobile.WindowsPhone.Control;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Nokia.Maps;
using Xunit;

namespace Lantero.Tests
{
    /// <summary>
    /// Joins the collection that shares one PhoneFixture, so these tests run one after another on
    /// the same phone and server.
    /// </summary>
    [Collection("phone")]
    public class ShopPageTests
    {
        // Pivot items of a restaurant (ShopType 10): 详情 点评 推荐菜 图片 签到.
        private const int Reviews = 1, Dishes = 2, Photos = 3, Checkins = 4;

        private readonly PhoneFixture fx;

        public ShopPageTests(PhoneFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void ShopFromAListShowsDetailsMoreInfoAndCard()
        {
            fx.Home();
            fx.Run("go /DPShopListPage.xaml?type=search&keyword=老弄堂&region=0&category=0", "tap LB_ShopList 0");
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPShopInfoPage>(fx.Phone.Page);
            Assert.Equal("老弄堂本帮馆(人民广场店)", fx.Get<TextBlock>("tb_ShopName").Text);
            // the list leaves out the dish tags and write-up: the page fetched the full shop
            Assert.Equal("红烧肉、油爆虾、腌笃鲜", fx.Get<TextBlock>("tb_DishTagContent").Text);
            Assert.Equal("南京东路100号", fx.Get<Button>("btn_Address").Content);
            // The printed page escapes line breaks as \n, so they are turned back into real ones
            // before matching; the card check below matches the escaped form instead.
            Assert.Contains("营业时间\n10:00-22:00", fx.Run("tap btn_info", "print").Replace("\\n", "\n"));
            string card = fx.Run("back", "tap btn_Card");
            Assert.Contains("老弄堂本帮馆的会员卡", card);
            Assert.Contains("会员卡9折\\n积分数=可积分消费金额×该商户的积分系数", card);
        }

        [Fact]
        public void MapShowsTheShopAndMeAndCallAddsTheAreaCode()
        {
            fx.Home();
            // tap btn_Tel logs a PhoneCallTask line with the number as dialled and the shop's
            // name, and the whole line must match.
            fx.Run("go lantero://shopinfo?id=2", "tap btn_Tel");
            Assert.Equal("PhoneCallTask 02163210137 蜀香阁", Launchers.Log.Last());
            fx.Run("tap btn_Address");
            Map map = fx.Get<Map>("MapControl");
            // The map is centred at 31.2388, 121.49 with zoom level 13.
            Assert.Equal(31.2388, map.Center.Latitude);
            Assert.Equal(121.49, map.Center.Longitude);
            Assert.Equal(13, map.ZoomLevel);
            var icons = map.Layers.SelectMany(l => l.Children).Select(i => i.Source.OriginalString).ToList();
            // Icons come in layer order: the shop's marker before the user's own position.
            Assert.Equal(new[] { "Images/Location.png", "Images/MyLocation.png" }, icons);
            // the page left stops listening to the phone's position
            fx.Run("back");
            // A null event has no handlers at all, which counts as none from a map page.
            Assert.DoesNotContain(App.onLocationChanged?.GetInvocationList() ?? new System.Delegate[0], d => d.Target is Lantero.Mobile.WindowsPhone.Page.DPMapPage);
        }

        [Fact]
        public void ReviewsPageByTenAndOneOpensWithItsNeighbour()
        {
            fx.Home();
            // The total comes from the store, so the check holds whatever the seed holds.
            int total = fx.Rows("reviews").Count(r => (int)r["ShopID"] == 1);
            fx.Run("go lantero://shopinfo?id=1", "select pvt_root " + Reviews);
            Assert.Equal(10, fx.Items<object>("lb_ReviewList").Count);
            fx.Run("scroll lb_ReviewList");
            // One scroll adds at most a second page of ten, so a shop with 25 reviews shows 20 and
            // one with 14 shows 14.
            Assert.Equal(System.Math.Min(total, 20), fx.Items<object>("lb_ReviewList").Count);
            var first = App.ReviewListView.Items[0];
            var second = App.ReviewListView.Items[1];
            // Tapping row 0 opens the review pivot with slot review0 bound to that same item;
            // swiping to slot 1 shows the next review's body.
            string page = fx.Run("tap lb_ReviewList 0");
            Assert.Contains("review0 [DPReview] image " + first.UserAvatar + " | \"" + first.UserName + "\"", page);
            Assert.Same(first, fx.Get<DPReview>("review0").DataContext);
            page = fx.Run("select pvt_root 1");
            Assert.Contains("review1 [DPReview] ", page);
            Assert.Contains("\"" + second.ReviewBody + "\"", page);
        }

        [Fact]
        public void DishesAndPhotosOpenTheirPhotos()
        {
            fx.Home();
            fx.Run("go lantero://shopinfo?id=1", "select pvt_root " + Dishes);
            var dish = (DPDishImage)fx.Get<Panel>("wp_dish").Children[0];
            string page = fx.Run("tap wp_dish 0");
            // The dish page's title must equal the ImgTitle of the tapped dish control.
            Assert.Equal(dish.ImgTitle, fx.Get<TextBlock>("ApplicationTitle").Text);
            Assert.Contains("dishinfo0 [DPDishInfo] image " + fx.Url + "photo/", page);
            int photos = fx.Rows("photos").Count(p => (int)p["ShopID"] == 1);
            fx.Run("back", "select pvt_root " + Photos);
            Panel pics = fx.Get<Panel>("wp_pic");
            // The photo pivot's first page holds at most 24.
            Assert.Equal(System.Math.Min(photos, 24), pics.Children.Count);
            var photo = ((DPShopImage)pics.Children[1]).Photo;
            page = fx.Run("tap wp_pic 1");
            // Tapping photo 1 opens the dish page with that index and the photo's own image, which
            // the server must serve.
            Assert.Contains("/DPDishInfoPage.xaml?index=1", page);
            Assert.Contains("image " + photo.Url, page);
            Assert.NotEmpty(fx.Fetch(photo.Url));
            // a dish opened after a photo shows its own name and its author 大卫, who has no avatar
            page = fx.Run("back", "select pvt_root " + Dishes, "tap wp_dish 1");
            Assert.Equal("油爆虾", fx.Get<TextBlock>("ApplicationTitle").Text);
            // The regex needs, on one printed line, the photo image, then the default avatar, then
            // the uploader label and name.
            Assert.Matches(@"dishinfo0 \[DPDishInfo\] image " + fx.Url + @"photo/p2\.jpg [^\n]*image /Images/avatar_120\.png \| ""上传者："" \| ""大卫""", page);
            // swiping on through the photos, 大卫's photo never keeps the avatar of the one before it
            page = fx.Run("back", "select pvt_root " + Photos, "tap wp_pic 0", "select pvt_root 1", "select pvt_root 2", "select pvt_root 0", "select pvt_root 1", "select pvt_root 2");
            Assert.Contains("\"上传者：\" | \"大卫\"", page);
            // No remote image may sit right before the uploader label with that name, as it would
            // if the previous photo's avatar stayed.
            Assert.DoesNotMatch(@"image http\S+ \| ""上传者："" \| ""大卫""", page);
        }

        [Fact]
        public void CheckinsShowTheMayorWhoOpensOnTapAndAgreesWithHisAccount()
        {
            // 小肥羊火锅 (3): one check-in of 莉莉 (2), who is its mayor by the rule
            fx.Home(2);
            int mayorships;
            JsonObject mayor;
            lock (fx.Store.Lock)
            {
                // Mayor is computed from the store for each shop. A shop without one gives null,
                // and the empty JsonObject turns its UserID into null, so it isn't counted.
                mayor = ShopEndpoints.Mayor(fx.Store, 3);
                mayorships = fx.Store.Get("shops").Count(s => (ShopEndpoints.Mayor(fx.Store, (int)s["ID"]) ?? new JsonObject())["UserID"]?.GetValue<int>() == 2);
            }
            fx.Run("select pnrm_root 1");
            // Panorama item 1 of the home page shows how many shops user 2 is mayor of.
            Assert.Equal(mayorships.ToString(), fx.Get<Button>("btn_mayor").Content);
            string page = fx.Run("go lantero://shopinfo?id=3", "select pvt_root " + Checkins);
            // The avatar address is the server URL without its trailing slash, followed by the
            // stored avatar path.
            Assert.Contains("dp_Mayor [DPMayor] image " + fx.Url.TrimEnd('/') + (string)mayor["Avatar"] + " | \"酋长\" | \"" + (string)mayor["NickName"] + "\"", page);
            Assert.Equal(Visibility.Visible, fx.Get<DPMayor>("dp_Mayor").Visibility);
            Assert.True(fx.Items<object>("lb_CheckinList").Count >= 1);
            Assert.Contains("/DPUserPage.xaml?userid=" + (int)mayor["UserID"], fx.Run("tap dp_Mayor"));
        }

        [Fact]
        public void FavouriteWhenLoggedOutLogsInThenAddsAndRemoves()
        {
            fx.Home();
            // Favouriting while logged out opens the login page first.
            fx.Run("go lantero://shopinfo?id=9", "appbar 收藏");
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPLoginSignupPage>(fx.Phone.Page);
            // Logging in as seed user 3 returns to the shop page.
            fx.Run("type tb_user dawei@example.com", "type pb_login qwerty", "tap btn_login");
            // back on the shop page, the pending add ran
            Assert.Equal("收藏成功: 已将沪上人家加入收藏", Coding4Fun.Phone.Controls.ToastPrompt.Log.Last());
            Assert.Equal("取消收藏", FavButton().Text);
            // The server's copy of user 3 now lists shop 9.
            Assert.Contains(9, FavIds(3));
            // with the time it was added
            Assert.InRange(App.FavShopList.List.Single(f => f.ID == 9).Time, System.DateTime.Now.AddMinutes(-1), System.DateTime.Now);
            fx.Run("appbar 取消收藏");
            Assert.Equal("收藏", FavButton().Text);
            Assert.DoesNotContain(9, FavIds(3));
            // Removal clears both the server's list and the app's local one.
            Assert.DoesNotContain(App.FavShopList.List, f => f.ID == 9);
        }

        [Fact]
        public void DishPhotoAndCheckinListsPageUntilTheEnd()
        {
            // 东来顺涮肉 (13) has 25 photos
            fx.Home();
            fx.Run("go lantero://shopinfo?id=13", "select pvt_root " + Photos);
            Panel pics = fx.Get<Panel>("wp_pic");
            // At 24 per page, 25 photos need one scroll; each photo control's Tag holds its index,
            // 24 for the 25th.
            Assert.Equal(24, pics.Children.Count);
            fx.Run("scroll wp_pic");
            Assert.Equal(25, pics.Children.Count);
            Assert.Equal(24, ((FrameworkElement)pics.Children[24]).Tag);
            // Twelve dishes and twelve check-ins each make a full page of ten plus two.
            int id = ShopWith(12, 12);
            fx.Run("go lantero://shopinfo?id=" + id, "select pvt_root " + Dishes);
            Panel dishes = fx.Get<Panel>("wp_dish");
            Assert.Equal(10, dishes.Children.Count);
            fx.Run("scroll wp_dish");
            Assert.Equal(12, dishes.Children.Count);
            fx.Run("select pvt_root " + Checkins);
            Assert.Equal(10, fx.Items<object>("lb_CheckinList").Count);
            // Two scroll commands are sent before all twelve check-ins show.
            fx.Run("scroll lb_CheckinList", "scroll lb_CheckinList");
            Assert.Equal(12, fx.Items<object>("lb_CheckinList").Count);
        }

        [Fact]
        public void EmptyShopShowsHintsAndNoMayorAndItsPictureLessDishAsksForLogin()
        {
            // 弄口小面 (26): new, with a 400 number and a dish without a picture
            fx.Home();
            fx.Run("go lantero://shopinfo?id=26", "tap btn_Tel");
            // service and mobile numbers are dialled as they are
            Assert.Equal("PhoneCallTask 4008123123 弄口小面", Launchers.Log.Last());
            // With no extra info, the more-info button is hidden.
            Assert.Equal(Visibility.Collapsed, fx.Get<Button>("btn_info").Visibility);
            fx.Run("select pvt_root " + Reviews);
            Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_NoReviewResultHint").Visibility);
            fx.Run("select pvt_root " + Photos);
            Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_NoPhotoResultHint").Visibility);
            fx.Run("select pvt_root " + Checkins);
            Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_NoCheckinResultHint").Visibility);
            Assert.Equal(Visibility.Collapsed, fx.Get<DPMayor>("dp_Mayor").Visibility);
            // Tapping the hidden mayor does not leave the shop page.
            fx.Run("tap dp_Mayor", "select pvt_root " + Dishes);
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPShopInfoPage>(fx.Phone.Page);
            fx.Run("tap wp_dish 0");
            // A dish without a picture asks a logged-out user to log in.
            Assert.IsType<Lantero.Mobile.WindowsPhone.Page.DPLoginSignupPage>(fx.Phone.Page);
        }

        [Fact]
        public void UnknownShopAndRefusedFavouriteAreShownToTheUser()
        {
            fx.Home();
            // An unknown id is reported in a message box.
            Assert.Equal("该商户不存在", fx.Shown("go lantero://shopinfo?id=9999"));
            // a stored user whose token the server no longer knows
            fx.Home(1);
            // Only the app's copy of the token changes; the store keeps the seed token.
            App.CurUser.Token = "expired";
            fx.Run("go lantero://shopinfo?id=7");
            // Pressing the button by its current text works whether or not seed user 1 already has
            // shop 7 as a favourite.
            Assert.Equal("请先登录", fx.Shown("appbar " + FavButton().Text));
            // After the refusal the button can be used again.
            Assert.True(FavButton().IsEnabled);
            // Drops the user whose token was altered.
            App.CurUser = null;
        }

        private ApplicationBarIconButton FavButton()
        {
            // Button 0 of the page's app bar is the favourite toggle, and its text names the
            // action it will take.
            return (ApplicationBarIconButton)fx.Phone.Page.ApplicationBar.Buttons[0];
        }

        private int[] FavIds(int userId)
        {
            // Reads a user's favourites as the server stores them, not the app's list.
            return ((JsonArray)fx.Find("users", userId)["FavShops"]).Select(n => (int)n["ID"]).ToArray();
        }

        /// <summary>
        /// A restaurant of this test alone (fx.NewShop) with the given numbers of dishes (without a
        /// picture) and members' check-ins.
        /// </summary>
        private int ShopWith(int dishes, int checkins)
        {
            // NewShop puts the shop in city 99, which no list shows, so these rows touch no other
            // test.
            int id = fx.NewShop("测试小馆");
            lock (fx.Store.Lock)
            {
                for (int i = 0; i < dishes; i++)
                {
                    fx.Store.Get("dishes").Add(new JsonObject { ["ID"] = fx.Store.NextId("dishes"), ["ShopID"] = id, ["Name"] = "菜" + i, ["Count"] = 1, ["DefaultPicID"] = 0 });
                }
                for (int i = 0; i < checkins; i++)
                {
                    fx.Store.Get("checkins").Add(new JsonObject
                    {
                        ["ID"] = fx.Store.NextId("checkins"), ["ShopID"] = id, ["UserID"] = 5000 + i, ["Star"] = 40, ["Tips"] = "",
                        ["Queuing"] = "", ["ThumbImage"] = "", ["CommentCount"] = 0, ["Time"] = "2012-05-01T12:" + (10 + i) + ":00"
                    });
                }
                return id;
            }
        }
    }
}
