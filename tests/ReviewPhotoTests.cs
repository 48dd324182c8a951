/*
 * Drives the shared phone through writing, correcting and validating reviews, and through
 * uploading and editing photos. Each test then checks both the screens and the server's stored
 * rows. Each test makes its own user and shop with NewUser and NewShop and logs in with
 * Home(user). It reads back only rows filtered by that user, so rows that other tests leave in the
 * shared store don't change its counts. Seed rows are added or changed inside Store.Lock because
 * the server reads the same store on its own thread. Message boxes are read through fx.Shown,
 * which fails unless a new one appears.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Lantero.Mobile.WindowsPhone;
using Lantero.Mobile.WindowsPhone.Control;
using Lantero.Mobile.WindowsPhone.Page;
using Phone;
using Xunit;

namespace Lantero.Tests
{
    /// <summary>
    /// Issue 5: writing reviews and uploading photos (J14, J16, J17); my and someone's reviews and
    /// photos (J36, J37). Each test owns its users and shops.
    /// </summary>
    [Collection("phone")]
    public class ReviewPhotoTests
    {
        /// <summary>
        /// At least 50 characters long, which is the shortest body the review page accepts: a
        /// 4-character body leaves 46 to go and its first 49 characters leave 1, as the tests below
        /// assert.
        /// </summary>
        private const string Body = "面条很好吃，汤头浓郁鲜美，浇头分量足，价格也实惠。服务员态度热情，上菜速度快，店里干净整洁，下次还会再来，推荐给喜欢本帮面的朋友们。";

        /// <summary>
        /// One fixture, and so one phone and one server, is shared by every class of the "phone"
        /// collection; xUnit passes it to the constructor.
        /// </summary>
        private readonly PhoneFixture fx;

        public ReviewPhotoTests(PhoneFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void ReviewWrittenFromTheShopShowsInItsReviewsAndMyReviews()
        {
            int user = fx.NewUser("i5"), shop = fx.NewShop("面馆");
            fx.Home(user);
            fx.Run("go /DPShopInfoPage.xaml?id=" + shop, "select pvt_root 1", "appbar 添加点评");
            // The title pairs the action with the shop's name, which NewShop builds from the given
            // name plus the id.
            Assert.Equal("添加点评@面馆" + shop, fx.Get<TextBlock>("ApplicationTitle").Text);
            // stars are tapped by index: star 4 of the overall level is 40, of a sub-score 4
            string page = fx.Run("tap sl_star 3", "tap sl_score1 3", "tap sl_score2 2", "tap sl_score3 4", "tap rb_no",
                "type ptb_avgPrice 35", "type ptb_body " + Body, "appbar 提交", "print");
            // The submit answers with a message box and returns to the shop page, whose printed
            // review line shows the overall level as the star40 image and the price as per-head
            // text.
            Assert.StartsWith("感谢您的点评", MessageBox.Log.Last());
            Assert.IsType<DPShopInfoPage>(fx.Phone.Page);
            Assert.Contains("PowerImg=Images/star40.png, Price=人均￥35", page);
            JsonObject r = fx.Rows("reviews", user).Single();
            // The sub-score taps 3, 2 and 4 are stored as 4, 3 and 5, rb_no is stored as 不推荐, and
            // the price is kept as the typed string.
            Assert.Equal(new object[] { shop, 40, 4, 3, 5, "35", "不推荐", Body },
                new object[] { (int)r["ShopID"], (int)r["Star"], (int)r["Score1"], (int)r["Score2"], (int)r["Score3"], (string)r["AvgPrice"], (string)r["Setag"], (string)r["ReviewBody"] });
            // Without a userid the review list shows the logged-in user's own reviews, and there
            // the name slot of each item holds the shop's name.
            page = fx.Run("go /DPReviewListPage.xaml");
            Assert.Equal("我的点评", fx.Get<TextBlock>("ApplicationTitle").Text);
            Assert.Equal("共1次点评", fx.Get<TextBlock>("tb_ReviewCount").Text);
            Assert.Contains("0: UserName=面馆" + shop + ",", page);
        }

        [Fact]
        public void ReviewPageChecksStarsScoresPriceAndBodyBeforeSending()
        {
            int user = fx.NewUser("i5"), shop = fx.NewShop("面馆");
            fx.Home(user);
            fx.Run("go /DPShopInfoPage.xaml?id=" + shop, "select pvt_root 1", "appbar 添加点评");
            // The page reports one problem per submit, in this order: overall level, then each
            // sub-score, then the price range, then the body's minimum and maximum length. Each
            // step here fixes only the previous complaint, so the next one shows.
            Assert.Equal("请选择总体评价", fx.Shown("appbar 提交"));
            Assert.Equal("请选择口味", fx.Shown("tap sl_star 1", "appbar 提交"));
            Assert.Equal("请选择服务", fx.Shown("tap sl_score1 0", "tap sl_score2 0", "appbar 提交"));
            // 1000000 is one past the allowed 999999.
            Assert.Equal("请输入0-999999范围的数字", fx.Shown("tap sl_score3 0", "type ptb_avgPrice 1000000", "appbar 提交"));
            Assert.Equal("你还需要输入46字！", fx.Shown("type ptb_avgPrice 20", "type ptb_body 面条好吃", "appbar 提交"));
            // 2001 characters is one past the 2000 limit.
            Assert.Equal("你的输入超过了2000个字符，请重新输入", fx.Shown("type ptb_body " + new string('好', 2001), "appbar 提交"));
            // After every refusal the page stays open and nothing reaches the server.
            Assert.IsType<DPAddReviewPage>(fx.Phone.Page);
            Assert.Empty(fx.Rows("reviews", user));
        }

        [Fact]
        public void ReviewingTheShopAgainStartsFromMyReviewAndReplacesIt()
        {
            int user = fx.NewUser("i5"), shop = fx.NewShop("面馆");
            // The old review goes straight into the store, under its lock, with Star 30,
            // sub-scores 2, 3 and 4, Setag 推荐 and price 50.
            lock (fx.Store.Lock)
            {
                fx.Store.Get("reviews").Add(new JsonObject
                {
                    ["ID"] = fx.Store.NextId("reviews"), ["ShopID"] = shop, ["UserID"] = user, ["Star"] = 30, ["Score1"] = 2, ["Score2"] = 3,
                    ["Score3"] = 4, ["AvgPrice"] = "50", ["PriceText"] = "人均￥50", ["Setag"] = "推荐", ["ReviewBody"] = "旧" + Body,
                    ["Time"] = "2012-05-01T12:00:00"
                });
            }
            fx.Home(user);
            fx.Run("go /DPShopInfoPage.xaml?id=" + shop, "select pvt_root 1", "appbar 修改点评");
            Assert.Equal("修改点评@面馆" + shop, fx.Get<TextBlock>("ApplicationTitle").Text);
            // Stored sub-scores come back times ten on the star controls, so Score1 2 shows as 20,
            // while the overall Star 30 shows as 30 unchanged.
            Assert.Equal(new[] { 30, 20, 30, 40 }, new[] { "sl_star", "sl_score1", "sl_score2", "sl_score3" }.Select(n => fx.Get<DPStarLevel>(n).StarLevel));
            // The stored Setag 推荐 checks rb_yes.
            Assert.True(fx.Get<RadioButton>("rb_yes").IsChecked.Value);
            Assert.Equal("50", fx.Get<TextBox>("ptb_avgPrice").Text);
            Assert.Equal("你还需要输入1字！", fx.Shown("type ptb_body " + Body.Substring(0, 49), "appbar 提交"));
            // Index 4 on the overall stars gives the stored 50.
            Assert.Equal("您的点评已更新！", fx.Shown("tap sl_star 4", "type ptb_body " + Body, "appbar 提交"));
            // Single proves that the submit replaced the old row instead of adding a second one.
            JsonObject r = fx.Rows("reviews", user).Single();
            Assert.Equal(50, (int)r["Star"]);
            Assert.Equal(Body, (string)r["ReviewBody"]);
        }

        [Fact]
        public void PhotoFromTheChooserIsUploadedAndShowsInShopPhotosAndMyPhotos()
        {
            int user = fx.NewUser("i5"), shop = fx.NewShop("面馆");
            // The chooser answers with a file holding exactly these bytes, which are fetched back
            // from the server below for comparison.
            byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00, 0x01, 0xFF, 0xD9 };
            fx.Home(user);
            fx.RunChoosing(jpeg, "go /DPShopInfoPage.xaml?id=" + shop, "appbar 上传照片");
            Assert.Equal("上传图片@面馆" + shop, fx.Get<TextBlock>("ApplicationTitle").Text);
            // No type is picked, so the stored Tag 1 is the page's default; star index 3 gives 40.
            Assert.StartsWith("照片已上传", fx.Shown("type ptb_Name 黄鱼面", "type ptb_price 28", "tap sl_StarLevel 3", "appbar 上传"));
            JsonObject p = fx.Rows("photos", user).Single();
            Assert.Equal(new object[] { shop, "黄鱼面", 28, 40, 1 }, new object[] { (int)p["ShopID"], (string)p["Name"], (int)p["Price"], (int)p["Star"], (int)p["Tag"] });
            // The stored Url is relative to the server, and what the server serves there must
            // equal the chosen bytes.
            Assert.Equal(jpeg, fx.Fetch((string)p["Url"]));
            // Pivot item 3 of the shop page lists its photos; the new shop has no other photo, so
            // child 0 must be this one.
            fx.Run("select pvt_root 3");
            Assert.Equal((int)p["ID"], ((DPShopImage)fx.Get<Panel>("wp_pic").Children[0]).Photo.ID);
            fx.Run("go /DPPhotoListPage.xaml");
            Assert.Equal("共1张图片", fx.Get<TextBlock>("tb_PhotoCount").Text);
            Assert.Equal((int)p["ID"], ((DPShopImage)fx.Get<Panel>("wp_pic").Children.Single()).Photo.ID);
        }

        [Fact]
        public void MyPhotoIsEditedFromMyPhotosWithNameTagAndPrice()
        {
            // 大卫 (3) has more than 24 photos; the 25th, on the second page, is his only one at its shop.
            JsonObject photo = fx.Rows("photos", 3).OrderByDescending(r => (string)r["Time"]).ElementAt(24);
            // Ordering by Time descending and taking index 24 gives the 25th photo, the first one
            // on the second page when a page holds 24.
            int id = (int)photo["ID"];
            lock (fx.Store.Lock)
            {
                // a photo of the place (tag 2), made a dish below
                fx.Store.Find("photos", id)["Tag"] = 2;
            }
            fx.Home(3);
            // scroll wp_pic loads the second page, so that tapping child 24 reaches the chosen
            // photo.
            fx.Run("go /DPPhotoListPage.xaml", "scroll wp_pic", "tap wp_pic 24", "appbar 编辑");
            Assert.Equal("编辑图片@" + (string)fx.Find("shops", (int)photo["ShopID"])["Name"], fx.Get<TextBlock>("ApplicationTitle").Text);
            Assert.Equal((string)photo["Name"], fx.Get<TextBox>("ptb_title").Text);
            // Picker index 0 sets Tag 1 in place of the seeded 2, and star index 1 gives 20.
            Assert.Equal("照片信息已更新", fx.Shown("select lp_pictype 0", "type ptb_Name 大排面", "type ptb_price 32", "tap sl_StarLevel 1", "appbar 上传"));
            // A successful edit lands on the dish page, titled with the new name.
            Assert.IsType<DPDishInfoPage>(fx.Phone.Page);
            Assert.Equal("大排面", fx.Get<TextBlock>("ApplicationTitle").Text);
            JsonObject p = fx.Find("photos", id);
            Assert.Equal(new object[] { "大排面", 1, 32, 20 }, new object[] { (string)p["Name"], (int)p["Tag"], (int)p["Price"], (int)p["Star"] });
        }

        [Fact]
        public void MyReviewsAndSomeonesArePaged()
        {
            int user = fx.NewUser("i5"), other = fx.NewUser("i5"), shop = fx.NewShop("面馆");
            lock (fx.Store.Lock)
            {
                // Twelve reviews at 12:10 to 12:21 make one full page of ten plus two more.
                for (int i = 0; i < 12; i++)
                {
                    fx.Store.Get("reviews").Add(new JsonObject
                    {
                        ["ID"] = fx.Store.NextId("reviews"), ["ShopID"] = shop, ["UserID"] = user, ["Star"] = 40, ["PriceText"] = "",
                        ["ReviewBody"] = "第" + i + "条", ["Time"] = "2012-05-01T12:" + (10 + i) + ":00"
                    });
                }
            }
            fx.Home(user);
            // The printed list reports its item count, and the first page holds ten.
            Assert.Contains("10 items", fx.Run("go /DPReviewListPage.xaml"));
            Assert.Equal("共12次点评", fx.Get<TextBlock>("tb_ReviewCount").Text);
            // A review opened while the next page is on its way (the server holds its answer): back, scrolling loads it.
            UIElement list = fx.Get<UIElement>("lb_ReviewList");
            ScrollViewer sv = fx.Phone.ScrollerOf("lb_ReviewList");
            // Store.Lock is held for the whole delegate, so the page request that ScrollToEnd
            // starts can't be answered before the tap opens the first review.
            fx.Phone.Do(delegate
            {
                lock (fx.Store.Lock)
                {
                    PhoneHost.ScrollToEnd(sv);
                    // Pumping the dispatcher lets the scroll's queued work run, so the request
                    // goes out before the tap.
                    Dispatcher.Current.Pump();
                    PhoneInput.Select(list, App.ReviewListView.Items[0]);
                }
            });
            // Once the delegate releases the lock, going back and scrolling must still bring in
            // the two remaining reviews.
            Assert.Contains("12 items", fx.Run("back", "scroll lb_ReviewList"));
            // back from editing the review swiped to, swiping goes on from it
            fx.Run("tap lb_ReviewList 0", "select pvt_root 1", "select pvt_root 2", "appbar 编辑", "back", "select pvt_root 0");
            // The review pivot cycles three slots over successive reviews. Tapping item 0 fills
            // slot 0 and swiping to slots 1 and 2 shows items 1 and 2. Coming back to slot 0 after
            // the edit then shows item 3.
            Assert.Same(App.ReviewListView.Items[3], fx.Get<DPReview>("review0").DataContext);
            fx.Run("back");
            fx.Run("go /DPReviewListPage.xaml?userid=" + other);
            Assert.Equal("TA的点评", fx.Get<TextBlock>("ApplicationTitle").Text);
            Assert.Equal("TA还没有点评", fx.Get<TextBlock>("tb_ReviewCount").Text);
            // Logged out, another user's reviews still load and page to all twelve.
            fx.Home();
            Assert.Contains("12 items", fx.Run("go /DPReviewListPage.xaml?userid=" + user, "scroll lb_ReviewList"));
            Assert.Equal("TA的点评", fx.Get<TextBlock>("ApplicationTitle").Text);
        }

        [Fact]
        public void MyPhotosAndSomeonesArePaged()
        {
            // 大卫 (3) has more than 24 photos
            int count = fx.Rows("photos", 3).Count, other = fx.NewUser("i5");
            fx.Home(3);
            fx.Run("go /DPPhotoListPage.xaml");
            Assert.Equal("共" + count + "张图片", fx.Get<TextBlock>("tb_PhotoCount").Text);
            // The first page shows 24 photos, and one scroll shows every photo counted in the
            // store.
            Assert.Equal(24, fx.Get<Panel>("wp_pic").Children.Count);
            fx.Run("scroll wp_pic");
            Assert.Equal(count, fx.Get<Panel>("wp_pic").Children.Count);
            fx.Run("go /DPPhotoListPage.xaml?userid=" + other);
            Assert.Equal("TA还没有图片", fx.Get<TextBlock>("tb_PhotoCount").Text);
            // A user without photos gets the hint text as well as the count line.
            Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_NoPhotoResultHint").Visibility);
            // logged out, someone's photos still show; my photos lead home
            fx.Home();
            fx.Run("go /DPPhotoListPage.xaml?userid=3");
            Assert.Equal(24, fx.Get<Panel>("wp_pic").Children.Count);
            // With no one logged in, the own-photos list sends the app home.
            fx.Run("go /DPPhotoListPage.xaml");
            Assert.IsType<DPMainPage>(fx.Phone.Page);
        }

        [Fact]
        public void RefusalsOfTheServerAreShownAndNothingIsStored()
        {
            int user = fx.NewUser("i5"), shop = fx.NewShop("面馆");
            fx.Home(user);
            lock (fx.Store.Lock)
            {
                // the app keeps a login the server no longer knows
                fx.Store.Find("users", user)["Token"] = "i5-stale-" + Guid.NewGuid().ToString("N");
            }
            fx.Run("go /DPShopInfoPage.xaml?id=" + shop, "select pvt_root 1");
            // Adding a review checks the login first, so the form is refused before anything is
            // typed.
            Assert.Equal("请先登录", fx.Shown("appbar 添加点评"));
            // the form stays hidden; what is sent is refused too
            Assert.Equal("请先登录", fx.Shown("appbar 提交"));
            // The refused submit leaves the review page open.
            Assert.IsType<DPAddReviewPage>(fx.Phone.Page);
            // RunChoosing writes a fresh file for the chooser, and back leaves the review page for
            // the shop's first pivot item.
            fx.RunChoosing(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, "back", "select pvt_root 0", "appbar 上传照片");
            Assert.Equal("请先登录", fx.Shown("type ptb_Name 小馄饨", "appbar 上传"));
            Assert.IsType<DPUploadPhotoPage>(fx.Phone.Page);
            // Neither refusal stored a row for the user.
            Assert.Empty(fx.Rows("reviews", user));
            Assert.Empty(fx.Rows("photos", user));
            // An unknown userid on the review list is reported in a message box.
            Assert.Equal("没有找到这个用户", fx.Shown("go /DPReviewListPage.xaml?userid=987654"));
        }
    }
}
