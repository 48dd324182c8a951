/*
 * Drives the app through deal browsing and the buying flow and checks both the screens and the
 * rows stored for each user. Most tests create a user with fx.NewUser, so fx.Rows can read back
 * that user's orders, SMS codes, lotteries and coupons without seeing other tests' rows. The app's
 * pay step ends unpaid, so ApiServer.DealEndpoints.MarkPaid sets an order paid directly in the
 * store when a paid order is needed. BuyDealOne places an order for deal 1 and returns its id;
 * SentCode reads the one SMS code stored for a user. Two tests hold fx.Store.Lock while acting on
 * the phone, so requests made inside wait until the lock is released.
 */
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lantero.Mobile.WindowsPhone;
using Lantero.Mobile.WindowsPhone.Control;
using Microsoft.Phone.Shell;
using Xunit;

namespace Lantero.Tests
{
    /// <summary>
    /// Group deals: browsing, buying (address, discount, pay answered unpaid), phone binding,
    /// lotteries, deal coupons and my orders. Each test buys as a user of its own.
    /// </summary>
    [Collection("phone")]
    public class DealOrderTests
    {
        /// <summary>
        /// Title of the payment result page when payment ends unpaid; every purchase in these tests
        /// ends this way.
        /// </summary>
        private const string Unpaid = "支付未完成";

        private readonly PhoneFixture fx;

        public DealOrderTests(PhoneFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void BrowsesDealsByFilterSortAndPageThenViewsOneWithItsShops()
        {
            // 上海 has eleven deals: one full page and one more.
            fx.Home();
            string page = fx.Run("tap ht_tuan");
            // The first load brings ten items, and scrolling loads the eleventh.
            Assert.Equal(10, fx.Items<object>("LB_DealList").Count);
            fx.Run("scroll LB_DealList");
            Assert.Equal(11, fx.Items<object>("LB_DealList").Count);
            // 电影院 holds only the lottery; 价格最低 puts the cheapest first.
            Assert.Contains("5: ID=22, Name=电影院", page);
            page = fx.Run("select LP_Category 5");
            Assert.Single(fx.Items<object>("LB_DealList"));
            Assert.Contains("ShortTitle=电影票抽奖", page);
            // Resets the category to 0 before sorting, so the whole first page is sorted. Sort
            // index 2 is the lowest-price sort.
            page = fx.Run("select LP_Category 0", "select LP_Sort 2");
            Assert.Contains("LP_Sort [ListPicker] 4 items, selected 2", page);
            // The regex requires the lottery first and the afternoon tea second, one after the
            // other.
            Assert.Matches(@"LB_DealList \[ListBox\] 10 items\s+0: ShortTitle=电影票抽奖.*\s+1: ShortTitle=双人下午茶", page);
            // 人民广场 lies under 黄浦区: the parent region shows its deal too.
            page = fx.Run("select LP_Region 1");
            Assert.Matches(@"LB_DealList \[ListBox\] 1 items\s+0: ShortTitle=老弄堂4人套餐", page);
            // Picked again while the region before still loads (the server holds its answers until
            // both are asked): only the last pick's deals show.
            UIElement region = fx.Get<UIElement>("LP_Region");
            // Read outside the Do block, so the two selections below need no lookups while the
            // lock is held.
            var regions = fx.Items<object>("LP_Region");
            fx.Phone.Do(delegate
            {
                // Region 0 is asked first and region 1 second. Holding the store's lock across
                // both keeps either from being answered until the block ends, so the two requests
                // are in flight together.
                lock (fx.Store.Lock)
                {
                    PhoneInput.Select(region, regions[0]);
                    PhoneInput.Select(region, regions[1]);
                }
            });
            Assert.Matches(@"LB_DealList \[ListBox\] 1 items\s+0: ShortTitle=老弄堂4人套餐", fx.Run("print"));

            page = fx.Run("tap LB_DealList 0");
            Assert.Contains("== /Page/Tuan/DPTuanInfoPage.xaml?id=1&type=deal", page);
            Assert.Equal("￥198", fx.Get<TextBlock>("tb_price").Text);
            Assert.Equal("每桌限用一张", fx.Get<TextBlock>("tb_specialTips").Text);
            // The deal info text is split over two TextBlocks; the assertion joins them.
            Assert.Equal("周一至周日可用\n无需预约\n", fx.Get<TextBlock>("tb_dealInfo").Text + fx.Get<TextBlock>("tb_dealInfo_Copy").Text);
            page = fx.Run("select pvt_root 1");
            Assert.Contains("ShopName=老弄堂本帮馆 (人民广场店)", page);
            Assert.Contains("== /DPShopInfoPage.xaml?id=1&pid=0", fx.Run("tap lb_shoplist 0"));
            fx.Run("back", "select pvt_root 0");
            // Checked again after visiting a shop and coming back, so the info survives a back
            // navigation and a pivot switch.
            Assert.Equal("周一至周日可用\n无需预约\n", fx.Get<TextBlock>("tb_dealInfo").Text + fx.Get<TextBlock>("tb_dealInfo_Copy").Text);
        }

        [Fact]
        public void BuysAShippedDealWithAddressAndCodeAndTheOrderStaysUnpaid()
        {
            // The user already has a phone, so the order form does not ask to bind one.
            int user = fx.NewUser("deal", phone: "13700000001");
            fx.Home(user);
            // Province index 3, city 1 and county 2 must make up the region text shown in the next
            // assertion.
            fx.Run("go /Page/Tuan/DPTuanInfoPage.xaml?id=3&type=deal", "tap btn_buy", "tap btn_address",
                "type ptb_Receiver 王五", "type ptb_PhoneNo 0755-12345678", "select lp_Province 3", "select lp_City 1",
                "select lp_County 2", "type ptb_Address 科技园路1号", "type ptb_PostCode 518057", "appbar 确定");
            Assert.Equal("王五 0755-12345678 广东深圳南山区科技园路1号 518057", fx.Get<Button>("btn_address").Content);
            // btn_add raises the count to 2 (checked on the order below), so ￥536 is two units at
            // ￥268. Time type index 1 gives delivery type ID 2.
            fx.Run("tap btn_add", "select lp_TimeType 1", "type ptb_extraInfo 请下午送", "tap btn_Submit");
            Assert.Equal("只工作日送货", fx.Get<TextBlock>("tb_deliveryType").Text);
            Assert.Equal("￥536", fx.Get<TextBlock>("tb_totalPrice").Text);

            // The discount page's text box and button are addressed by control type rather than by
            // name.
            fx.Run("tap bt_coupon", "tap PhoneTextBox", "type PhoneTextBox NEW5", "tap Button");
            Assert.Equal("5元新人券", fx.Get<Button>("bt_coupon").Content);
            // 531 = 536 - 5: the new-user code takes 5 off the total.
            Assert.Equal("￥531", fx.Get<TextBlock>("tb_payPrice").Text);

            string page = fx.Run("tap bt_buy");
            Assert.Contains("== /Page/Tuan/DPPaymentResultPage.xaml", page);
            Assert.Equal(Unpaid, fx.Get<TextBlock>("tb_title").Text);
            Assert.Equal(Visibility.Collapsed, fx.Get<Image>("img_succ").Visibility);
            // Single holds because the fresh user has only this order.
            JsonObject order = fx.Rows("orders", user).Single();
            Assert.Contains("订单" + order["ID"] + "尚未付款", fx.Get<TextBlock>("tb_content").Text);
            // Status 1 is the unpaid state the result page reports. Price holds the discount's
            // value (5), as in the 20 discount test.
            Assert.Equal(1, (int)order["Status"]);
            Assert.Equal(2, (int)order["Count"]);
            Assert.Equal(5m, (decimal)order["Price"]);
            Assert.Equal("2", (string)order["DeliveryType"]["ID"]);
            Assert.Equal("请下午送", (string)order["ExtraInfo"]);
            Assert.Contains(order["Extra"].AsArray(), e => (string)e["ID"] == "地址" && (string)e["Name"] == "广东深圳南山区科技园路1号");
            // 确定 goes back to the deal, past the order pages.
            Assert.Contains("== /Page/Tuan/DPTuanInfoPage.xaml?id=3&type=deal", fx.Run("appbar 确定"));
        }

        [Fact]
        public void BindsAPhoneWithTheCodeTheSmsSent()
        {
            int user = fx.NewUser("deal");
            fx.Home(user);
            fx.Run("go /Page/Tuan/DPTuanInfoPage.xaml?id=1&type=deal", "tap btn_buy", "tap btn_phone",
                "type ptb_Phone 13700000003", "tap btn_Send");
            // The button shows the 60-second countdown right after sending.
            Assert.Equal("已发送（60s)", fx.Get<Button>("btn_Send").Content);
            // The app goes to the background and comes back, then 1.5 seconds pass; the text must
            // have changed, so the countdown keeps running across the leave.
            fx.Run("leave", "return", "wait 1.5");
            Assert.NotEqual("已发送（60s)", fx.Get<Button>("btn_Send").Content);
            // The code is read from this user's smscodes row, where the send stored it.
            string page = fx.Run("type ptb_Code " + SentCode(user), "appbar 确定");
            Assert.Contains("== /Page/Tuan/DPSubmitOrderPage.xaml", page);
            Assert.Equal("13700000003", fx.Get<Button>("btn_phone").Content);
            // Once bound, the phone button on the order form is disabled.
            Assert.False(fx.Get<Button>("btn_phone").IsEnabled);
            Assert.Equal("13700000003", (string)fx.Find("users", user)["Phone"]);
        }

        [Fact]
        public void BindingRefusesAWrongNumberOrCode()
        {
            int user = fx.NewUser("deal");
            fx.Home(user);
            fx.Run("go /Page/Tuan/DPTuanInfoPage.xaml?id=1&type=deal", "tap btn_buy");
            // Submitting with no phone bound is refused first.
            Assert.Equal("请填写手机号码", fx.Shown("tap btn_Submit"));
            Assert.Equal("请正确填写11位手机号码", fx.Shown("tap btn_phone", "type ptb_Phone 1370000", "tap btn_Send"));
            // The send button keeps its initial text, so no code was requested for the seven-digit
            // number.
            Assert.Equal("发送验证码", fx.Get<Button>("btn_Send").Content);
            Assert.Equal("请输入验证码", fx.Shown("type ptb_Phone 13700000004", "tap btn_Send", "appbar 确定"));
            string code = SentCode(user);
            // Picks whichever of 111111 or 222222 differs from the sent code, so the typed code is
            // always wrong.
            Assert.Equal("验证码错误", fx.Shown("type ptb_Code " + (code == "111111" ? "222222" : "111111"), "appbar 确定"));
            // The code belongs to the number it was sent to.
            string page = fx.Run("type ptb_Phone 13700000005", "type ptb_Code " + code, "appbar 确定");
            Assert.Equal("请先获取该手机号的验证码", MessageBox.Log.Last());
            Assert.Contains("== /Page/Tuan/DPBindPhonePage.xaml", page);
            Assert.Equal("", (string)fx.Find("users", user)["Phone"]);
        }

        [Fact]
        public void EntersALotteryAndSeesItsNumber()
        {
            int user = fx.NewUser("deal", phone: "13700000006");
            fx.Home(user);
            // Deal 4 is the lottery: submitting goes straight to the result page without a pay
            // step.
            string page = fx.Run("go /Page/Tuan/DPTuanInfoPage.xaml?id=4&type=deal", "tap btn_buy", "tap btn_Submit");
            Assert.Contains("== /Page/Tuan/DPPaymentResultPage.xaml", page);
            // The lottery number is read from the store, so the text check needs no fixed value.
            string no = (string)fx.Rows("lotteries", user).Single()["No"];
            Assert.Equal("参与成功！", fx.Get<TextBlock>("tb_title").Text);
            Assert.Equal("恭喜您成功参与本次抽奖活动！\n您的抽奖号是：" + no, fx.Get<TextBlock>("tb_content").Text);
            Assert.Equal(Visibility.Visible, fx.Get<Image>("img_succ").Visibility);
        }

        [Fact]
        public void ShowsTheCouponsOfAPaidOrderAndSendsOneToAPhone()
        {
            int user = fx.NewUser("deal", phone: "13700000007");
            fx.Home(user);
            fx.Run("tap ht_tuan", "select pvt_root 1");
            // With no paid order yet, the coupon tab shows its no-result hint.
            Assert.Equal(Visibility.Visible, fx.Get<TextBlock>("tb_NoResultCouponHint").Visibility);
            // The order BuyDealOne makes is unpaid, so it is marked paid in the store to create a
            // coupon.
            ApiServer.DealEndpoints.MarkPaid(fx.Store, BuyDealOne(user));

            // Home again, so the coupon list loads afresh with the paid order's coupon.
            fx.Home(user);
            string page = fx.Run("tap ht_tuan", "select pvt_root 1");
            string code = (string)fx.Rows("coupons", user).Single()["Code"]["Name"];
            Assert.Contains("Title=老弄堂4人套餐, Region=人民广场, Time=2030-06-30 到期", page);
            fx.Run("tap LB_CouponList 0");
            Assert.Equal(code, fx.Get<TextBlock>("tb_counponNumber").Text);
            // Seven digits are refused before any send.
            Assert.Equal("请输入正确的手机号！", fx.Shown("tap ptb_Number", "type ptb_Number 1390000", "appbar 发送"));
            Assert.Equal("团购券已通过短信发送到 13900000007", fx.Shown("type ptb_Number 13900000007", "appbar 发送"));
        }

        [Fact]
        public void MyOrdersShowUnpaidAndPaidAndPayingAgainStaysUnpaid()
        {
            int user = fx.NewUser("deal", phone: "13700000008");
            int id = BuyDealOne(user);
            // BuyDealOne leaves the app on the result page, so Home starts the list from a fresh
            // state.
            fx.Home(user);
            string page = fx.Run("tap ht_tuan", "select pvt_root 2");
            Assert.Contains("0: Title=老弄堂4人套餐, Photo=" + fx.Url + "deal/1.jpg, Price=￥198, ID=" + id, page);
            fx.Run("tap LB_OrderList 0");
            Assert.Equal("老弄堂4人套餐", fx.Get<TextBlock>("tb_title").Text);
            // When paying an existing order, the discount button is disabled and the full ￥198 is
            // due.
            Assert.False(fx.Get<Button>("bt_coupon").IsEnabled);
            Assert.Equal("￥198", fx.Get<TextBlock>("tb_payPrice").Text);
            fx.Run("tap bt_buy");
            Assert.Equal(Unpaid, fx.Get<TextBlock>("tb_title").Text);
            Assert.Equal(1, (int)fx.Find("orders", id)["Status"]);
            // 确定 returns to the list, which reloads.
            Assert.Contains("== /Page/Tuan/DPTuanListPage.xaml", fx.Run("appbar 确定"));

            // Marked paid while the list is open; selecting status index 1 reloads and shows it as
            // the only paid order.
            ApiServer.DealEndpoints.MarkPaid(fx.Store, id);
            fx.Run("select LP_OrderStatus 1");
            Assert.Single(fx.Items<object>("LB_OrderList"));
            fx.Run("tap LB_OrderList 0");
            Assert.Equal("老弄堂4人套餐", fx.Get<TextBlock>("tb_title").Text);
            Assert.Equal(id.ToString(), fx.Get<TextBlock>("tb_couponId").Text);
            Assert.Equal("已付款", fx.Get<TextBlock>("tb_StatusMemo").Text);
            Assert.Equal("198", fx.Get<TextBlock>("tb_price").Text);

            // Brought back tombstoned, the order page and the order form send the app home.
            string output = PhoneProcess.Run(fx.Url, PhoneFixture.NewFolder(), null, "select lls_CityList 0", "go /DPLoginSignupPage.xaml?page=login",
                "type tb_user " + (string)fx.Find("users", user)["Email"], "type pb_login 123456", "tap btn_login", "tap ht_tuan", "select pvt_root 2",
                "select LP_OrderStatus 1", "tap LB_OrderList 0", "leave", "return tombstoned",
                "go /Page/Tuan/DPTuanInfoPage.xaml?id=1&type=deal", "tap btn_buy", "leave", "return tombstoned", "quit");
            // Split('\n')[2] is the third line after the first "> return tombstoned" marker, where
            // the page the app lands on is printed; the next assertion does the same for the last
            // marker.
            Assert.StartsWith("== /DPMainPage.xaml", output.Substring(output.IndexOf("> return tombstoned")).Split('\n')[2]);
            Assert.StartsWith("== /DPMainPage.xaml", output.Substring(output.LastIndexOf("> return tombstoned")).Split('\n')[2]);
        }

        [Fact]
        public void AddressPageRefusesBadFieldsAndAShippedDealNeedsAnAddress()
        {
            int user = fx.NewUser("deal", phone: "13700000009");
            fx.Home(user);
            // Deal 3 ships, so it cannot be submitted without an address.
            Assert.Equal("请填写收获地址", fx.Shown("go /Page/Tuan/DPTuanInfoPage.xaml?id=3&type=deal", "tap btn_buy", "tap btn_Submit"));
            // The fields are checked in turn: receiver name, phone, detailed address, then
            // postcode.
            Assert.Equal("请填写收货人姓名", fx.Shown("tap btn_address", "appbar 确定"));
            Assert.Equal("请正确填写联系电话", fx.Shown("type ptb_Receiver 赵六", "type ptb_PhoneNo 021-123", "appbar 确定"));
            Assert.Equal("请填写详细地址", fx.Shown("type ptb_PhoneNo 13700000009", "appbar 确定"));
            // The postcode 20000 has five digits, so the confirm is refused and the app stays on
            // the address page.
            string page = fx.Run("type ptb_Address 南京东路1号", "type ptb_PostCode 20000", "appbar 确定");
            Assert.Equal("请正确填写6位邮政编码", MessageBox.Log.Last());
            Assert.Contains("== /Page/Tuan/DPEditAddressPage.xaml", page);
            // No address is kept while the confirm is refused.
            Assert.Null(App.curDelivery);
            // Back without confirming leaves the address unfilled.
            Assert.Equal("请填写收获地址", fx.Shown("back", "tap btn_Submit"));
            // None of the refused steps created an order row.
            Assert.Empty(fx.Rows("orders", user));
        }

        [Fact]
        public void DiscountPageRefusesABadCodeAndTakesASavedDiscount()
        {
            int user = fx.NewUser("deal", phone: "13700000010");
            // A saved discount for this user goes straight into the store, and NextId gives it a
            // fresh ID.
            lock (fx.Store.Lock)
            {
                fx.Store.Get("discounts").Add(new JsonObject { ["ID"] = fx.Store.NextId("discounts"), ["UserID"] = user, ["Title"] = "20元抵用券", ["Price"] = 20, ["Date"] = "2030-12-31T00:00:00", ["Code"] = "I9-20" });
            }
            fx.Home(user);
            // An empty code is refused, and an unknown code gets the same message.
            Assert.Equal("优惠码无效或已过期", fx.Shown("go /Page/Tuan/DPTuanInfoPage.xaml?id=1&type=deal", "tap btn_buy", "tap btn_Submit", "tap bt_coupon",
                "tap PhoneTextBox", "tap Button"));
            Assert.Equal("优惠码无效或已过期", fx.Shown("type PhoneTextBox NOPE", "tap Button"));
            // The one saved discount is the only child of sp_discount; tapping it leaves rb_coupon
            // unchecked.
            Assert.Single(fx.Get<StackPanel>("sp_discount").Children);
            fx.Run("tap sp_discount 0");
            Assert.False(fx.Get<DPRadioButton>("rb_coupon").IsChecked);
            fx.Run("tap Button");
            Assert.Equal("20元抵用券", fx.Get<Button>("bt_coupon").Content);
            // 178 = 198 - 20.
            Assert.Equal("￥178", fx.Get<TextBlock>("tb_payPrice").Text);
            fx.Run("tap bt_buy");
            // The order's Price is the discount's 20.
            Assert.Equal(20m, (decimal)fx.Rows("orders", user).Single()["Price"]);
        }

        [Fact]
        public void ASoldOutOptionCannotBeChosen()
        {
            // No order is placed, so the test needs no user of its own.
            fx.Home(1);
            string page = fx.Run("go /Page/Tuan/DPTuanInfoPage.xaml?id=2&type=deal", "tap btn_buy");
            // Option 1 is marked sold out in the print; tapping it leaves the app on the select
            // page.
            Assert.Contains("1: \"单人下午茶\" | \"¥32\" | \"卖光了\"", page);
            Assert.Contains("== /Page/Tuan/DPDealSelectPage.xaml", fx.Run("tap lb_DealSelect 1"));
            // Left for the background before the sale terms arrive (the server holds its answer
            // meanwhile): they come on the way back.
            UIElement options = fx.Get<UIElement>("lb_DealSelect");
            object first = fx.Items<object>("lb_DealSelect")[0];
            // While the lock is held, option 0 is selected and the app leaves, is deactivated,
            // reactivated with RaiseActivated(true) and returns, all before the sale terms can be
            // answered.
            fx.Phone.Do(delegate
            {
                lock (fx.Store.Lock)
                {
                    PhoneInput.Select(options, first);
                    fx.Phone.Frame.LeaveApp();
                    PhoneApplicationService.Current.RaiseDeactivated();
                    PhoneApplicationService.Current.RaiseActivated(true);
                    fx.Phone.Frame.ReturnToApp();
                }
            });
            Assert.Contains("== /Page/Tuan/DPSubmitOrderPage.xaml", fx.Run("print"));
            // ¥59 is option 0's unit price, shown on the order form after the return.
            Assert.Equal("¥59", fx.Get<TextBlock>("tb_UtilPrice").Text);
        }

        [Fact]
        public void AnOptionOfAnotherTypeIsBoughtAsItsDeal()
        {
            // Deal 1 copied (in no city's list) with its one option typed 2: the page goes by the deal's type 1.
            int user = fx.NewUser("deal", phone: "13700000011");
            int deal;
            lock (fx.Store.Lock)
            {
                // DeepClone, so the copy's option list can change without touching deal 1.
                JsonObject row = (JsonObject)fx.Store.Find("deals", 1).DeepClone();
                deal = fx.Store.NextId("deals");
                row["ID"] = deal;
                row["CityID"] = 0;
                row["DealSelectList"][0]["DealType"] = 2;
                fx.Store.Get("deals").Add(row);
            }
            fx.Home(user);
            fx.Run("go /Page/Tuan/DPTuanInfoPage.xaml?id=" + deal + "&type=deal", "tap btn_buy");
            // Neither the address section nor, on the confirm page, the delivery section appears.
            Assert.Equal(Visibility.Collapsed, fx.Get<StackPanel>("sp_Address").Visibility);
            Assert.Contains("== /Page/Tuan/DPConfirmOrderPage.xaml", fx.Run("tap btn_Submit"));
            Assert.Equal(Visibility.Collapsed, fx.Get<StackPanel>("sp_delivery").Visibility);
        }

        // Buys deal 1 once through the app (the pay page answers unpaid); the new order's id.
        private int BuyDealOne(int user)
        {
            // Starts from Home, so it can be called whatever page the app is on.
            fx.Home(user);
            fx.Run("go /Page/Tuan/DPTuanInfoPage.xaml?id=1&type=deal", "tap btn_buy", "tap btn_Submit", "tap bt_buy");
            Assert.Equal(Unpaid, fx.Get<TextBlock>("tb_title").Text);
            // Picks the user's single Status 1 order; Single fails if the user already had another
            // unpaid order.
            return (int)fx.Rows("orders", user).Single(o => (int)o["Status"] == 1)["ID"];
        }

        private string SentCode(int user)
        {
            // Single: callers request exactly one code per user before reading it.
            return (string)fx.Rows("smscodes", user).Single()["Code"];
        }
    }
}
