/*
 * Shows two pivot tabs of coupons: one near the phone's position and one of hot coupons for the
 * current city, each loaded page by page from network tasks. On navigation the page checks city
 * flags and location settings and may remove the local tab. It subscribes to App.onLocationChanged
 * so location updates drive the first local load. Scrolling to the bottom fetches the next page,
 * and the range and category pickers restart the local list. Results, failures and retries come
 * back from the tasks and are marshalled to the UI thread through the Dispatcher. isPageLoaded and
 * the busy/end flags tie these steps together.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using System.Windows.Navigation;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Phone.Info;
using Lantero.Mobile.WindowsPhone.WPLib;
using Microsoft.Phone.Shell;
using Point = Lantero.Mobile.WindowsPhone.WPLib.Entity.Point;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPPromoPage : DPPageBase
    {
        /// <summary>
        /// Index 0 tracks the local tab and index 1 the hot tab; each is true once that list has
        /// had its first answer shown.
        /// </summary>
        private bool[] isPageLoaded = new bool[2];
        /// <summary>
        /// Search radius in metres sent with every local request; it must match one of the picker
        /// IDs (500, 1000, 2000, 5000) for the range picker to show a selection.
        /// </summary>
        private int range = 1000;
        /// <summary>
        /// Set to false after the city-mismatch message is shown, so this page instance shows it at
        /// most once.
        /// </summary>
        private bool shouldShowCityAlert = true;

        public DPPromoPage()
        {
            InitializeComponent();
            LB_LocalPromoList.DataContext = App.PromoListView;//绑定data
            LB_HotPromoList.DataContext = App.HotPromoListView;//绑定data
            // Stores this instance in App.curPage.
            App.curPage = this;
        }

        /// <summary>
        /// The last item in a list before a further page is requested; after the page loads, the
        /// list scrolls back to it so the view keeps its place.
        /// </summary>
        private VMPromoItem lastLocalItem = null;
        private VMPromoItem lastHotItem = null;
        
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            //初始化listbox的event,link到gps取值
            App.onLocationChanged += UpdateLocalPromo;
            // Clearing the selection lets the user tap, after returning from the shop page, the
            // same item that was tapped before; otherwise no SelectionChanged would fire.
            LB_HotPromoList.SelectedItem = null;
            LB_LocalPromoList.SelectedItem = null;
            // These first-load checks run only while neither tab has loaded, which is true for a
            // new page or after OnRemovedFromJournal resets both flags.
            if (!isPageLoaded[0]&&!isPageLoaded[1])
            {
                // Bit 4 of the city flag decides whether the local tab is kept; for example Flag
                // 0x01 gives (0x01 >> 4) & 1 = 0 and the tab is removed, while 0x11 gives 1 and
                // the location checks below run.
                if ((App.CurCity.Flag >> 4 & 1) == 0 && pvt_root.Items.Contains(PI_Local))
                {
                    pvt_root.Items.Remove(PI_Local);
                }
                else if (!App.IsSysGPSAvailable)
                {
                    MessageBox.Show("您的手机尚未开启定位服务，优享城市部分功能需要获取位置信息，为了更好地使用我们的服务，请到手机系统设置中开启手机定位：设置->定位");
                    if (pvt_root.Items.Contains(PI_Local))
                    {
                        pvt_root.Items.Remove(PI_Local);
                    }
                }
                else if (!App.IsGPSAvailable)
                {
                    MessageBoxResult mr = MessageBox.Show("附近优惠券需要打开定位才能获取信息，请允许我们打开您的定位开关:)", "", MessageBoxButton.OKCancel);
                    if (mr == MessageBoxResult.OK)
                    {
                        App.IsGPSAvailable = true;
                        // Turning on the app-level switch and starting location makes App raise
                        // onLocationChanged later, which reaches UpdateLocalPromo and starts the
                        // first local request.
                        App.Instance.StartLocating();
                    }
                    else
                    {
                        if (pvt_root.Items.Contains(PI_Local))
                        {
                            pvt_root.Items.Remove(PI_Local);
                        }
                    }
                }
            }
            // Bit 0 of the city flag is checked on every navigation, not only the first; when it
            // is 0 the message is shown and OK goes back to the main page.
            if ((App.CurCity.Flag & 1) == 0)
            {
                MessageBoxResult result = MessageBox.Show(string.Format("您当前选择的城市 {0} 还没有优惠券哦！", App.CurCity.Name));
                if (result == MessageBoxResult.OK)
                {
                    string uriString = "/DPMainPage.xaml";
                    NavigationService.Navigate(new Uri(uriString, UriKind.Relative));
                }
            }
            // A tile counts as pinned for this page when its NavigationUri contains the page's own
            // source URI; the pin button is shown only when no such tile exists.
            ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains(NavigationService.Source.ToString()));
            if (tile == null)
            {
                ApplicationBar.IsVisible = true;
            }
            else
            {
                ApplicationBar.IsVisible = false;
            }
        }

        /// <summary>
        /// Category 0 is sent as "all categories"; it matches the "0" entry that ShowLocalPromoList
        /// puts first in the category picker.
        /// </summary>
        int category = 0;
        /// <summary>
        /// Start index of the next local page; 0 means the next answer replaces the list.
        /// startindex2 does the same for the hot list.
        /// </summary>
        int startindex = 0;
        int startindex2 = 0;
        /// <summary>
        /// IsEnd2 and IsBusy2 play for the hot list the role that IsEnd and IsBusy play for the
        /// local list.
        /// </summary>
        bool IsEnd2 = false;
        bool IsBusy2 = false;
        APILocalPromoTask lpTask = null;
        APISearchPromoTask spTask = null;

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Unsubscribing keeps location updates from reaching a page that is no longer shown.
            // The running tasks are cancelled, and their handlers check isCancled, so late answers
            // are dropped.
            App.onLocationChanged -= UpdateLocalPromo;
            if (lpTask != null)
            {
                lpTask.Cancel();
                HideLoading(0);
            }
            if (spTask != null)
            {
                spTask.Cancel();
                HideLoading(1);
            }
        }

        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            // Resetting both flags makes the next navigation repeat the first-load checks and
            // reload both tabs.
            isPageLoaded[0] = false;
            isPageLoaded[1] = false;
        }
        //refresh event
        private void UpdateLocalPromo(object sender, objEventArgs e)
        {
            // The event can arrive off the UI thread, so all work on controls is done inside
            // Dispatcher.BeginInvoke.
            Location curlocation = (Location)e.msg;
            Dispatcher.BeginInvoke(() =>
                {
                    // Updates are ignored unless the local tab is showing; Pivot_SelectionChanged
                    // calls this method again when the user switches to it.
                    if (pvt_root.SelectedItem != PI_Local) return;
                    // When the located city differs from the chosen city, the local list is
                    // emptied and its pickers disabled instead of loading coupons for the wrong
                    // city.
                    if (shouldShowCityAlert && curlocation.City != null && curlocation.City.ID != App.CurCity.ID)
                    {
                        MessageBox.Show(string.Format("您当前选择的城市是{0}，如需要使用附近优惠券功能，请切换城市到{1}。", App.CurCity.Name, curlocation.City.Name));
                        shouldShowCityAlert = false;
                        App.PromoListView.ClearData();
                        tb_NoResultHint.Visibility = Visibility.Visible;
                        LP_Category.IsEnabled = false;
                        LP_Range.IsEnabled = false;
                    }
                    else if (!isPageLoaded[0])
                    {
                        // A later update while the first request is on its way starts no other.
                        if (IsBusy) return;
                        ShowLoading(0, "载入中");
                        App.PromoListView.ClearData();
                        startindex = 0;
                        lpTask = new APILocalPromoTask();
                        lpTask.Completed += ShowLocalPromoList;
                        lpTask.Retring += TaskRetring;
                        lpTask.Page = this;
                        lpTask.Failed += lpTaskFailed;
                        lpTask.getLocalPromo(App.CurCity.ID, curlocation.Lat, curlocation.Lng, range, startindex, category);
                    }
                    else
                    {
                        // Once loaded, a location update does not reload; it only refreshes the
                        // empty-result hint and picker state.
                        if (App.PromoListView.Items.Count == 0)
                        {
                            tb_NoResultHint.Visibility = Visibility.Visible;
                            LP_Category.IsEnabled = false;
                            LP_Range.IsEnabled = false;
                        }
                        else
                        {
                            tb_NoResultHint.Visibility = Visibility.Collapsed;
                        }
                    }
                }
                );
        }

        private void PromoList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // The navigation passes the shop ID and the coupon's CID to the shop page.
                VMPromoItem item = (VMPromoItem)((ListBox)sender).SelectedItem;
                string uriString = "/DPShopInfoPage.xaml?id={0}&pid={1}";
                uriString = string.Format(uriString, item.ShopID, item.CID);
                NavigationService.Navigate(new Uri(uriString, UriKind.Relative));
                App.TrackEvent("coupon", "coupon_item");
            }
        }

        private void ScrollViewer_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            ScrollViewer scrollviewer = (ScrollViewer)sender;
            // Fires when the user lifts a finger within App.ScrollOffset of the end; with
            // ScrollableHeight 2000 and a ScrollOffset of 100, any VerticalOffset from 1900 up
            // loads more.
            if ((scrollviewer.VerticalOffset + App.ScrollOffset) >= scrollviewer.ScrollableHeight)
            {
                // The tab is picked by its header text, so these case strings must match the pivot
                // headers exactly.
                switch ((pvt_root.SelectedItem as PivotItem).Header as string)
                {
                    case "附近优惠":
                        if (App.PromoListView.Items.Count > 0)
                        {
                            // No request is sent while one is running or after the server reported
                            // the end, and only when the list already holds items, so paging never
                            // starts before the first page.
                            if (!this.IsEnd && !this.IsBusy)
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    ShowLoading(0, "载入中");
                                    lastLocalItem = App.PromoListView.Items[App.PromoListView.Items.Count - 1];
                                    lpTask = new APILocalPromoTask();
                                    lpTask.Completed += ShowLocalPromoList;
                                    lpTask.Retring += TaskRetring;
                                    lpTask.Page = this;
                                    lpTask.Failed += lpTaskFailed;
                                    // Paging uses App.CurLocation rather than the location from
                                    // the event that started the first page.
                                    lpTask.getLocalPromo(App.CurCity.ID, App.CurLocation.Lat, App.CurLocation.Lng, range, startindex, category);
                                });
                            }
                        }
                        break;
                    case "最热优惠":
                        if (App.HotPromoListView.Items.Count > 0)
                        {
                            if (!IsEnd2 && !IsBusy2)
                            {
                                Dispatcher.BeginInvoke(() =>
                                {
                                    ShowLoading(1, "载入中");
                                    lastHotItem = App.HotPromoListView.Items[App.HotPromoListView.Items.Count - 1];
                                    spTask = new APISearchPromoTask();
                                    spTask.Completed += ShowHotPromo;
                                    spTask.Retring += TaskRetring;
                                    spTask.Page = this;
                                    spTask.Failed += spTaskFailed;
                                    // The hot list is fetched through a search call keyed by the
                                    // city ID with the suffix "_2".
                                    spTask.SearchPromo(App.CurCity.ID + "_2", startindex2, "");
                                });
                            }
                        }
                        break;

                }
            }


        }

        private void ShowLocalPromoList(object sender, objEventArgs e)
        {
            APILocalPromoTask task = sender as APILocalPromoTask;
            // A cancelled task's answer is dropped so it cannot overwrite a list the user has
            // left.
            if (task.isCancled) return;
            PromoList promoList = (PromoList)e.msg;
            Dispatcher.BeginInvoke(() =>
            {
                // With startindex 0 this is a first page: the list is replaced and the hint and
                // pickers are set from whether it is empty.
                if (startindex == 0)
                {
                    App.PromoListView.ClearData();
                    if (promoList.List.Count == 0)
                    {
                        tb_NoResultHint.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tb_NoResultHint.Visibility = Visibility.Collapsed;
                        LP_Category.Visibility = Visibility.Visible;
                        LP_Range.Visibility = Visibility.Visible;
                    }
                }
                // The server's NextStartIndex drives paging; if the first page answers with 20,
                // the next scroll requests from 20.
                startindex = promoList.NextStartIndex;
                IsEnd = promoList.IsEnd;
                App.PromoListView.LoadData(promoList, new Point(App.CurLocation.Lat, App.CurLocation.Lng));
                HideLoading(0);
                if (App.PromoListView.Items.Count == 0)
                {
                    LP_Range.IsEnabled = false;
                    LP_Category.IsEnabled = false;
                }
                // The flag is cleared before the pickers get new items and selections, and set
                // again at the end, so LP_SelectionChanged ignores the selection changes made here
                // instead of starting another request.
                isPageLoaded[0] = false;
                if (promoList.CategoryNavs != null && promoList.CategoryNavs.Count > 0)
                {
                    List<Pair> CategoryList = new List<Pair>();
                    CategoryList.Add(new Pair { ID = "0", Name = "全部分类" });
                    promoList.CategoryNavs.ForEach(c => CategoryList.Add(new Pair { ID = c.ID.ToString(), Name = c.Name }));
                    LP_Category.ItemsSource = CategoryList;
                    // If the current category is not among the returned ones, SingleOrDefault
                    // yields null and the picker shows no selection.
                    LP_Category.SelectedItem = CategoryList.SingleOrDefault(c => c.ID == category.ToString());
                    List<Pair> RangeList = new List<Pair>();
                    RangeList.Add(new Pair { ID = "500", Name = "附近500米" });
                    RangeList.Add(new Pair { ID = "1000", Name = "附近1000米" });
                    RangeList.Add(new Pair { ID = "2000", Name = "附近2000米" });
                    RangeList.Add(new Pair { ID = "5000", Name = "附近5000米" });
                    LP_Range.ItemsSource = RangeList;
                    LP_Range.SelectedItem = RangeList.SingleOrDefault(r => r.ID == range.ToString());
                }
                if (lastLocalItem != null) LB_LocalPromoList.ScrollIntoView(lastLocalItem);
                isPageLoaded[0] = true;
            });
        }
        private void ShowHotPromo(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled) return;
            PromoList promoList = (PromoList)e.msg;
            Dispatcher.BeginInvoke(() =>
            {
                if (startindex2 == 0)
                {
                    App.HotPromoListView.ClearData();
                    if (promoList.List.Count == 0)
                    {
                        tb_NoResultHint.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tb_NoResultHint.Visibility = Visibility.Collapsed;
                    }
                }
                startindex2 = promoList.NextStartIndex;
                IsEnd2 = promoList.IsEnd;
                // Distances are computed only when a location is known; otherwise LoadData gets
                // null.
                if (App.CurLocation != null)
                {
                    App.HotPromoListView.LoadData(promoList, new Point(App.CurLocation.Lat, App.CurLocation.Lng));
                }
                else
                {
                    App.HotPromoListView.LoadData(promoList, null);
                }
                HideLoading(1);
                if (lastHotItem != null)
                    LB_HotPromoList.ScrollIntoView(lastHotItem);
                HideLoading(1);
                isPageLoaded[1] = true;
               
            });
        }

        /// <summary>
        /// Shows only the hint and progress bar without setting any busy flag, so it cannot block
        /// paging.
        /// </summary>
        private void ShowLoading(string hint)
        {
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }
        /// <summary>
        /// Index 0 marks the local list busy and disables its pickers so no second request starts;
        /// index 1 marks the hot list busy.
        /// </summary>
        private void ShowLoading(int index,string hint = "载入中")
        {
            switch (index)
            {
                case 0:IsBusy = true;LP_Range.IsEnabled = false;LP_Category.IsEnabled = false;break;
                case 1: IsBusy2 = true; break;
            }
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        /// <summary>
        /// Reverses ShowLoading for the given index; it is called on success, on failure and on
        /// leaving the page, so the busy flags do not stay set.
        /// </summary>
        private void HideLoading(int index)
        {
            switch (index)
            {
                case 0:LP_Range.IsEnabled = true;LP_Category.IsEnabled = true;IsBusy = false;break;
                case 1: IsBusy2 = false; break;
            }
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
        }

        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The hint is shared by both tabs, so it is hidden first and set again for the tab now
            // shown.
            tb_NoResultHint.Visibility = Visibility.Collapsed;
            PivotItem selectitem = ((Pivot)sender).SelectedItem as PivotItem;
            switch (selectitem.Header as string)
            {
                case "最热优惠":
                    // The hot tab loads once; later visits only show or hide the empty-result hint
                    // from the items already held.
                    if (!isPageLoaded[1])
                    {
                        App.HotPromoListView.ClearData();
                        ShowLoading(1, "载入中");
                        startindex2 = 0;
                        spTask = new APISearchPromoTask();
                        spTask.Completed += ShowHotPromo;
                        spTask.Retring += TaskRetring;
                        spTask.Page = this;
                        spTask.Failed += spTaskFailed;
                        spTask.SearchPromo(App.CurCity.ID + "_2", startindex2, "");
                    }
                    else if (App.HotPromoListView.Items.Count == 0)
                    {
                        tb_NoResultHint.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tb_NoResultHint.Visibility = Visibility.Collapsed;
                    }
                    App.TrackEvent("coupon", "coupon_tab_hot");
                    break;
                default:
                    // Without a known location the tab shows a locating hint, and the first
                    // location update loads the list.
                    if (App.CurLocation != null)
                        UpdateLocalPromo(this, new objEventArgs(App.CurLocation));
                    else
                    {
                        ShowLoading("正在定位");
                    }
                    App.TrackEvent("coupon", "coupon_tab_nearby");
                    break;
            }
        }

        private void LP_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Requires a finished first local load and an actual added item, so clearing or
            // refilling the pickers does not trigger a request.
            if (isPageLoaded[0] && e.AddedItems.Count > 0)
            {
                // The category picker has no selection when the last answer lacked the current
                // category; the category then stays as it is.
                if (LP_Category.SelectedItem != null)
                {
                    // Pair IDs are strings; ToInteger turns them back into the numbers sent to the
                    // server.
                    category = (LP_Category.SelectedItem as Pair).ID.ToInteger();
                }
                range = (LP_Range.SelectedItem as Pair).ID.ToInteger();
                ShowLoading(0, "载入中");
                App.PromoListView.ClearData();
                // A new range or category restarts paging from the first page.
                startindex = 0;
                lpTask = new APILocalPromoTask();
                lpTask.Completed += ShowLocalPromoList;
                lpTask.Retring += TaskRetring;
                lpTask.Page = this;
                lpTask.Failed += lpTaskFailed;
                lpTask.getLocalPromo(App.CurCity.ID, App.CurLocation.Lat, App.CurLocation.Lng, range, startindex, category);
                App.TrackEvent("coupon", "coupon_item");
            }
        }

        protected void spTaskFailed(object sender, objEventArgs e)
        {
            // Failures of cancelled tasks are ignored. Otherwise the server message is shown and
            // the matching loading state is cleared, which lets the user scroll to retry.
            if (((NetworkService)sender).isCancled) return;
            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading(1);
            });
        }

        protected void lpTaskFailed(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled) return;
            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading(0);
            });
        }

        /// <summary>
        /// Only changes the hint text; busy flags stay set while the task retries.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            // Pinning looks up the tile the same way OnNavigatedTo does; an existing tile gets new
            // images, otherwise a new one is created for this page.
            ShellTile tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains(NavigationService.Source.ToString()));
            if (tile == null)
            {
                StandardTileData FlipTileData = new StandardTileData
                {
                    BackgroundImage = new Uri("coupon.png", UriKind.Relative),
                    BackBackgroundImage = new Uri("coupon_dp.png", UriKind.Relative)
                };
                ShellTile.Create(new Uri("/DPPromoPage.xaml", UriKind.Relative), FlipTileData);
            }
            else
            {
                StandardTileData FlipTileData = new StandardTileData
                {
                    BackgroundImage = new Uri("coupon.png", UriKind.Relative),
                    BackBackgroundImage = new Uri("coupon_dp.png", UriKind.Relative)
                };
                tile.Update(FlipTileData);

            }
        }
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
            // When there is no page to go back to, Back would leave the app, so the user is asked
            // first; choosing Cancel keeps the page.
            if (NavigationService.CanGoBack == false)
            {
                MessageBoxResult result =
                    MessageBox.Show("确定要退出优享城市网吗？", "",
                        MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }

    }
}
