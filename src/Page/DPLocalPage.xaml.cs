/*
 * A Windows Phone pivot page of nearby features, with a category tab, a coupon (promo) tab and a
 * recommended-dish tab. The coupon and dish tabs fetch paged results through APILocalPromoTask and
 * APILocalDishTask. Location updates come in through App.onLocationChanged, which feeds
 * ShowLocation, UpdateLocalPromo and UpdateLocalDish; Pivot_SelectionChanged calls the same
 * methods directly when a location is already known. Task callbacks queue their UI work with
 * Dispatcher.BeginInvoke and store results in shared App lists and views. The coupon tab tracks
 * paging with startindex, IsEnd and the base IsBusy flag, which ShowLoading and HideLoading
 * toggle. The dish tab uses its own startindex2, IsEnd2 and IsBusy2.
 */
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPLocalPage : DPPageBase
    {
        #region MemberVariable
        /// <summary>
        /// Last coupon shown before a next-page request. ShowPromoList scrolls back to it so the
        /// list does not jump once the new items are appended.
        /// </summary>
        private VMPromoItem lastPromoItem;
        /// <summary>
        /// Last dish shown before a next-page request, scrolled back into view by ShowDishList.
        /// </summary>
        private VMIconItem lastDishItem;
        /// <summary>
        /// Search radius for coupons, sent with every promo request. Its starting value of 500
        /// matches the first entry of the range picker that ShowPromoList builds, so that entry is
        /// selected initially.
        /// </summary>
        private int range = 500;
        /// <summary>
        /// Load flags: index 0 is set by ShowLocation, index 1 guards the coupon tab and its
        /// pickers, index 2 the dish tab. All three are cleared in OnRemovedFromJournal.
        /// </summary>
        private bool[] isPageLoaded = new bool[3];

        /// <summary>
        /// Index 0 is the dish tab and index 1 is the coupon tab, which differs from isPageLoaded.
        /// Once an alert is shown, the flag stays false for this page instance, so later updates
        /// whose city is resolved only show the hint.
        /// </summary>
        private bool[] shouldShowCityAlert = new bool[] { true, true };

        /// <summary>
        /// Start index of the next coupon page. A value of 0 makes ShowPromoList replace
        /// App.PromoList instead of appending to it.
        /// </summary>
        private int startindex;
        /// <summary>
        /// Start index of the next dish page, used the same way by ShowDishList.
        /// </summary>
        private int startindex2;

        /// <summary>
        /// Coupon category filter sent with each promo request. 0 matches the "all" entry that
        /// ShowPromoList puts first in the category picker.
        /// </summary>
        private int category;

        //IsEnd has been define in DPPageBase
        private bool IsEnd2;
        //IsBusy has been define in DPPageBase
        private bool IsBusy2;

        /// <summary>
        /// The most recent request of each kind. Callbacks check isCancled on these fields, so
        /// assigning a new task also changes what an older task's callback sees.
        /// </summary>
        private APILocalCategoryTask lcTask;
        private APILocalPromoTask lpTask;
        private APILocalDishTask ldTask;
        #endregion

        #region Construct & Destruct
        /// <summary>
        /// Binds each list box to its shared App view model, so data loaded earlier in the app
        /// session shows up without a new request.
        /// </summary>
        public DPLocalPage()
        {
            InitializeComponent();
            LB_LocalCategory.DataContext = App.LocalCategoryListView;
            LB_PromoList.DataContext = App.PromoListView;
            LB_LocalDish.DataContext = App.LocalDishListView;
        }
        #endregion

        #region Page Events
        /// <summary>
        /// Subscribes to location updates and hides any tab the current city does not support.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // These handlers are removed again in OnNavigatedFrom. Keeping the pair balanced stops
            // a revisited page from handling each location event twice, and stops it reacting
            // while it is not shown.
            App.onLocationChanged += ShowLocation;
            App.onLocationChanged += UpdateLocalPromo;
            App.onLocationChanged += UpdateLocalDish;
            //初始化状态
            LB_LocalCategory.SelectedItem = null;
            LB_PromoList.SelectedItem = null;
            LB_LocalDish.SelectedItem = null;

            // Bit 4 of the city flag enables coupons and bit 6 enables dishes; the shift binds
            // tighter than the &. For example, Flag 16 (binary 10000) keeps the coupon tab, but
            // bit 6 is 0, so the dish tab is removed. The Contains check keeps a repeat visit from
            // removing an item twice.
            if ((App.CurCity.Flag >> 4 & 1) == 0 && pvt_root.Items.Contains(PI_Promo))
            {
                pvt_root.Items.Remove(PI_Promo);
            }

            if ((App.CurCity.Flag >> 6 & 1) == 0 && pvt_root.Items.Contains(PI_Dish))
            {
                pvt_root.Items.Remove(PI_Dish);
            }
        }

        /// <summary>
        /// Unsubscribes, then cancels any request still running, so its Completed or Failed
        /// callback returns early on the isCancled check.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            App.onLocationChanged -= ShowLocation;
            App.onLocationChanged -= UpdateLocalPromo;
            App.onLocationChanged -= UpdateLocalDish;

            // HideLoading also clears the base IsBusy flag. Without it a cancelled coupon fetch
            // would leave paging blocked on return.
            if (lcTask != null)
            {
                lcTask.Cancel();
                HideLoading();
            }

            if (lpTask != null)
            {
                lpTask.Cancel();
                HideLoading();
            }

            if (ldTask != null)
            {
                ldTask.Cancel();
                IsBusy2 = false;
                HideLoading();
            }
        }

        /// <summary>
        /// Once the page leaves the back stack, every tab is marked unloaded, so the next visit
        /// fetches again.
        /// </summary>
        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);

            isPageLoaded[0] = false;
            isPageLoaded[1] = false;
            isPageLoaded[2] = false;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// 更新定位数据
        /// </summary>
        protected void ShowLocation(object sender, objEventArgs e)
        {
            WPLib.Entity.Location curlocation = (WPLib.Entity.Location)e.msg;
            // The location event may not arrive on the UI thread, so the UI work is queued on the
            // Dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                BottomBarShow(curlocation.Address);
                isPageLoaded[0] = true;
            });
        }

        private void ShowLocalCategory(object sender, objEventArgs e)
        {
            // A cancelled request drops its result instead of overwriting the category list.
            if (lcTask.isCancled)
            {
                return;
            }

            List<Category> categoryList = (List<Category>)e.msg;
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                App.LocalCategoryListView.ClearData();
                App.LocalCategoryListView.LoadData(categoryList);
            });
        }

        /// <summary>
        /// On Enter, opens the shop list page with the typed keyword, but only when a located city
        /// exists and equals the selected city.
        /// </summary>
        private void tb_keyword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (App.CurLocation == null || App.CurLocation.City == null)
                {
                    MessageBox.Show("无法获取您当前的准确位置，请稍后再试。");
                    return;
                }
                if (App.CurLocation.City.ID != App.CurCity.ID)
                {
                    MessageBox.Show("您当前选择的城市是" + App.CurCity.Name + "，如需要使用附近功能，请切换城市到" + App.CurLocation.City.Name + "。");
                    return;
                }
                // The keyword is URI-escaped before it goes into the query string, and the escaped
                // form is also what gets tracked.
                string keyword = Uri.EscapeDataString(tb_keyword.Text);
                string url = string.Format("/DPShopListPage.xaml?type={0}&keyword={1}&region={2}&category={3}", "local", keyword, 0, 0);
                tb_keyword.Text = string.Empty;
                NavigationService.Navigate(new Uri(url, UriKind.Relative));
                App.TrackEvent("nearby", "nearby_keyword", keyword, 0);
            }
        }

        /// <summary>
        /// Opens the nearby shop list for the tapped category, after the same location and city
        /// checks as the keyword search.
        /// </summary>
        private void LocalCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VMIconItem item = (sender as ListBox).SelectedItem as VMIconItem;
            if (item != null)
            {
                if (App.CurLocation == null || App.CurLocation.City == null)
                {
                    MessageBox.Show("无法获取您当前的准确位置，请稍后再试。");
                    // Clearing the selection on a failed check lets the user tap the same item
                    // again. SelectionChanged fires only when the selection actually changes.
                    LB_LocalCategory.SelectedItem = null;
                    return;
                }
                if (App.CurLocation.City.ID != App.CurCity.ID)
                {
                    MessageBox.Show("您当前选择的城市是" + App.CurCity.Name + "，如需要使用附近功能，请切换城市到" + App.CurLocation.City.Name + "。");
                    LB_LocalCategory.SelectedItem = null;
                    return;
                }
                App.ShopListView.ClearData();
                string url = "/DPShopListPage.xaml?type=local&keyword={0}&category={1}&region={2}&sort={3}";
                url = string.Format(url, "", item.CID, 0, "");
                NavigationService.Navigate(new Uri(url, UriKind.Relative));
                // A category ID of "0" is tracked as the "more" entry; every other ID is tracked
                // as a normal category.
                if (item.CID == "0")
                {
                    App.TrackEvent("nearby", "nearby_category_more", item.Text, 0);
                }
                else
                {
                    App.TrackEvent("nearby", "nearby_category", item.Text, 0);
                }
            }
        }
        #endregion

        #region 优惠券
        private void PromoList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reacts only when an item was added. Setting SelectedItem to null, as OnNavigatedTo
            // does, raises this event with no added items.
            if (e.AddedItems.Count > 0)
            {
                VMPromoItem item = (VMPromoItem)((ListBox)sender).SelectedItem;
                string url = "/DPShopInfoPage.xaml?id={0}&pid={1}";
                // The shop ID and the coupon's CID go into the shop info URL as id and pid.
                url = string.Format(url, item.ShopID, item.CID);
                NavigationService.Navigate(new Uri(url, UriKind.Relative));
            }
        }

        /// <summary>
        /// Loads the next coupon page once the scroll position reaches the bottom at the end of a
        /// gesture.
        /// </summary>
        private void ScrollViewer_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            //判断是否滑动到底部,允许1像素误差
            // Requires an initial page, which also keeps the Items[Count - 1] read below in range.
            if (scrollViewer.VerticalOffset + 1.0 >= scrollViewer.ScrollableHeight && App.PromoListView.Items.Count > 0)
            {
                // IsEnd comes from the last page received. IsBusy is set by ShowLoading, so a
                // gesture during any running load is ignored.
                if (IsEnd || IsBusy)
                {
                    return;
                }
                // ShowLoading sets IsBusy right away, before the queued fetch runs. A second
                // gesture in that gap therefore returns early instead of starting a duplicate
                // request.
                ShowLoading("载入中");
                Dispatcher.BeginInvoke(() =>
                {
                    lastPromoItem = App.PromoListView.Items[App.PromoListView.Items.Count - 1];
                    lpTask = new APILocalPromoTask
                    {
                        Completed = ShowPromoList,
                        Retring = TaskRetring,
                        Page = this,
                        Failed = lpTaskFailed
                    };
                    // Uses the stored startindex, range and category, so the new page continues
                    // the current filter from where the last page ended.
                    lpTask.getLocalPromo(
                          App.CurCity.ID,
                          App.CurLocation.Lat,
                          App.CurLocation.Lng,
                          range,
                          startindex,
                          category
                      );
                });
            }
        }

        /// <summary>
        /// 更新附近优惠券数据
        /// </summary>
        private void UpdateLocalPromo(object sender, objEventArgs e)
        {
            WPLib.Entity.Location curlocation = (WPLib.Entity.Location)e.msg;
            Dispatcher.BeginInvoke(() =>
            {
                // Only the visible coupon tab reacts; location events received on other tabs are
                // ignored here.
                if (pvt_root.SelectedItem == PI_Promo)
                {
                    // If the located city differs from the selected city the first time, the user
                    // is alerted, the coupon list is emptied and the pickers are disabled. Nothing
                    // is requested.
                    if (shouldShowCityAlert[1] && curlocation.City != null && curlocation.City.ID != (App.CurCity.ID))
                    {
                        MessageBox.Show("您当前选择的城市是" + App.CurCity.Name + "，如需要使用附近功能，请切换城市到" + curlocation.City.Name + "。");
                        shouldShowCityAlert[1] = false;
                        App.PromoListView.ClearData();
                        tb_NoResultHint.Visibility = Visibility.Visible;
                        tb_NoResultHint.Text = "请切换城市到" + curlocation.City.Name;
                        LP_Category.IsEnabled = false;
                        LP_Range.IsEnabled = false;
                        return;
                    }
                    else if (!shouldShowCityAlert[1] && curlocation.City != null)
                    {
                        tb_NoResultHint.Visibility = Visibility.Visible;
                        tb_NoResultHint.Text = "请切换城市到" + curlocation.City.Name;
                        LP_Category.IsEnabled = false;
                        LP_Range.IsEnabled = false;
                        return;
                    }

                    // Fetches only if the tab has not loaded yet. Otherwise it just shows the
                    // no-result hint if the stored coupon list is empty.
                    if (!isPageLoaded[1])
                    {
                        ShowLoading("载入中");
                        App.PromoListView.ClearData();
                        lpTask = new APILocalPromoTask
                        {
                            Completed = ShowPromoList,
                            Retring = TaskRetring,
                            Page = this,
                            Failed = lpTaskFailed
                        };
                        lpTask.getLocalPromo(
                            App.CurCity.ID,
                            curlocation.Lat,
                            curlocation.Lng,
                            range,
                            startindex,
                            category
                        );
                    }
                    else
                    {
                        if (App.PromoList.Count == 0)
                        {
                            tb_NoResultHint.Visibility = Visibility.Visible;
                            tb_NoResultHint.Text = "没有找到合适的优惠券";
                            LP_Category.IsEnabled = false;
                            LP_Range.IsEnabled = false;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Handles a received coupon page: it stores the results, advances paging, fills the list
        /// and rebuilds the filter pickers.
        /// </summary>
        private void ShowPromoList(object sender, objEventArgs e)
        {
            // isCancled is read on the current lpTask field. That is the task that OnNavigatedFrom
            // cancelled or the one most recently created.
            if (lpTask.isCancled)
            {
                return;
            }
            PromoList promoList = (PromoList)e.msg;
            Dispatcher.BeginInvoke(() =>
            {
                // A start index of 0 means a fresh search (from LP_SelectionChanged or the first
                // load), so the stored list is replaced. Any other value means a later page, which
                // is appended.
                if (startindex == 0)
                {
                    App.PromoList = promoList.List;
                    if (promoList.List.Count == 0)
                    {
                        tb_NoResultHint.Visibility = Visibility.Visible;
                        tb_NoResultHint.Text = "没有找到合适的优惠券";
                    }
                    else
                    {
                        tb_NoResultHint.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    App.PromoList.AddRange(promoList.List);
                }
                // Paging state is taken from the response. The next scroll request starts at
                // NextStartIndex and stops once IsEnd is true.
                startindex = promoList.NextStartIndex;
                IsEnd = promoList.IsEnd;
                App.PromoListView.LoadData(promoList);
                // The flag stays false while the picker ItemsSource and SelectedItem are reset.
                // Those assignments raise LP_SelectionChanged, which checks this flag and would
                // otherwise start a new request in a loop.
                isPageLoaded[1] = false;
                if (promoList.CategoryNavs != null && promoList.CategoryNavs.Count > 0)
                {
                    List<Pair> CategoryList = new List<Pair>();

                    // An "all" entry with ID "0" is placed first so that category 0 has a matching
                    // item in the picker.
                    CategoryList.Add(new Pair
                                 {
                                     ID = "0",
                                     Name = "全部分类"
                                 }
                             );

                    promoList.CategoryNavs.ForEach(c =>
                        {
                            CategoryList.Add(new Pair
                                 {
                                     ID = c.ID.ToString(),
                                     Name = c.Name
                                 }
                             );
                        });

                    LP_Category.ItemsSource = CategoryList;
                    // Restores the current filter in the picker. For example, with category 0 the
                    // "all" entry is selected. SingleOrDefault yields null if no entry matches.
                    LP_Category.SelectedItem = CategoryList.SingleOrDefault(
                                                          c => c.ID == category.ToString()
                                                      );
                    // The range choices are fixed at 500, 1000, 2000 and 5000 metres. Their IDs
                    // are read back as the range value in LP_SelectionChanged.
                    List<Pair> rangeList = new List<Pair>();
                    rangeList.Add(new Pair
                                 {
                                     ID = "500",
                                     Name = "附近500米"
                                 }
                             );
                    rangeList.Add(new Pair
                    {
                        ID = "1000",
                        Name = "附近1000米"
                    }
                             );
                    rangeList.Add(new Pair
                    {
                        ID = "2000",
                        Name = "附近2000米"
                    }
                             );
                    rangeList.Add(new Pair
                    {
                        ID = "5000",
                        Name = "附近5000米"
                    }
                             );
                    LP_Range.ItemsSource = rangeList;
                    LP_Range.SelectedItem = rangeList.SingleOrDefault(
                                                          r => r.ID == range.ToString()
                                                      );
                }
                // HideLoading re-enables both pickers, which is why the empty-list check below has
                // to run after it to disable them again.
                HideLoading();
                // Brings the item that was last before the request back into view after the
                // appended page.
                if (lastPromoItem != null)
                {
                    LB_PromoList.ScrollIntoView(lastPromoItem);
                }
                isPageLoaded[1] = true;
                if (App.PromoList.Count == 0)
                {
                    LP_Category.IsEnabled = false;
                    LP_Range.IsEnabled = false;
                }
            });
        }

        /// <summary>
        /// Restarts the coupon search when the user picks another category or range.
        /// </summary>
        private void LP_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the events raised while ShowPromoList rebuilds the pickers, and any raised
            // before the first load.
            if (isPageLoaded[1])
            {
                category = Extension.ToInteger((LP_Category.SelectedItem as Pair).ID);
                range = Extension.ToInteger((LP_Range.SelectedItem as Pair).ID);
                ShowLoading("载入中");
                App.PromoListView.ClearData();
                // Resetting to 0 makes ShowPromoList replace the stored list instead of appending
                // to it.
                startindex = 0;
                lpTask = new APILocalPromoTask
                    {
                        Completed = ShowPromoList,
                        Retring = TaskRetring,
                        Page = this,
                        Failed = lpTaskFailed
                    };
                lpTask.getLocalPromo(
                    App.CurCity.ID,
                        App.CurLocation.Lat,
                        App.CurLocation.Lng,
                        range,
                        startindex,
                        category
                    );
            }
        }
        #endregion

        #region 推荐菜
        /// <summary>
        /// Loads the next dish page at the bottom of the list, using App.ScrollOffset as the
        /// tolerance.
        /// </summary>
        private void DishList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            if (scrollViewer.VerticalOffset + App.ScrollOffset >= scrollViewer.ScrollableHeight && App.LocalDishListView.Items.Count > 0)
            {
                if (IsEnd2 || IsBusy2)
                {
                    return;
                }
                // The dish tab has its own busy flag. It is cleared in ShowDishList, in
                // ldTaskFailed and when OnNavigatedFrom cancels the task.
                IsBusy2 = true;
                ShowLoading("载入中");
                Dispatcher.BeginInvoke(() =>
                {
                    lastDishItem = App.LocalDishListView.Items[App.LocalDishListView.Items.Count - 1];
                    ldTask = new APILocalDishTask
                        {
                            Completed = ShowDishList,
                            Retring = TaskRetring,
                            Page = this,
                            Failed = ldTaskFailed
                        };
                    // Passes the host content's width and height as integers together with the
                    // dish start index.
                    ldTask.getLocalDish(
                        App.CurCity.ID,
                            App.CurLocation.Lat,
                            App.CurLocation.Lng,
                            startindex2,
                            (int)Application.Current.Host.Content.ActualWidth,
                            (int)Application.Current.Host.Content.ActualHeight,
                            0
                        );
                });
            }
        }

        /// <summary>
        /// 更新附近推荐菜数据
        /// </summary>
        private void UpdateLocalDish(object sender, objEventArgs e)
        {
            // Loads the first dish page for the given location when the dish tab is visible,
            // following the same city-alert rules as UpdateLocalPromo.
            WPLib.Entity.Location curlocation = (WPLib.Entity.Location)e.msg;
            Dispatcher.BeginInvoke(() =>
            {
                if (pvt_root.SelectedItem == PI_Dish)
                {
                    if (shouldShowCityAlert[0] && curlocation.City != null && curlocation.City.ID != (App.CurCity.ID))
                    {
                        MessageBox.Show("您当前选择的城市是" + App.CurCity.Name + "，如需要使用附近功能，请切换城市到" + curlocation.City.Name + "。");
                        shouldShowCityAlert[0] = false;
                        App.LocalDishListView.ClearData();
                        tb_NoResultHint.Visibility = Visibility.Visible;
                        tb_NoResultHint.Text = "请切换城市到" + curlocation.City.Name;
                        return;
                    }
                    else if (!shouldShowCityAlert[0] && curlocation.City != null)
                    {
                        tb_NoResultHint.Visibility = Visibility.Visible;
                        tb_NoResultHint.Text = "请切换城市到" + curlocation.City.Name;
                        return;
                    }

                    // The first load resets startindex2 so that ShowDishList replaces
                    // App.LocalDishList instead of appending to it.
                    if (!isPageLoaded[2])
                    {
                        ShowLoading("载入中");
                        App.LocalDishListView.ClearData();
                        startindex2 = 0;
                        ldTask = new APILocalDishTask
                            {
                                Completed = ShowDishList,
                                Retring = TaskRetring,
                                Page = this,
                                Failed = ldTaskFailed
                            };
                        ldTask.getLocalDish(
                            App.CurCity.ID,
                                curlocation.Lat,
                                curlocation.Lng,
                                startindex2,
                                (int)Application.Current.Host.Content.ActualWidth,
                                (int)Application.Current.Host.Content.ActualHeight,
                                0
                            );
                    }
                    else
                    {
                        if (App.LocalDishList.Count == 0)
                        {
                            tb_NoResultHint.Visibility = Visibility.Visible;
                            tb_NoResultHint.Text = "没有找到合适的推荐菜";
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Stores a received dish page, advances startindex2 and IsEnd2, and appends the page to
        /// the view.
        /// </summary>
        private void ShowDishList(object sender, objEventArgs e)
        {
            if (ldTask.isCancled)
            {
                return;
            }
            LocalDishList dishList = (LocalDishList)e.msg;
            Dispatcher.BeginInvoke(() =>
            {
                // A start index of 0 replaces the stored dish list and sets the no-result hint;
                // any later page is appended.
                if (startindex2 == 0)
                {
                    App.LocalDishList = dishList.List;
                    if (dishList.List.Count == 0)
                    {
                        tb_NoResultHint.Visibility = Visibility.Visible;
                        tb_NoResultHint.Text = "没有找到合适的推荐菜";
                    }
                    else
                    {
                        tb_NoResultHint.Visibility = Visibility.Collapsed;
                    }
                }
                else
                {
                    App.LocalDishList.AddRange(dishList.List);
                }
                startindex2 = dishList.NextStartIndex;
                IsEnd2 = dishList.IsEnd;
                // LoadData appends, so only the page just received is added.
                App.LocalDishListView.LoadData(dishList.List);
                // Clears any selection left after loading so that the next tap raises
                // SelectionChanged.
                LB_LocalDish.SelectedItem = null;
                // Clearing IsBusy2 here allows the next scroll gesture to request another page.
                IsBusy2 = false;
                HideLoading();
                if (lastDishItem != null)
                {
                    LB_LocalDish.ScrollIntoView(lastDishItem);
                }
                isPageLoaded[2] = true;
            });
        }

        /// <summary>
        /// Opens the shop info page with the dish's CID as the shop ID and pid 0; it needs only a
        /// known location, not a city match.
        /// </summary>
        private void LB_LocalDish_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VMIconItem item = (sender as ListBox).SelectedItem as VMIconItem;
            if (item != null)
            {
                if (App.CurLocation == null)
                {
                    MessageBox.Show("无法获取您当前的准确位置，请稍后再试。");
                    return;
                }
                App.ShopListView.ClearData();
                string url = "/DPShopInfoPage.xaml?id={0}&pid=0";
                url = string.Format(url, item.CID);
                NavigationService.Navigate(new Uri(url, UriKind.Relative));
            }
        }
        #endregion

        /// <summary>
        /// Hides the address text and runs the locating progress bar in white.
        /// </summary>
        protected void BottomBarLoading()
        {
            this.txtCurAddress.Visibility = System.Windows.Visibility.Collapsed;
            this.pbLocating.Foreground = new SolidColorBrush(Colors.White);
            this.pbLocating.IsIndeterminate = true;
        }

        /// <summary>
        /// Shows the given address and stops the locating progress bar.
        /// </summary>
        protected void BottomBarShow(string content)
        {
            this.txtCurAddress.Text = content;
            this.txtCurAddress.Visibility = System.Windows.Visibility.Visible;
            this.pbLocating.IsIndeterminate = false;
        }

        /// <summary>
        /// Marks the page busy, runs the progress bar, disables both coupon pickers and shows the
        /// hint text. Every fetch on this page, and the retry notice, goes through here.
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
            this.IsBusy = true;
            this.PB_Initial.IsIndeterminate = true;
            LP_Range.IsEnabled = false;
            LP_Category.IsEnabled = false;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Reverses ShowLoading. Because it re-enables the pickers, callers that need them disabled
        /// must do so after calling it.
        /// </summary>
        private void HideLoading()
        {
            tb_loadHint.Visibility = System.Windows.Visibility.Collapsed;
            this.PB_Initial.IsIndeterminate = false;
            LP_Range.IsEnabled = true;
            LP_Category.IsEnabled = true;
            this.IsBusy = false;
        }

        /// <summary>
        /// Reacts to a tab change by the tab's header text. Coupons and dishes load for the current
        /// location or wait for one, and the category tab loads categories once.
        /// </summary>
        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The hint is shared by all tabs, so it is hidden first; the load for the new tab
            // shows it again if needed.
            tb_NoResultHint.Visibility = Visibility.Collapsed;
            PivotItem item = (sender as Pivot).SelectedItem as PivotItem;
            switch (item.Header as string)
            {
                case "优惠券":
                    // When a location is already known, the update method is called directly with
                    // it. Otherwise the loading text stays until onLocationChanged brings a
                    // location.
                    if (App.CurLocation != null)
                    {
                        UpdateLocalPromo(this, new objEventArgs(App.CurLocation));
                    }
                    else
                    {
                        ShowLoading("正在定位");
                    }
                    App.TrackEvent("nearby", "nearby_coupon", null, 0);
                    break;
                case "推荐菜":
                    if (App.CurLocation != null)
                    {
                        UpdateLocalDish(this, new objEventArgs(App.CurLocation));
                    }
                    else
                    {
                        ShowLoading("正在定位");
                    }
                    App.TrackEvent("nearby", "nearby_dish", null, 0);
                    break;
                case "分类":
                // The category header and any unmatched header share this branch, so an unknown
                // tab behaves like the category tab.
                default:
                    // Categories are requested only while the shared category view reports no
                    // data, so returning to this tab reuses them.
                    if (!App.LocalCategoryListView.IsDataLoaded)
                    {
                        App.LocalCategoryListView.ClearData();
                        ShowLoading("载入中");
                        lcTask = new APILocalCategoryTask
                        {
                            Completed = ShowLocalCategory,
                            Retring = TaskRetring,
                            Page = this,
                            Failed = lcTaskFailed
                        };
                        lcTask.getLocalCategory(App.CurCity.ID);
                    }
                    LB_LocalCategory.SelectedItem = null;
                    // Shows the address in the bottom bar only when the location has a resolved
                    // city.
                    if (App.CurLocation != null && App.CurLocation.City != null)
                    {
                        ShowLocation(this, new objEventArgs(App.CurLocation));
                    }
                    break;
            }
        }

        /// <summary>
        /// Shows the failure message of the category request and ends the loading state, unless the
        /// request was cancelled.
        /// </summary>
        protected void lcTaskFailed(object sender, objEventArgs e)
        {
            if (lcTask.isCancled)
            {
                return;
            }
            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                            HideLoading();
                        });
        }

        /// <summary>
        /// Shows the failure message of the coupon request and ends loading, which also clears
        /// IsBusy so that scrolling can retry.
        /// </summary>
        protected void lpTaskFailed(object sender, objEventArgs e)
        {
            if (lpTask.isCancled)
            {
                return;
            }
            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        /// <summary>
        /// The dish failure handler also clears IsBusy2; otherwise the dish tab could never request
        /// another page.
        /// </summary>
        protected void ldTaskFailed(object sender, objEventArgs e)
        {
            if (ldTask.isCancled)
            {
                return;
            }
            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                IsBusy2 = false;
                HideLoading();
            });
        }

        /// <summary>
        /// Run when a task retries after a timeout; it shows the retry hint through ShowLoading on
        /// the UI thread.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }
    }
}
