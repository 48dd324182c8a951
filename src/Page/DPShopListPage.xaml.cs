/*
 * Shows a paged list of shops for one of three sources, chosen by the "type" query value: shops
 * near the current location ("local"), a search ("search") or a ranking ("rank"). OnNavigatedTo
 * reads the query string and starts the first request. Every request task reports back through
 * ShowShopList, which marshals onto the UI thread, appends the batch to the shared App.ShopList
 * and App.ShopListView, and, on the first page, rebuilds the region, category and sort pickers.
 * Scrolling to the end requests the next page from startindex, and changing a picker clears the
 * list and starts again from zero. ShowLoading and HideLoading bracket each request, and the
 * IsBusy flag they toggle keeps requests from overlapping.
 */
namespace Lantero.Mobile.WindowsPhone.Page
{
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
    using Newtonsoft.Json;
    using Lantero.Mobile.WindowsPhone.ViewModel;
    using Lantero.Mobile.WindowsPhone.WPLib;
    using Lantero.Mobile.WindowsPhone.WPLib.Entity;
    using Lantero.Mobile.WindowsPhone.WPLib.Task;
    using Microsoft.Phone.Tasks;
    using Point = Lantero.Mobile.WindowsPhone.WPLib.Entity.Point;

    /// <summary>
    /// 商户列表页
    /// 支持页面 附近商户 搜索 排行榜
    /// </summary>
    public partial class DPShopListPage : DPPageBase
    {
        public DPShopListPage()
        {
            InitializeComponent();
            // The list is bound to the app-wide App.ShopListView, so loaded items stay across
            // navigation until OnRemovedFromJournal clears them.
            this.LB_ShopList.DataContext = App.ShopListView;
        }

        #region Member
        /// <summary>
        /// Last item shown before a next-page request. ShowShopList scrolls it back into view after
        /// the new batch is appended, and a filter change resets it to null.
        /// </summary>
        private VMShopItem LastItem = null;

        /// <summary>
        /// Sort ID sent with paging and filter requests and matched against the sort picker's pair
        /// IDs. The first local and search requests pass null instead. If no pair has this ID, the
        /// first sort entry is selected.
        /// </summary>
        private string sort = "-1";
        /// <summary>
        /// Offset coordinates handed to LoadData with every batch. It stays null in search and rank
        /// mode when there is no location or OffsetLat is not above 0.
        /// </summary>
        private Point curPoint = null;
        /// <summary>
        /// Range filter for local mode. It starts at 500 on navigation, is later replaced by the ID
        /// of the pair picked in LP_Region, and is matched against RangeNavs IDs.
        /// </summary>
        private int range = 0;
        private int category = 0;
        /// <summary>
        /// Paging cursor. A value of 0 makes ShowShopList treat the next response as a first page:
        /// it replaces App.ShopList and rebuilds the pickers. After each response it is set from
        /// NextStartIndex.
        /// </summary>
        private int startindex = 0;
        private int cityid = 0;
        /// <summary>
        /// Region filter for search mode. It comes from the query string or the region picker, and
        /// 0 matches the prepended "全部地区" entry.
        /// </summary>
        private int region = 0;
        private double lat = 0;
        private double lng = 0;
        private string keyword = string.Empty;
        private string title;
        private string rankType = "";//排行榜类别
        private string pageType = "";//列表页的来源
        /// <summary>
        /// Checked by OnNavigatedTo so it does not reload on back navigation. Checked by
        /// LP_SelectionChanged so it ignores selections made while the pickers are being filled in
        /// code.
        /// </summary>
        private bool isPageLoaded = false;//页面是否初始化加载

        /// <summary>
        /// One task per mode, replaced by a new instance on every request. They are kept so
        /// OnNavigatedFrom can cancel them and the failure handlers can check isCancled.
        /// </summary>
        private APILocalShopTask lsTask = null;
        private APISearchShopTask ssTask = null;
        private APISearchRankTask srTask = null;

        #endregion

        #region Overrides
        /// <summary>
        /// The first request runs only when the shared view has no data and this page has not
        /// loaded. Coming back from a shop page shows the existing list unchanged. Clearing
        /// SelectedItem at the end lets a tap on the same shop raise SelectionChanged again.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (!App.ShopListView.IsDataLoaded && !isPageLoaded)
            {
                ShowLoading();
                // QueryString is a dictionary, so reading a key that is not in the URI through
                // this indexer throws. That holds for "type" here and for "category", "region",
                // "title" and "pid" below.
                pageType = this.NavigationContext.QueryString["type"];
                switch (pageType)
                {
                    case "local":   //附近商户
                        // Local mode cannot run without a location. The page shows a message and
                        // navigates back, and the return also skips clearing the selection.
                        if (App.CurLocation == null)//Geo服务未启动
                        {
                            MessageBox.Show("暂时无法获取您的位置，请稍后再试！", "", MessageBoxButton.OKCancel);
                            NavigationService.GoBack();
                            return;
                        }
                        this.ApplicationTitle.Text = "附近商户";
                        this.range = 500;
                        this.category = this.NavigationContext.QueryString["category"].ToInteger();
                        // A missing "keyword" key or a malformed escape sequence throws, and
                        // either case falls back to an empty keyword.
                        try
                        {
                            this.keyword = Uri.UnescapeDataString(this.NavigationContext.QueryString["keyword"]);
                        }
                        catch
                        {
                            this.keyword = string.Empty;
                        }
                        this.startindex = 0;
                        this.cityid = App.CurCity.ID;
                        // The list view gets the offset coordinates, while the request below is
                        // sent the raw Lat/Lng.
                        this.curPoint = new Point(App.CurLocation.OffsetLat, App.CurLocation.OffsetLng);
                        lsTask = new APILocalShopTask { Completed = ShowShopList, Retring = TaskRetring, Page = this, Failed = lsTaskFailed };
                        // The first local page is requested with a null sort and the fixed 500
                        // range.
                        lsTask.getLocalShop(cityid, startindex, null, range, this.category, App.CurLocation.Lat, App.CurLocation.Lng, keyword);
                        break;
                    case "search":  //搜索结果
                        this.region = this.NavigationContext.QueryString["region"].ToInteger();
                        this.category = this.NavigationContext.QueryString["category"].ToInteger();
                        try
                        {
                            this.keyword = Uri.UnescapeDataString(this.NavigationContext.QueryString["keyword"]);
                        }
                        catch
                        {
                            this.keyword = string.Empty;
                        }
                        this.startindex = 0;
                        this.cityid = App.CurCity.ID;
                        // Without a keyword, the title falls back to the generic "商户列表".
                        this.ApplicationTitle.Text = string.IsNullOrEmpty(keyword) ? "商户列表" : keyword;
                        if (App.CurLocation != null && App.CurLocation.OffsetLat > 0)
                        {
                            curPoint = new Point(App.CurLocation.OffsetLat, App.CurLocation.OffsetLng);
                        }
                        ssTask = new APISearchShopTask { Completed = ShowShopList, Retring = TaskRetring, Page = this, Failed = ssTaskFailed };
                        // Without a location, 0 is sent for both latitude and longitude.
                        ssTask.SearchShop(cityid, this.startindex, null, this.region, this.category, this.keyword, App.CurLocation != null ? App.CurLocation.Lat : 0, App.CurLocation != null ? App.CurLocation.Lng : 0);
                        break;
                    case "rank":    //排行榜列表
                        // Rank mode narrows the content margin. Its title and ranking ID both come
                        // from the query string, and an empty title keeps the default heading.
                        this.ContentPanel.Margin = new Thickness(12, 12, 12, 0);

                        this.title = this.NavigationContext.QueryString["title"];
                        this.rankType = this.NavigationContext.QueryString["pid"];

                        this.startindex = 0;

                        if (App.CurLocation != null && App.CurLocation.OffsetLat > 0)
                        {
                            curPoint = new Point(App.CurLocation.OffsetLat, App.CurLocation.OffsetLng);
                        }
                        if (!string.IsNullOrEmpty(this.title))
                        {
                            this.ApplicationTitle.Text = title;
                        }

                        srTask = new APISearchRankTask { Completed = ShowShopList, Retring = TaskRetring, Page = this, Failed = srTaskFailed };
                        srTask.SearchRank(rankType, startindex);
                        break;
                }
            }
            this.LB_ShopList.SelectedItem = null;
        }

        /// <summary>
        /// Cancelling the in-flight tasks makes their failure handlers return without showing a
        /// message. HideLoading also clears IsBusy so paging can start again after returning.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            HideLoading();
            if (lsTask != null)
                lsTask.Cancel();
            if (ssTask != null)
                ssTask.Cancel();
            if (srTask != null)
                srTask.Cancel();
        }

        /// <summary>
        /// Clearing the shared view makes a later shop list page find IsDataLoaded false and load
        /// its own data instead of showing this page's shops.
        /// </summary>
        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            App.ShopListView.ClearData();
            isPageLoaded = false;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Completion handler for all three tasks. e.msg is read as a ShopList in rank mode and as
        /// a SearchShopResult otherwise, and all UI work runs through the Dispatcher.
        /// </summary>
        private void ShowShopList(Object sender, objEventArgs e)
        {
            SearchShopResult shopResult = null;
            ShopList shopList = null;
            bool isFirstPage = false;

            this.Dispatcher.BeginInvoke(() =>
            {
                if (pageType == "rank")
                {
                    shopList = e.msg as ShopList;
                    // Example: if the first response reports NextStartIndex 20, the next scroll
                    // sends 20, startindex is no longer 0, and that batch is appended with
                    // AddRange.
                    if (this.startindex == 0)
                    {
                        App.ShopList = shopList.List;
                        isFirstPage = true;
                        if (shopList.List.Count == 0)
                        {
                            this.tb_NoResultHint.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        App.ShopList.AddRange(shopList.List);
                    }
                    this.startindex = shopList.NextStartIndex;
                    this.IsEnd = shopList.IsEnd;

                    // LoadData receives only this batch. The view is emptied separately, by
                    // ClearData, before a filter reload.
                    App.ShopListView.LoadData(shopList.List, curPoint);
                }
                else
                {
                    shopResult = e.msg as SearchShopResult;
                    if (this.startindex == 0)
                    {
                        App.ShopList = shopResult.List;
                        isFirstPage = true;

                        if (shopResult.List.Count == 0)
                        {
                            this.tb_NoResultHint.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            this.tb_NoResultHint.Visibility = Visibility.Collapsed;
                        }
                    }
                    else
                    {
                        App.ShopList.AddRange(shopResult.List);
                    }
                    this.startindex = shopResult.NextStartIndex;
                    this.IsEnd = shopResult.IsEnd;

                    App.ShopListView.LoadData(shopResult.List, curPoint);
                }

                HideLoading();

                // HideLoading has just enabled the pickers. With no shops at all on the page's first
                // load they are disabled again, because there is nothing to filter. After a filter
                // change (isPageLoaded already true) they stay enabled so it can be changed back.
                if (App.ShopList.Count == 0 && !isPageLoaded)
                {
                    this.LP_Category.IsEnabled = false;
                    this.LP_Region.IsEnabled = false;
                    this.LP_Sort.IsEnabled = false;
                }

                // Kept false while the pickers are rebuilt, because assigning ItemsSource and
                // SelectedItem raises SelectionChanged and would otherwise start a new request. It
                // is set back to true at the end.
                isPageLoaded = false;
                if (isFirstPage)
                {

                    if (pageType == "rank")
                    {
                        // Rank mode hides the filter bar entirely, so none of the pickers are
                        // built.
                        sp_nav.Visibility = Visibility.Collapsed;
                        isPageLoaded = true;
                        return;
                    }
                    // LP_Region
                    if (pageType == "local")
                    {
                        // In local mode the region picker lists distance ranges and selects the
                        // one matching range, which is 500 after the first request. If RangeNavs
                        // is empty, the picker keeps its previous items. Duplicate matching IDs
                        // would make SingleOrDefault throw.
                        if (shopResult.RangeNavs != null && shopResult.RangeNavs.Count > 0)
                        {
                            LP_Region.ItemsSource = shopResult.RangeNavs;
                            var item = shopResult.RangeNavs.SingleOrDefault(c => c.ID == range.ToString());
                            if (item != null)
                            {
                                LP_Region.SelectedItem = item;
                            }
                            else
                            {
                                LP_Region.SelectedIndex = 0;
                            }
                        }
                    }
                    else
                    {
                        // In search mode an "0" entry is prepended, so the default region 0 always
                        // finds a match before the server regions are added.
                        var regionList =  new List<Pair>();
                        regionList.Add(new Pair { ID = "0", Name = "全部地区" });
                        if (shopResult.RegionNavs != null && shopResult.RegionNavs.Count > 0)
                        {
                            shopResult.RegionNavs.ForEach(r => regionList.Add(new Pair { ID = r.ID.ToString(), Name = r.Name }));
                        }
                        LP_Region.ItemsSource = regionList;
                        var item = regionList.SingleOrDefault(r => r.ID == region.ToString());
                        if (item == null)
                        {
                            LP_Region.SelectedIndex = 0;
                        }
                        else
                        {
                            LP_Region.SelectedItem = item;
                        }
                    }

                    // LP_Category
                    var CategoryList = new List<Pair>();
                    // Both modes get a "0" entry first, so the default category 0 selects "全部分类".
                    CategoryList.Add(new Pair { ID = "0", Name = "全部分类" });
                    if (shopResult.CategoryNavs != null && shopResult.CategoryNavs.Count > 0)
                    {
                        shopResult.CategoryNavs.ForEach(r => CategoryList.Add(new Pair { ID = r.ID.ToString(), Name = r.Name }));
                    }
                    LP_Category.ItemsSource = CategoryList;
                    var categoryItem = CategoryList.SingleOrDefault(c => c.ID == category.ToString());
                    if (categoryItem != null)
                    {
                        LP_Category.SelectedItem = categoryItem;
                    }
                    else
                    {
                        LP_Category.SelectedIndex = 0;
                    }

                    // LP_Sort
                    if (shopResult.FilterNavs != null && shopResult.FilterNavs.Count > 0)
                    {
                        // Each name is shortened in place on the server's FilterNavs objects. A
                        // leading "按" is dropped, or else a trailing "商户优先" is cut off. Only pairs
                        // with Type above 0 are offered. If FilterNavs is empty, LP_Sort keeps its
                        // earlier items.
                        List<Pair> navList = new List<Pair>();
                        shopResult.FilterNavs.ForEach(p =>
                           {
                               if (p.Name.StartsWith("按"))
                               {
                                   p.Name = p.Name.Substring(1);
                               }
                               else if (p.Name.EndsWith("商户优先"))
                               {
                                   p.Name = p.Name.Substring(0, p.Name.IndexOf("商户优先"));
                               }
                               if (p.Type > 0)
                               {
                                   navList.Add(p);
                               }
                           });
                        LP_Sort.ItemsSource = navList;
                        // The current sort ID, "-1" at first, is matched by ID. Otherwise the
                        // first entry is selected.
                        var sortItem = navList.SingleOrDefault(c => c.ID == sort);
                        if (sortItem != null)
                        {
                            LP_Sort.SelectedItem = sortItem;
                        }
                        else
                        {
                            LP_Sort.SelectedIndex = 0;
                        }
                    }
                }

                isPageLoaded = true;
                if (LastItem != null)
                {
                    // Keeps the reader at the item they had reached instead of jumping after the
                    // batch is appended.
                    LB_ShopList.ScrollIntoView(LastItem);
                }

            });
        }

        private void LB_ShopList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The AddedItems check ignores the selection being cleared, as OnNavigatedTo does, so
            // only a real tap opens a shop.
            if (e.AddedItems.Count > 0)
            {
                var item = ((ListBox)sender).SelectedItem as VMShopItem;
                string url = "lantero://shopinfo?id={0}&pid=0";
                url = string.Format(url, item.CID);
                URLHelper.Instance.HandleURL(new Uri(url), this);
                App.TrackEvent("shoplist", "shoplist_item");
            }
        }

        private void ScrollViewer_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            var scrollViewer = (ScrollViewer)sender;
            // App.ScrollOffset is a tolerance. Example: with ScrollableHeight 1000 and
            // ScrollOffset 50, any VerticalOffset of 950 or more counts as the end.
            var isScrollToEnd = scrollViewer.VerticalOffset + App.ScrollOffset >= scrollViewer.ScrollableHeight;

            if (isScrollToEnd && App.ShopListView.Items.Count > 0)
            {
                // IsEnd stops paging after the last page. IsBusy, set by ShowLoading, stops a
                // second request while one is still running.
                if (IsEnd || IsBusy)
                {
                    return;
                }
                ShowLoading();

                this.Dispatcher.BeginInvoke(() =>
                {
                    // Captured before the request so ShowShopList can scroll back to it.
                    LastItem = App.ShopListView.Items[App.ShopListView.Items.Count - 1];

                    switch (pageType)
                    {
                        case "local":
                            lsTask = new APILocalShopTask { Completed = ShowShopList, Retring = TaskRetring, Page = this, Failed = lsTaskFailed };
                            // The next page is requested with the same filters plus the current
                            // startindex and sort.
                            lsTask.getLocalShop(cityid, startindex, sort, range, category, App.CurLocation.Lat, App.CurLocation.Lng, keyword);
                            break;
                        case "search":
                            ssTask = new APISearchShopTask { Completed = ShowShopList, Retring = TaskRetring, Page = this, Failed = ssTaskFailed };
                            ssTask.SearchShop(cityid, this.startindex, sort, region, category, keyword, App.CurLocation != null ? App.CurLocation.Lat : 0, App.CurLocation != null ? App.CurLocation.Lng : 0);
                            break;
                        case "rank":
                            srTask = new APISearchRankTask { Completed = ShowShopList, Retring = TaskRetring, Page = this, Failed = srTaskFailed };
                            srTask.SearchRank(rankType, startindex);
                            break;
                    }
                    App.TrackEvent("shoplist", "shoplist_next");
                });
            }
        }

        /// <summary>
        /// The picker's Tag selects the filter: "1" is region or range, "2" is category and "3" is
        /// sort. Category and sort are read before the switch. Tag "1" is read inside it because it
        /// sets range in local mode and region in search mode. Rank mode has no case here.
        /// </summary>
        private void LP_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var lp = sender as ListPicker;
            if (isPageLoaded && e.AddedItems.Count > 0)
            {
                if (lp.Tag.ToString() == "2")
                {
                    this.category = (this.LP_Category.SelectedItem as Pair).ID.ToInteger();
                    App.TrackEvent("shoplist", "shoplist_category", (this.LP_Category.SelectedItem as Pair).Name);
                }
                if (lp.Tag.ToString() == "3")
                {
                    this.sort = (this.LP_Sort.SelectedItem as Pair).ID;
                    App.TrackEvent("shoplist", "shoplist_sort", (this.LP_Sort.SelectedItem as Pair).Name);
                }

                ShowLoading();
                // Clearing the view and resetting startindex and LastItem makes the response count
                // as a first page, so the pickers are rebuilt from the new filter.
                App.ShopListView.ClearData();
                startindex = 0;
                LastItem = null;
                switch (pageType)
                {
                    case "local":
                        if (lp.Tag.ToString() == "1")
                        {
                            this.range = (this.LP_Region.SelectedItem as Pair).ID.ToInteger();
                            App.TrackEvent("shoplist", "shoplist_distance", (this.LP_Region.SelectedItem as Pair).Name);
                        }
                        lsTask = new APILocalShopTask { Completed = ShowShopList, Retring = TaskRetring, Page = this, Failed = lsTaskFailed };
                        lsTask.getLocalShop(cityid, startindex, sort, range, category, App.CurLocation.Lat, App.CurLocation.Lng, keyword);
                        break;
                    case "search":
                        if (lp.Tag.ToString() == "1")
                        {
                            this.region = (this.LP_Region.SelectedItem as Pair).ID.ToInteger();
                            App.TrackEvent("shoplist", "shoplist_distance", (this.LP_Region.SelectedItem as Pair).Name);
                        }
                        ssTask = new APISearchShopTask { Completed = ShowShopList, Retring = TaskRetring, Page = this, Failed = ssTaskFailed };
                        ssTask.SearchShop(cityid, this.startindex, sort, region, category, keyword, App.CurLocation != null ? App.CurLocation.Lat : 0, App.CurLocation != null ? App.CurLocation.Lng : 0);
                        break;

                }
            }
        }
        #endregion

        /// <summary>
        /// Setting IsBusy blocks paging, and disabling the three pickers blocks filter changes
        /// until HideLoading runs. The hint defaults to "载入中", and TaskRetring passes its own text.
        /// </summary>
        private void ShowLoading(string hint="载入中")
        {
            IsBusy = true;
            this.LP_Region.IsEnabled = false;
            this.LP_Category.IsEnabled = false;
            this.LP_Sort.IsEnabled = false;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        /// <summary>
        /// Reverses ShowLoading. It is called on success, on failure and when leaving the page.
        /// ShowShopList may disable the pickers again right after it.
        /// </summary>
        private void HideLoading()
        {
            this.LP_Region.IsEnabled = true;
            this.LP_Category.IsEnabled = true;
            this.LP_Sort.IsEnabled = true;
            PB_Initial.IsIndeterminate = false;
            tb_loadHint.Visibility = Visibility.Collapsed;
            IsBusy = false;
        }

        #region Task event

        /// <summary>
        /// The three failure handlers differ only in which task field they check. A cancelled task
        /// returns silently. Otherwise the SimpleMsg title and text are shown and loading is hidden
        /// so the user can retry.
        /// </summary>
        protected void lsTaskFailed(Object sender, objEventArgs e)
        {
            if (lsTask.isCancled == true)
                return;
            var msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        protected void ssTaskFailed(Object sender, objEventArgs e)
        {
            if (ssTask.isCancled == true)
                return;
            var msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        protected void srTaskFailed(Object sender, objEventArgs e)
        {
            if (srTask.isCancled == true)
                return;
            var msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        /// <summary>
        /// Shared retry notice for all tasks. It only shows the loading state again with "超时重试" and
        /// leaves the request itself to the task.
        /// </summary>
        protected void TaskRetring(Object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }
        #endregion

    }
}
