/*
 * Shows one group-buy deal or one bought coupon in a pivot, with tabs for deal details, the
 * coupon, the shops that accept it and extra info. OnNavigatedTo reads the id and type from the
 * query string and removes the pivot item that does not apply. Each tab loads on its first
 * selection, guarded by a per-tab loaded flag. ShowDeal or ShowCoupon stores the deal's shop ids
 * and App.curDeal, which the shop tab, the extra-info tab and the buy button read later. Network
 * tasks report back through callbacks that check for cancellation, then post their UI updates to
 * the Dispatcher.
 */
using Microsoft.Phone.Controls;
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using Lantero.Mobile.WindowsPhone.Page;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Microsoft.Phone.Shell;
using System.Windows.Input;
using Point = Lantero.Mobile.WindowsPhone.WPLib.Entity.Point;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPTuanInfoPage : DPPageBase
    {
        public DPTuanInfoPage()
        {
            InitializeComponent();
            // Both lists bind to app-wide view models rather than page-owned ones, so their
            // contents outlive a single page instance and must be cleared explicitly.
            this.lb_shoplist.DataContext = App.ShopListView;
            this.lb_couponlist.DataContext = App.DealInfoList;
        }

        # region Task
        /// <summary>
        /// Task instances are kept in fields so OnNavigatedFrom can cancel them, and so Success can
        /// check whether the send task was cancelled.
        /// </summary>
        private APIShopListTask shopListTask;
        private APIDealTask dealTask;
        private APISendGrouponTask sgTask;
        private VMDealItem dealItem;
        private VMShopItem shopLastItem;
        #endregion

        /// <summary>
        /// Coupon id from ShowCoupon, passed to the send-coupon request.
        /// </summary>
        private int couponid;
        /// <summary>
        /// Shop id string taken from the loaded deal; it stays empty until ShowDeal or ShowCoupon
        /// has run, and InitShopList treats empty as no shops.
        /// </summary>
        private string shopIDs;
        private int dealId = -1;
        private int id;
        private Point curPoint;
        /// <summary>
        /// Index of the selected tab: 0 details, 1 coupon, 2 shops, 3 extra info, in the order of
        /// the cases in pvt_root_SelectionChanged.
        /// </summary>
        private int tag;
        private int shopStartindex;
        private int moreStartindex;
        private bool isEndShop, isEndMore;
        /// <summary>
        /// Per-tab flags so each tab fetches or builds its content only once per page instance;
        /// OnRemovedFromJournal resets them.
        /// </summary>
        private bool dealPageLoaded, couponPageLoaded, shopPageLoaded, morePageLoaded;

        # region Event Handler
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            ApplicationBar.IsVisible = false;
            // The flag is reset before the check below, so every fresh (New) navigation with type
            // "deal" fetches the deal again, while Back navigation keeps what is shown.
            this.dealPageLoaded = false;
            // The id is required; without it the page asks to go back.
            if (NavigationContext.QueryString.Keys.Contains("id"))
                this.id = NavigationContext.QueryString["id"].ToInteger();
            else NavigationService.GoBack();
            if (NavigationContext.QueryString.Keys.Contains("type"))
            {
                if (NavigationContext.QueryString["type"] == "deal")
                {
                    if (!dealPageLoaded && e.NavigationMode == NavigationMode.New)
                    {
                        StartDealTask();
                        tag = 0;

                        App.TrackEvent("Groupon", "Groupon_tab_detail");
                    }

                    // A deal view has no coupon, so the coupon tab is removed; a coupon view
                    // likewise drops the deal tab below.
                    this.pvt_root.Items.Remove(this.pi_coupon);
                }

                else if (NavigationContext.QueryString["type"] == "coupon")
                {
                    this.pvt_root.Items.Remove(this.pi_deal);


                }
            }

            // Clearing selection lets the user tap the same shop again after coming back, since
            // ListBox raises SelectionChanged only when the selection actually changes.
            this.lb_couponlist.SelectedItem = null;
            this.lb_shoplist.SelectedItem = null;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            this.PB_Initial.IsIndeterminate = false;
            HideLoading();
            // Pending requests are cancelled so their callbacks, which check isCancled, do not
            // touch a page that is no longer shown.
            if (dealTask != null)
            {
                dealTask.Cancel();
                dealTask = null;
            }
            if (shopListTask != null)
            {
                shopListTask.Cancel();
                shopListTask = null;
            }
        }

        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            this.dealPageLoaded = false;
            this.couponPageLoaded = false;
            this.shopPageLoaded = false;
            this.morePageLoaded = false;
            // The extra-info tab checks App.DealInfoList.IsDataLoaded instead of a page flag, so
            // the shared list must be cleared here or the next deal would show stale data.
            App.DealInfoList.ClearData();
        }

        private void pvt_root_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PivotItem pi = (sender as Pivot).SelectedItem as PivotItem;
            // Tabs are told apart by their header text; any header not listed falls into the
            // default case together with the first one and loads the deal details.
            switch (pi.Header as string)
            {
                case "详情":
                default:
                    if (!dealPageLoaded)
                        StartDealTask();
                    tag = 0;

                    App.TrackEvent("Groupon", "Groupon_tab_detail");

                    break;
                case "团购券":
                    // ShowCoupon is called directly with no sender: it builds the tab
                    // synchronously from App.curCoupon, which must already be set.
                    if (!couponPageLoaded)
                        ShowCoupon(this, null);
                    tag = 1;
                    break;
                case "商户":
                    if (!shopPageLoaded)
                        InitShopList();
                    tag = 2;

                    App.TrackEvent("Groupon", "Groupon_tab_shop");

                    break;
                case "更多":
                    if (!App.DealInfoList.IsDataLoaded)
                    {
                        // Extra info comes from App.curDeal, set by ShowDeal or ShowCoupon; if
                        // neither has run yet or the deal has no detail items, the no-result hint
                        // is shown instead.
                        if (App.curDeal != null && App.curDeal.DetailInfo != null && App.curDeal.DetailInfo.Count > 0)
                            App.DealInfoList.LoadData(App.curDeal.DetailInfo);
                        else
                            tb_NoResultMoreHint.Visibility = System.Windows.Visibility.Visible;
                    }

                    App.TrackEvent("Groupon", "Groupon_tab_more");

                    tag = 3;
                    break;
            }
        }

        /// <summary>
        /// Retry callback from a network task; it may run off the UI thread, so the hint change is
        /// posted to the Dispatcher.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(delegate()
            {
                ShowLoading("超时重试");
            });
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            // Failures of a task cancelled by OnNavigatedFrom are ignored so no message box
            // appears after leaving the page.
            NetworkService task = sender as NetworkService;
            if (task.isCancled)
                return;

            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(delegate()
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                this.HideLoading();
            });

        }
        #endregion

        #region Methods

        /// <summary>
        /// IsBusy together with the indeterminate progress bar marks the page as loading;
        /// HideLoading undoes all three settings.
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
            this.IsBusy = true;
            this.PB_Initial.IsIndeterminate = true;
            this.tb_loadHint.Text = hint;
            this.tb_loadHint.Visibility = System.Windows.Visibility.Visible;
        }

        private void HideLoading()
        {
            this.tb_loadHint.Visibility = System.Windows.Visibility.Collapsed;
            this.PB_Initial.IsIndeterminate = false;
            this.IsBusy = false;
        }

        private void appbar_refresh_Click(object sender, EventArgs e)
        {
        }

        # region 团购详情
        /// <summary>
        /// Completion callback of APIDealTask. It stores the deal in App.curDeal at once, then
        /// builds the details tab on the UI thread and sets dealPageLoaded when finished.
        /// </summary>
        private void ShowDeal(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;

            Deal deal = e.msg as Deal;
            App.curDeal = deal;
            Dispatcher.BeginInvoke(delegate()
            {
                // Keeping the shop ids and deal id lets the shop tab and other actions work
                // without fetching the deal again.
                shopIDs = deal.ShopIDs;
                dealId = deal.DealID;

                #region 设置 购买信息

                // Remaining time until deal.Time. Negative hours or minutes are clamped to 0; if
                // the deal time is past, Days is negative and Time stays null.
                TimeSpan ts = deal.Time - DateTime.Now;
                int hour = 0, minute = 0;
                if (ts.Hours > 0)
                    hour = ts.Hours;
                if (ts.Minutes > 0)
                    minute = ts.Minutes;
                string Time = null;
                // Example: 1 day 5 h 30 min left gives Days 1 and the days/hours/minutes format; 0
                // days 2 h 15 min gives the hours/minutes format; 3 days or more gives the fixed
                // text.
                if (ts.Days >= 3)
                    Time = "剩余3天以上";
                else if (ts.Days > 0)
                    Time = string.Format("剩余:{0}天{1}小时{2}分", ts.Days, hour, minute);
                else if (ts.Days == 0)
                    Time = string.Format("剩余:{0}小时{1}分", hour, minute);
                // With a day or more left, or after the deal time, the price is shown large (48).
                // Under a day, the countdown replaces the price: size 36 with the count hidden
                // when RemainCount is 0, otherwise size 18 with the remaining count shown.
                if (ts.Days >= 1 || ts.Days < 0)
                {
                    this.tb_price.Text = "￥" + deal.Price.ToString();
                    this.tb_originalPrice.Text = "价值￥" + deal.OriginalPrice.ToString();
                    this.tb_originalPrice.Visibility = System.Windows.Visibility.Collapsed;
                    this.tb_price.FontSize = 48;
                    this.tb_price.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                }
                else if (deal.RemainCount == 0)
                {
                    this.tb_price.Text = string.Format("剩余:{0}小时{1}分", hour, minute);
                    this.tb_originalPrice.Text = "仅剩" + deal.RemainCount.ToString() + "个购买名额";
                    this.tb_originalPrice.Visibility = System.Windows.Visibility.Collapsed;
                    this.tb_price.FontSize = 36;
                    this.tb_price.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                }
                else
                {
                    this.tb_price.Text = string.Format("剩余:{0}小时{1}分", hour, minute);
                    this.tb_originalPrice.Text = "仅剩" + deal.RemainCount.ToString() + "个购买名额";
                    this.tb_originalPrice.Visibility = System.Windows.Visibility.Visible;
                    this.tb_price.FontSize = 18;
                }

                // Only status codes 2, 8 and 16 change the buy button: each one greys it with the
                // BtnBackGroundColor resource and makes it ignore taps. Any other status leaves
                // the button as it is.
                switch (deal.Status)
                {
                    case 2:
                        // The button's existing SolidColorBrush object is recoloured in place and
                        // reassigned, not replaced.
                        SolidColorBrush brush1 = btn_buy.Background as SolidColorBrush;
                        brush1.Color = (Color)(this.Resources["BtnBackGroundColor"]);
                        btn_buy.Background = brush1;
                        btn_buy.Content = "卖光了";
                        btn_buy.IsHitTestVisible = false;
                        break;
                    case 8:
                        SolidColorBrush brush2 = btn_buy.Background as SolidColorBrush;
                        brush2.Color = (Color)(this.Resources["BtnBackGroundColor"]);
                        btn_buy.Background = brush2;
                        btn_buy.Content = "抢购";
                        btn_buy.IsHitTestVisible = false;
                        break;
                    case 16:
                        SolidColorBrush brush3 = btn_buy.Background as SolidColorBrush;
                        brush3.Color = (Color)(this.Resources["BtnBackGroundColor"]);
                        btn_buy.Background = brush3;
                        btn_buy.Content = "即将开始";
                        btn_buy.IsHitTestVisible = false;
                        // For this status the start time replaces whatever price or countdown text
                        // was set above.
                        Time = string.Format("开始时间:{0}", deal.Time.ToString("yyyy-MM-dd HH:mm"));
                        this.tb_price.Text = Time;
                        this.tb_price.VerticalAlignment = System.Windows.VerticalAlignment.Center; ;
                        this.tb_originalPrice.Text = "";
                        this.tb_originalPrice.Visibility = System.Windows.Visibility.Collapsed;
                        this.tb_price.FontSize = 24;
                        break;
                }
                #endregion

                // The view model reuses the Time text computed above; the region name, when
                // present, is put in brackets before the short title.
                VMDealItem item = new VMDealItem()
                {
                    Title = deal.Title,
                    ShortTitle = (string.IsNullOrEmpty(deal.RegionName) ? deal.ShortTitle : "[" + deal.RegionName + "] " + deal.ShortTitle),
                    ID = deal.ID,
                    Region = deal.RegionName,
                    Price = "￥" + deal.Price.ToString(),
                    OriginalPrice = "价值￥" + deal.OriginalPrice.ToString(),
                    BigPhoto = deal.BigPhoto,
                    Count = string.Format(deal.RemainCount > 0 ? "{0}人购买,仅剩{1}个名额" : "{0}人购买", deal.Count, deal.RemainCount),
                    RemainCount = deal.RemainCount.ToString(),
                    Time = Time
                };
                this.pi_deal.DataContext = item;

                #region 团购详情
                // Both halves are cleared first because ShowDeal runs again on each fresh
                // navigation and would otherwise append duplicate lines.
                tb_dealInfo.Inlines.Clear();
                tb_dealInfo_Copy.Inlines.Clear();
                for (int i = 0; i < deal.Extra.Count; i++)
                {

                    if (deal.Extra[i].ID == "团购详情")
                    {
                        this.tb_dealInfoTitle.Text = "团购详情";
                        string[] splitDesc = deal.Extra[i].Name.Split('\n');
                        for (int j = 0; j < splitDesc.Length; j++)
                        {
                            string value = splitDesc[j];
                            if (j < splitDesc.Length / 2)
                            {
                                tb_dealInfo.Inlines.Add(new Run()
                                {
                                    Text = value
                                });
                                tb_dealInfo.Inlines.Add(new LineBreak());
                            }
                            else
                            {
                                tb_dealInfo_Copy.Inlines.Add(new Run()
                                {
                                    Text = value
                                });
                                tb_dealInfo_Copy.Inlines.Add(new LineBreak());
                            }

                        }
                        this.sp_dealInfo.Visibility = System.Windows.Visibility.Visible;
                    }
                    else if (deal.Extra[i].ID == "特别提示")
                    {
                        // The special-tips extra item is shown as one unsplit text block.
                        this.tb_specialTitle.Text = "特别提示";
                        this.tb_specialTips.Text = deal.Extra[i].Name;
                        this.sp_special.Visibility = System.Windows.Visibility.Visible;
                    }
                }
                #endregion
                this.pvt_root.Title = deal.ShortTitle;
                #region 联系本美
                this.sp_telephone.Visibility = System.Windows.Visibility.Visible;
                #endregion

                this.grid_dealInfo.Visibility = System.Windows.Visibility.Visible;
                this.grid_buy.Visibility = System.Windows.Visibility.Visible;


                dealPageLoaded = true;
                HideLoading();
            });
        }

        private void btn_tel_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            string number = "4000000000";
            Microsoft.Phone.Tasks.PhoneCallTask phoneCallTask = new Microsoft.Phone.Tasks.PhoneCallTask();
            phoneCallTask.DisplayName = "";
            phoneCallTask.PhoneNumber = number;
            phoneCallTask.Show();
        }

        /// <summary>
        /// Starts a fresh deal request, replacing any earlier task object. The user token is sent
        /// when someone is logged in, otherwise null.
        /// </summary>
        private void StartDealTask()
        {
            ShowLoading("载入中");
            this.dealTask = new APIDealTask()
            {
                Completed = ShowDeal,
                Retring = TaskRetring,
                Page = this,
                Failed = TaskFailed
            };
            this.dealTask.getDeal(this.id, App.CurCity.ID, App.CurUser != null ? App.CurUser.Token : null);
        }
        # endregion

        # region 团购券

        /// <summary>
        /// Builds the coupon tab from App.curCoupon and its related deal, and also sets App.curDeal
        /// and shopIDs, so the shop and extra-info tabs work in coupon mode without a deal request.
        /// </summary>
        private void ShowCoupon(object sender, objEventArgs e)
        {
            Coupon coupon = App.curCoupon;
            Deal deal = coupon.RelativeDeal;

            App.curDeal = deal;
            this.shopIDs = deal.ShopIDs;
            this.dealId = deal.DealID;
            this.couponid = coupon.ID;
            this.tb_couponTitle.Text = coupon.Title;
            // The code text is set only when both the code and its name exist.
            if (coupon.Code != null && coupon.Code.Name != null)
                this.tb_counponNumber.Text = coupon.Code.Name;
            if (coupon.IsUsed)
            {
                this.ptb_Number.Visibility = System.Windows.Visibility.Collapsed;
                this.tb_couponTime.Text = coupon.Date.ToString("yyyy-MM-dd") + " 使用";
                this.tb_couponStatus.Text = "团购券已被使用";
                this.grid_couponStatus.Visibility = System.Windows.Visibility.Visible;
                // The buy button's background brush object is recoloured and reused as the coupon
                // number's text colour, so both then refer to the same brush instance.
                SolidColorBrush brush = btn_buy.Background as SolidColorBrush;
                brush.Color = (Color)(this.Resources["BtnBackGroundColor"]);
                this.tb_counponNumber.Foreground = brush;
            }
            else if (coupon.IsExpired)
            {
                this.ptb_Number.Visibility = System.Windows.Visibility.Collapsed;
                this.tb_couponTime.Text = coupon.Date.ToString("yyyy-MM-dd") + " 过期";
                this.tb_couponStatus.Text = "团购券已过期";
                this.grid_couponStatus.Visibility = System.Windows.Visibility.Visible;
                SolidColorBrush brush = btn_buy.Background as SolidColorBrush;
                brush.Color = (Color)(this.Resources["BtnBackGroundColor"]);
                this.tb_counponNumber.Foreground = brush;
            }
            else
            {
                // A usable coupon shows the phone number box for sending it; used and expired
                // coupons hide it and show the status panel.
                this.ptb_Number.Visibility = System.Windows.Visibility.Visible;
                this.tb_couponStatus.Visibility = System.Windows.Visibility.Collapsed;
                this.tb_couponTime.Text = coupon.Date.ToString("yyyy-MM-dd") + " 过期";
            }
            for (int i = 0; i < deal.Extra.Count; i++)
            {
                if (deal.Extra[i].ID == "团购详情")
                {
                    this.sp_couponExtra.Visibility = System.Windows.Visibility.Visible;
                    this.tb_couponInfo.Text = deal.Extra[i].Name;
                }
            }
            this.pvt_root.Title = deal.ShortTitle;

            this.couponPageLoaded = true;
        }
        #endregion

        #region 发送团购券 Success

        /// <summary>
        /// Completion callback of the send-coupon request; it checks the sgTask field rather than
        /// the sender before showing the server's message.
        /// </summary>
        private void Success(object sender, objEventArgs e)
        {
            if (sgTask.isCancled)
                return;

            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(delegate()
            {
                this.HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                // Focus moves back to the page, which takes it away from the number box; its
                // LostFocus handler then hides the application bar.
                this.Focus();
            });
        }

        private void appbar_Send_button_Click(object sender, EventArgs e)
        {
            string Number = this.ptb_Number.Text;
            if (App.IsValidCellNo(Number))
            {
                // A new GUID is created for each send and passed along with the request.
                string ids = Guid.NewGuid().ToString();
                this.ShowLoading("载入中");
                this.sgTask = new APISendGrouponTask()
                {
                    Completed = Success,
                    Failed = TaskFailed,
                    retryType = RetryType.ByNoResponse
                };
                // App.CurUser is read without a null check here, so a logged-in user is assumed
                // when this is called.
                this.sgTask.SendGroupon(this.couponid, App.CurUser.Token, Number, ids);
            }
            else
                MessageBox.Show("请输入正确的手机号！");
        }

        private void ptb_Number_LostFocus(object sender, RoutedEventArgs e)
        {
            // The application bar is hidden on navigation and shown only while the phone number
            // box has focus.
            this.ApplicationBar.IsVisible = false;
        }

        private void ptb_Number_GotFocus(object sender, RoutedEventArgs e)
        {
            this.ApplicationBar.IsVisible = true;
        }

        #endregion

        #region 团购通用商户
        /// <summary>
        /// Starts the shop list from the first page: nextStartIndex is reset to 0 and the shared
        /// view cleared before the request, which ShowShopList uses to tell a first page from a
        /// later one.
        /// </summary>
        private void InitShopList()
        {
            if (!string.IsNullOrEmpty(this.shopIDs))
            {
                ShowLoading("载入中");
                this.nextStartIndex = 0;
                App.ShopListView.ClearData();
                this.shopTask();
            }
            else
            {
                this.nextStartIndex = 0;
                App.ShopListView.ClearData();
                this.tb_NoResultShopHint.Visibility = System.Windows.Visibility.Visible;
                this.HideLoading();
            }
        }
        private void ShowShopList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            ShopList list = e.msg as ShopList;
            Dispatcher.BeginInvoke(delegate()
            {
                // On the first page the app-wide shop list is replaced and the empty hint toggled;
                // later pages are appended.
                if (this.nextStartIndex == 0)
                {
                    if (list.List.Count > 0)
                    {
                        this.tb_NoResultShopHint.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    else
                    {
                        this.tb_NoResultShopHint.Visibility = System.Windows.Visibility.Visible;
                    }
                    App.ShopList = list.List;
                }
                else
                    App.ShopList.AddRange(list.List);
                // The server's next index and end flag are stored for requesting further pages.
                this.nextStartIndex = list.NextStartIndex;
                this.IsEnd = list.IsEnd;

                // Distances are computed from the offset coordinates; if no location exists,
                // curPoint keeps whatever value it already held.
                if (App.CurLocation != null)
                    curPoint = new Point(App.CurLocation.OffsetLat, App.CurLocation.OffsetLng);

                // Only the newly received page is passed to the view model, which is cleared only
                // in InitShopList.
                App.ShopListView.LoadData(list.List, curPoint);
                this.HideLoading();
                this.shopPageLoaded = true;
                // Scrolls back to shopLastItem when one is set.
                if (shopLastItem != null)
                {
                    lb_shoplist.ScrollIntoView(shopLastItem);
                }

            });
        }

        private void ScrollViewer_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
        }

        private void LB_ShopList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Clearing the selection in OnNavigatedTo also raises this event with no added items;
            // the check keeps that from navigating.
            if (e.AddedItems.Count > 0)
            {
                VMShopItem item = (VMShopItem)(sender as ListBox).SelectedItem;

                string url = "/DPShopInfoPage.xaml?id={0}&pid=0";
                url = string.Format(url, item.CID);
                this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
            }
        }
        private void shopTask()
        {

            this.shopListTask = new APIShopListTask()
            {
                Completed = ShowShopList,
                Retring = TaskRetring,
                Page = this,
                Failed = TaskFailed
            };
            // The request sends the raw latitude and longitude, or 0 for both when no location is
            // known, whereas display distances use the offset values.
            this.shopListTask.getShopList(this.shopIDs, nextStartIndex, App.CurLocation != null ? App.CurLocation.Lat : 0, App.CurLocation != null ? App.CurLocation.Lng : 0, null);
        }


        #endregion

        private void appbar_refresh_button_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// App.curDeal must be set, which ShowDeal or ShowCoupon does. With no purchase options
        /// nothing happens; with several the user picks one on the select page; with exactly one it
        /// is stored in App.curDealSelect and the order page opens directly, after login if needed.
        /// </summary>
        private void btn_buy_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (App.curDeal.DealSelectList != null && App.curDeal.DealSelectList.Count > 0)
            {
                App.TrackEvent("Groupon", "Groupon_buy");

                string url = null;
                if (App.curDeal.DealSelectList.Count > 1)
                {
                    url = string.Format("/Page/Tuan/DPDealSelectPage.xaml");
                }
                else
                {
                    App.curDealSelect = App.curDeal.DealSelectList[0];
                    url = string.Format("/Page/Tuan/DPSubmitOrderPage.xaml");
                }
                App.NavigateAfterLogin(new Uri(url, UriKind.Relative), this);
            }
        }
        # endregion
    }
}
