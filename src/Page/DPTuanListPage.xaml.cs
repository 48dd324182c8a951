/*
 * Pages through three lists on one pivot page: deals, the user's coupons and the user's orders.
 * Each list has its own API task and a view model held on App. Every tab follows the same cycle: a
 * trigger (first visit, filter change, refresh or scrolling to the bottom) resets or keeps a start
 * index, and the matching task method cancels any running request and starts a new one. The
 * matching Show*List callback then posts to the UI thread, replaces or appends the App-level list,
 * stores the next start index and end flag, and marks the tab loaded. ShowLoading and HideLoading
 * bracket each request through IsBusy, which also blocks further bottom-of-list loads, and leaving
 * the page cancels all three tasks and detaches the location handler added on arrival.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib;
using Point = Lantero.Mobile.WindowsPhone.WPLib.Entity.Point;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPTuanListPage : DPPageBase
    {
        /// <summary>
        /// Point used for deal distances; null until a location change arrives or a deal reply is
        /// shown while App.CurLocation is set, and passed on as is to the distance methods.
        /// </summary>
        Point curPoint = null;

        /// <summary>
        /// Holds the Revision of the most recently shown deal reply.
        /// </summary>
        int revision;

        /// <summary>
        /// Offset sent with the next request for each tab; 0 means the next reply replaces the
        /// list, any other value means it is appended, and every reply overwrites it with its
        /// NextStartIndex.
        /// </summary>
        int startindexDeal;
        int startindexCoupon;
        int startindexOrder;

        /// <summary>
        /// Copied from each reply's IsEnd; while true the bottom-of-list handler for that tab
        /// starts no request.
        /// </summary>
        bool isEndDeal;
        bool isEndCoupon;
        bool isEndOrder;
        /// <summary>
        /// False means the next visit to that tab refetches from the start; the flags also mute the
        /// filter pickers' handlers, so filling a picker in code does not start a second request.
        /// </summary>
        bool dealPageLoaded;
        bool couponPageLoaded;
        bool orderPageLoaded;

        /// <summary>
        /// Deal filters sent to getPageDealList; 0 for regionFilter or categoryFilter matches the
        /// "all" entry that ShowDealList puts at index 0 of each picker, and parentRegionId is
        /// copied from the chosen region.
        /// </summary>
        int regionFilter;
        int categoryFilter;
        int parentRegionId;
        /// <summary>
        /// Start at 1; for coupons and orders this is the ID of the first entry in each status
        /// picker.
        /// </summary>
        int sortFilter = 1;
        int couponFilter = 1;
        int orderFilter = 1;

        /// <summary>
        /// When set, the matching list box is scrolled to this item after each load.
        /// </summary>
        VMDealItem LastItemDeal;
        VMCouponItem LastItemCoupon;
        VMOrderItem LastItemOrder;

        /// <summary>
        /// Request in flight for each tab, or null; kept so a newer request or leaving the page can
        /// cancel it.
        /// </summary>
        APIDealListTask dlTask;
        APICouponListTask clTask;
        APIOrderListTask olTask;

        /// <summary>
        /// 0-deal 1-coupon 2-order
        /// </summary>
        int tag;

        /// <summary>
        /// Binds each list box to its App-level view model and fills the coupon and order status
        /// pickers with fixed ID/name pairs. The chosen pair's ID, converted to an integer, is sent
        /// as couponFilter or orderFilter.
        /// </summary>
        public DPTuanListPage()
        {
            InitializeComponent();

            #region Data

            LB_DealList.DataContext = App.DealListView;
            LB_CouponList.DataContext = App.CouponListView;
            LB_OrderList.DataContext = App.OrderListView;

            // Coupon status IDs are 1, 2 and 4, not a consecutive run; whatever ID is picked is
            // sent unchanged.
            List<Pair> CouponStatus = new List<Pair>();
            CouponStatus.Add(new Pair() { ID = "1", Name ="未使用" });
            CouponStatus.Add(new Pair() { ID = "2", Name ="已使用" });
            CouponStatus.Add(new Pair() { ID = "4", Name = "已过期" });

            LP_CouponStatus.ItemsSource = CouponStatus;

            List<Pair> OrderStatus = new List<Pair>();
            OrderStatus.Add(new Pair() { ID = "1", Name = "未付款" });
            OrderStatus.Add(new Pair() { ID = "2", Name = "已付款" });

            LP_OrderStatus.ItemsSource = OrderStatus;

            #endregion
            
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Coming back, a logged-out user is moved to the deal tab, which needs no login; a
            // logged-in user gets the current tab refreshed with this page as sender, so coupons
            // or orders reload but deals do not.
            if (e.NavigationMode == NavigationMode.Back)
            {
                if (!App.IsUserLogin)
                {
                    pvt_root.SelectedItem = pi_deal;
                }
                else
                    appbar_refresh_Click(this, null);
            }

            // On a new navigation the "item" query value picks the tab; unknown values fall back
            // to deals and a missing key leaves the pivot's default.
            if (e.NavigationMode == NavigationMode.New)
            {
                if (NavigationContext.QueryString.Keys.Contains("item"))
                {
                    string item = NavigationContext.QueryString["item"];
                    switch (item)
                    {
                        case "deal":
                            pvt_root.SelectedItem = pi_deal;
                            break;
                        case "coupon":
                            pvt_root.SelectedItem = pi_coupon;
                            break;
                        case "order":
                            pvt_root.SelectedItem = pi_order;
                            break;
                        default:
                            pvt_root.SelectedItem = pi_deal;
                            break;
                    }
                }
            }

            // Clearing the selections lets the same item be tapped again after returning, since
            // the list handlers act only on added items.
            LB_DealList.SelectedItem = null;
            LB_CouponList.SelectedItem = null;
            LB_OrderList.SelectedItem = null;

            // Attached on every arrival and detached in OnNavigatedFrom, so the handler is
            // registered once per visit.
            App.onLocationChanged += CalculateDistances;
        }

        /// <summary>
        /// Stops the busy indicator and cancels all three requests; nulling the fields lets the
        /// task methods start fresh on return, and the callbacks of cancelled tasks bail out
        /// through isCancled.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            PB_Initial.IsIndeterminate = false;
            HideLoading();

            if (dlTask != null)
            {
                dlTask.Cancel();
                dlTask = null;
            }
            if (clTask != null)
            {
                clTask.Cancel();
                clTask = null;
            }
            if (olTask != null)
            {
                olTask.Cancel();
                olTask = null;
            }

            App.onLocationChanged -= CalculateDistances;
        }

        /// <summary>
        /// Runs on each location change: rebuilds curPoint from App.CurLocation and recomputes the
        /// distance of every deal in App.DealList, skipping the list when it is null.
        /// </summary>
        protected void CalculateDistances(object sender, objEventArgs e)
        {
            Location curlocation = App.CurLocation;

            curPoint = new Point(curlocation.Lat, curlocation.Lng);

            
            if (App.DealList != null)
                App.DealList.ForEach((Deal d) =>
                {
                    d.CalculateDistance(curPoint);
                });
           
        }

        /// <summary>
        /// Once the page leaves the journal, clearing the loaded flags makes the next selection of
        /// each tab refetch from index 0.
        /// </summary>
        protected override void OnRemovedFromJournal(System.Windows.Navigation.JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            dealPageLoaded = false;
            couponPageLoaded = false;
            orderPageLoaded = false;

        }
        /// <summary>
        /// Picks the tab by its header text and sets tag for appbar_refresh_Click; a tab fetches
        /// only when its loaded flag is false. For the coupon and order tabs a logged-out user is
        /// sent to the login page before anything loads, but tag has already changed.
        /// </summary>
        private void pvt_root_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PivotItem item = (sender as Pivot).SelectedItem as PivotItem;
            
            switch (item.Header as string)
            {
                case "今日团购":

                    // tag 0 is deals, 1 coupons and 2 orders, matching the cases in
                    // appbar_refresh_Click.
                    tag = 0;
                    if (!dealPageLoaded)
                    {//第一次转到此页，规定

                        startindexDeal = 0;
                        App.DealListView.ClearData();
                        dealTask();
                    }

                    App.TrackEvent("Groupon", "Groupon_today");
                    break;
                case "我的团购券":
                    tag = 1;

                    if (!App.IsUserLogin)
                    {// 倒退时再次触发
                        string page = "/DPLoginSignupPage.xaml?page=login";
                        NavigationService.Navigate(new Uri(page, UriKind.Relative));
                        return;
                    }
                    if (!couponPageLoaded)
                    {
                        startindexCoupon = 0;
                        App.CouponListView.ClearData();
                        couponTask();
                    }

                    App.TrackEvent("Groupon", "Groupon_mytuan");
                    break;
                case "我的订单":
                    tag = 2;
                    if (!App.IsUserLogin)
                    {// 倒退时再次触发
                        string page = "/DPLoginSignupPage.xaml?page=login";
                        NavigationService.Navigate(new Uri(page, UriKind.Relative));
                        return;
                    }
                    if (!orderPageLoaded)
                    {
                        startindexOrder = 0;
                        App.OrderListView.ClearData();
                        orderTask();
                    }

                    App.TrackEvent("Groupon", "Groupon_mydeal");
                    break;
            }
        }

        /// <summary>
        /// Returns o as a DealList, or null when o is any other type.
        /// </summary>
        private object MergeDealList(object o)
        {
            return o as DealList;
        }

        /// <summary>
        /// Completion callback for dlTask. Replies from cancelled tasks are dropped, and all
        /// control updates are posted through Dispatcher.BeginInvoke.
        /// </summary>
        private void ShowDealList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            DealList dealList = e.msg as DealList;

            // Distances are computed with curPoint as it stands when the reply arrives; curPoint
            // may be replaced further down before the view model is loaded.
            dealList.CalculateDistances(curPoint);

            Dispatcher.BeginInvoke(() =>
                {
                    // Cleared during the rebuild so the LP_Region, LP_Category and LP_Sort
                    // handlers ignore the ItemsSource and selection changes made below; set true
                    // again at the end.
                    dealPageLoaded = false;
                    // Start index 0 means a fresh list: the pickers are rebuilt from the reply's
                    // navigation data and App.DealList is replaced; otherwise the new deals are
                    // appended to App.DealList.
                    if (startindexDeal == 0)
                    {//第一次加载此页
                        if (dealList.List.Count == 0)
                        {
                            tb_NoResultDealHint.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            tb_NoResultDealHint.Visibility = Visibility.Collapsed;
                        }

                        #region NAV:区域导航
                        // The region picker starts with an ID 0 "all" entry followed by copies of
                        // the reply's regions. The entry matching regionFilter is reselected,
                        // falling back to index 0; for example, regionFilter 0 selects that first
                        // entry.
                        Region selectedRegion = null;
                        List<Region> RegionList = new List<Region>();
                        RegionList.Add(new Region() { ID = 0, Name = "全部地区", ParentID = 0 });
                        if (dealList.RegionNavs != null && dealList.RegionNavs.Count > 0)
                        {
                            dealList.RegionNavs.ForEach((Region r) =>
                                {
                                    RegionList.Add(new Region() { ID = r.ID, Name = r.Name, ParentID = r.ParentID });
                                });
                        }
                        LP_Region.ItemsSource = RegionList;
                        //设置当前选择
                        selectedRegion = RegionList.FirstOrDefault((Region r) => { return r.ID == regionFilter; });
                        if (selectedRegion == null)
                            LP_Region.SelectedIndex = 0;
                        else
                            LP_Region.SelectedItem = selectedRegion;

                        LP_Region.IsEnabled = true;
                        #endregion

                        #region NAV:分类导航
                        // Category IDs are compared as strings, so categoryFilter 5 matches the
                        // pair with ID "5"; with no match the first "all" entry is selected.
                        Pair selectedPair = null;
                        List<Pair> CategoryList = new List<Pair>();
                        CategoryList.Add(new Pair() { ID = "0", Name = "全部分类" });
                        if (dealList.CategoryNavs != null && dealList.CategoryNavs.Count > 0)
                        {
                            dealList.CategoryNavs.ForEach((Category r) =>
                                {
                                    CategoryList.Add(new Pair() { ID = r.ID.ToString(), Name = r.Name });
                                });
                        }
                        LP_Category.ItemsSource = CategoryList;
                        //设置当前选择
                        selectedPair = CategoryList.FirstOrDefault((Pair c) => { return c.ID == categoryFilter.ToString(); });
                        if (selectedPair != null)
                            LP_Category.SelectedItem = selectedPair;
                        else LP_Category.SelectedIndex = 0;

                        LP_Category.IsEnabled = true;
                        #endregion

                        #region NAV:排序选择
                        // Sort options come from the reply unchanged; if none matches sortFilter
                        // the picker keeps whatever selection it already had.
                        LP_Sort.ItemsSource = dealList.FilterNavs;
                        selectedPair = dealList.FilterNavs.FirstOrDefault((Pair c) => { return c.ID == sortFilter.ToString(); });
                        if (selectedPair != null)
                            LP_Sort.SelectedItem = selectedPair;

                        LP_Sort.IsEnabled = true;
                        #endregion

                        App.DealList = dealList.List;
                    }
                    else
                    {
                        App.DealList.AddRange(dealList.List);
                    }

                    // Taken from every reply, fresh or appended; NextStartIndex becomes the offset
                    // of the next bottom-of-list request.
                    revision = dealList.Revision;
                    startindexDeal = dealList.NextStartIndex;
                    isEndDeal = dealList.IsEnd;

                    // With a known location curPoint is replaced by its offset coordinates; with
                    // none, the previous curPoint, possibly null, is passed.
                    if (App.CurLocation != null)
                        curPoint = new Point(App.CurLocation.OffsetLat, App.CurLocation.OffsetLng);
                    // Only the reply's deals are handed over; every caller that resets
                    // startindexDeal to 0 clears the view model first, so a fresh list does not
                    // stack on the old one.
                    App.DealListView.LoadData(dealList.List, curPoint);


                    LB_DealList.DataContext = App.DealListView;

                    HideLoading();
                    dealPageLoaded = true;

                    if (LastItemDeal != null)
                        LB_DealList.ScrollIntoView(LastItemDeal);
                });
        }

        /// <summary>
        /// Bottom detection with one unit of slack: VerticalOffset 499.5 and ScrollableHeight 500
        /// give 500.5 &gt;= 500, which counts as the bottom. Nothing loads for an empty list, after
        /// the last page, or while IsBusy is set; the start index is kept, so the reply is
        /// appended.
        /// </summary>
        private void DealList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer scrollviewer = (ScrollViewer)sender;
            bool isAtBottom = scrollviewer.VerticalOffset + 1.0 >= scrollviewer.ScrollableHeight;

            if (isAtBottom && App.DealListView.Items.Count > 0)
            {
                if(isEndDeal || IsBusy)
                    return;
                ShowLoading("载入中");
                Dispatcher.BeginInvoke(() =>
                    {
                        dealTask();
                    });
            }
        }

        /// <summary>
        /// Opens the info page for the tapped deal with its ID and type=deal.
        /// </summary>
        private void LB_DealList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                App.TrackEvent("Groupon", "Groupon_item");
                VMDealItem item = (sender as ListBox).SelectedItem as VMDealItem;
                string page = "/Page/Tuan/DPTuanInfoPage.xaml?id={0}&type=deal";
                page = string.Format(page, item.ID);
                NavigationService.Navigate(new Uri(page, UriKind.Relative));
            }
        }

        /// <summary>
        /// Ignored before the deal tab has loaded and while ShowDealList refills the picker. A user
        /// choice stores the region and its parent ID, then refetches from index 0.
        /// </summary>
        private void LP_RegionSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dealPageLoaded)
            {
                if (e.AddedItems.Count > 0)
                {
                    Region region = LP_Region.SelectedItem as Region;
                    regionFilter = region.ID;
                    parentRegionId = region.ParentID;
                    ShowLoading("载入中");
                    App.DealListView.ClearData();
                    startindexDeal = 0;
                    dealTask();
                    App.TrackEvent("Groupon", "Groupon_district");
                }
            }
        }

        /// <summary>
        /// Same guard as the region picker; the chosen pair's string ID becomes categoryFilter and
        /// the list refetches from index 0.
        /// </summary>
        private void LP_CategorySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dealPageLoaded)
            {
                if (e.AddedItems.Count > 0)
                {
                    categoryFilter = (LP_Category.SelectedItem as Pair).ID.ToInteger();
                    ShowLoading("载入中");
                    App.DealListView.ClearData();
                    startindexDeal = 0;
                    dealTask();
                }
            }
        }

        /// <summary>
        /// Sort ID 2 needs a location: without App.CurLocation a message is shown and no request
        /// starts, though sortFilter already holds 2 and later requests send it.
        /// </summary>
        private void LP_SortSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dealPageLoaded)
            {
                if (e.AddedItems.Count > 0)
                {
                    Pair p = LP_Sort.SelectedItem as Pair;
                    sortFilter = p.ID.ToInteger();

                    if (sortFilter == 2 && App.CurLocation == null)
                    {
                        MessageBox.Show("暂时无法获取您的位置，请稍后再试！", "", MessageBoxButton.OK);
                        return;
                    }

                    ShowLoading("载入中");
                    startindexDeal = 0;
                    App.DealListView.ClearData();
                    dealTask();
                    App.TrackEvent("Groupon", "Groupon_sort", p.Name);
                }
            }
        }

        /// <summary>
        /// Cancels the running deal request before starting a new one, so an older reply is dropped
        /// by ShowDealList rather than mixed in. The position is sent as 0,0 when unknown, and
        /// startindexDeal is read here, so callers set it first.
        /// </summary>
        void dealTask()
        {
            ShowLoading("载入中");
            if (this.dlTask != null)
                this.dlTask.Cancel();
            this.dlTask = new APIDealListTask();
            this.dlTask.Completed = new EventHandler<objEventArgs>(ShowDealList);
            this.dlTask.Retring = new EventHandler<objEventArgs>(TaskRetring);
            this.dlTask.Page = this;
            this.dlTask.Failed = new EventHandler<objEventArgs>(TaskFailed);
            this.dlTask.getPageDealList(App.CurCity.ID, sortFilter, App.CurLocation == null ? 0 : App.CurLocation.Lat,
                App.CurLocation == null ? 0 : App.CurLocation.Lng, startindexDeal, parentRegionId, regionFilter, categoryFilter);
        }

        /// <summary>
        /// Same cycle as ShowDealList without the pickers: index 0 replaces App.CouponList with the
        /// reply, otherwise the reply's coupons are appended; the view model receives only the
        /// reply.
        /// </summary>
        private void ShowCouponList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            CouponList cl = e.msg as CouponList;
            Dispatcher.BeginInvoke(() =>
                {              
                    if(startindexCoupon == 0)
                    {//第一次加载此页
                        tb_NoResultCouponHint.Visibility = cl.List.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                        App.CouponList = cl;
                    }
                    else
                    {
                        cl.List.ForEach((Coupon c) =>
                        {
                            App.CouponList.List.Add(c);
                        });                        
                    }

                    startindexCoupon = cl.NextStartIndex;
                    isEndCoupon = cl.IsEnd;
                    App.CouponListView.LoadData(cl);

                    HideLoading();
                    couponPageLoaded = true;

                    if (LastItemCoupon != null)
                        LB_CouponList.ScrollIntoView(LastItemCoupon);
                });
        }

        /// <summary>
        /// Same bottom check and guards as the deal list, applied to coupons with isEndCoupon.
        /// </summary>
        private void CouponList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer scrollviewer = (ScrollViewer)sender;
            bool isAtBottom = scrollviewer.VerticalOffset + 1.0 >= scrollviewer.ScrollableHeight;

            if (isAtBottom && App.CouponListView.Items.Count > 0)
            {
                if(isEndCoupon || IsBusy)
                    return;
                ShowLoading("载入中");
                Dispatcher.BeginInvoke(() =>
                {
                    couponTask();
                });
            }
        }

        /// <summary>
        /// App.curCoupon is taken from App.CouponList.List by the list box's SelectedIndex, so the
        /// view model's items must stay in the same order as that list. Navigation happens only
        /// when the coupon has a RelativeDeal; otherwise it is still stored as current and the page
        /// stays.
        /// </summary>
        private void LB_CouponList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                VMCouponItem item = (sender as ListBox).SelectedItem as VMCouponItem;
                string page = "/Page/Tuan/DPTuanInfoPage.xaml?id={0}&type=coupon";
                page = string.Format(page, item.ID);
                App.curCoupon = App.CouponList.List[LB_CouponList.SelectedIndex];
                if (App.curCoupon.RelativeDeal!=null)
                    NavigationService.Navigate(new Uri(page, UriKind.Relative));
            }
        }

        /// <summary>
        /// Unlike the deal pickers there is no AddedItems check: any selection change after the tab
        /// has loaded refetches from index 0 with the chosen status.
        /// </summary>
        private void LP_CouponSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (couponPageLoaded)
            {
                Pair p = LP_CouponStatus.SelectedItem as Pair;
                couponFilter = p.ID.ToInteger();
                ShowLoading("载入中");
                App.CouponListView.ClearData();
                startindexCoupon = 0;
                couponTask();
                App.TrackEvent("Groupon", "Groupon_mytuan_sort", p.Name);
            }
        }

        /// <summary>
        /// Sends the current user's token, the status filter and the start index, after cancelling
        /// any running coupon request.
        /// </summary>
        void couponTask()
        {
            ShowLoading("载入中");
            if (this.clTask != null)
                this.clTask.Cancel();
            this.clTask = new APICouponListTask();
            this.clTask.Completed = new EventHandler<objEventArgs>(ShowCouponList);
            this.clTask.Retring = new EventHandler<objEventArgs>(TaskRetring);
            this.clTask.Page = this;
            this.clTask.Failed = new EventHandler<objEventArgs>(TaskFailed);
            this.clTask.getCouponList(App.CurUser.Token, couponFilter, startindexCoupon);
        }

        /// <summary>
        /// Same cycle as ShowCouponList for orders; the view model receives true when orderFilter
        /// is 1, the first status option.
        /// </summary>
        private void ShowOrderList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            OrderList orderlist = e.msg as OrderList;
            Dispatcher.BeginInvoke(() =>
            {
                if(startindexOrder == 0)
                {//第一次加载此页
                    tb_NoResultOrderHint.Visibility = orderlist.List.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    App.OrderList = orderlist;
                }
                else
                {
                    orderlist.List.ForEach((Order c) =>
                    {
                        App.OrderList.List.Add(c);
                    });     
                }


                startindexOrder = orderlist.NextStartIndex;
                isEndOrder = orderlist.IsEnd;

                App.OrderListView.LoadData(orderlist, orderFilter == 1 ? true : false);

                HideLoading();
                orderPageLoaded = true;

                if (LastItemOrder != null)
                    LB_OrderList.ScrollIntoView(LastItemOrder);
            });
        }

        /// <summary>
        /// Same bottom check and guards as the deal list, applied to orders with isEndOrder.
        /// </summary>
        private void OrderList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer scrollviewer = (ScrollViewer)sender;
            bool isAtBottom = scrollviewer.VerticalOffset + 1.0 >= scrollviewer.ScrollableHeight;

            if (isAtBottom && App.OrderListView.Items.Count > 0)
            {
                if (isEndOrder || IsBusy)
                    return;
                ShowLoading("载入中");
                Dispatcher.BeginInvoke(() =>
                {
                    orderTask();
                });
            }
        }

        private void LB_OrderList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // Picked by SelectedIndex as for coupons. Status 1 opens the confirm page with
                // type=1, status 2 opens the order details by ID, and any other status does
                // nothing.
                App.curOrder = App.OrderList.List[LB_OrderList.SelectedIndex];
                if (App.curOrder.Status == 1)
                {
                    string page = String.Format("/Page/Tuan/DPConfirmOrderPage.xaml?type={0}", 1);
                    NavigationService.Navigate(new Uri(page, UriKind.Relative));
                }
                else if (App.curOrder.Status == 2)
                {
                    VMOrderItem item = (sender as ListBox).SelectedItem as VMOrderItem;
                    string page = "/Page/Tuan/DPOrderInfoPage.xaml?id={0}";
                    page = String.Format(page, item.ID);
                    NavigationService.Navigate(new Uri(page, UriKind.Relative));

                }
            }
        }

        /// <summary>
        /// Any selection change after the tab has loaded refetches orders from index 0 with the
        /// chosen status.
        /// </summary>
        private void LP_OrderSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (orderPageLoaded)
            {
                Pair p = LP_OrderStatus.SelectedItem as Pair;
                orderFilter = p.ID.ToInteger();
                ShowLoading("载入中");
                App.OrderListView.ClearData();
                startindexOrder = 0;
                orderTask();
                App.TrackEvent("Groupon", "Groupon_mydeal_sort", p.Name);
            }
        }

        /// <summary>
        /// Note the argument order: start index before filter, the reverse of getCouponList.
        /// </summary>
        void orderTask()
        {
            ShowLoading("载入中");
            if (this.olTask != null)
                this.olTask.Cancel();
            this.olTask = new APIOrderListTask();
            this.olTask.Completed = new EventHandler<objEventArgs>(ShowOrderList);
            this.olTask.Retring = new EventHandler<objEventArgs>(TaskRetring);
            this.olTask.Page = this;
            this.olTask.Failed = new EventHandler<objEventArgs>(TaskFailed);
            this.olTask.getOrderList(App.CurUser.Token, startindexOrder, orderFilter);
        }

        /// <summary>
        /// Shared retry handler; ShowLoading sets IsBusy again, so scroll loads stay blocked during
        /// the retry.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
                {
                    ShowLoading("超时重试");
                });
        }

        /// <summary>
        /// Shared failure handler for all three tasks. Cancelled tasks are ignored; otherwise the
        /// SimpleMsg is shown and busy state cleared, so scrolling or refresh can try again.
        /// </summary>
        protected void TaskFailed(object sender, objEventArgs e)
        {
            NetworkService thistask = (sender as NetworkService);
            if (thistask.isCancled)
                return;
            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        /// <summary>
        /// IsBusy is the only guard the bottom-of-list handlers check, so every request path sets
        /// it through here.
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            PB_Initial.IsIndeterminate = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
        }

        private void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            IsBusy = false;
        }

        /// <summary>
        /// Reloads the tab given by tag from index 0. Deals reload only when sender is an app bar
        /// button, so the call from OnNavigatedTo with this page as sender leaves the deal list
        /// alone.
        /// </summary>
        private void appbar_refresh_Click(object sender, EventArgs e)
        {
            switch (tag)
            {
                case 0:
                    if (sender is ApplicationBarIconButton)
                    {
                        startindexDeal = 0;
                        App.DealListView.ClearData();
                        dealTask();
                    }
                    break;
                case 1:
                    startindexCoupon = 0;
                    App.CouponListView.ClearData();
                    couponTask();
                    break;
                case 2:
                    startindexOrder = 0;
                    App.OrderListView.ClearData();
                    orderTask();
                    break;
            }
        }
    }
}
