/*
 * Drives a two-tab search page. Selecting the first pivot tab loads shop categories and the second
 * loads regions, each through an API task whose Completed, Retring and Failed callbacks update the
 * loading hint and the App-wide list views that the two ListBoxes bind to. A load starts only when
 * the matching list view reports it is not loaded, so results are reused until the city changes or
 * the list is cleared. Tapping an item or pressing Enter in a keyword box navigates to
 * DPShopListPage with query parameters. Leaving the page cancels any running task, and returning
 * reloads a list whose load was cut short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.ViewModel;
using System.Windows.Input;
using System.IO.IsolatedStorage;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPSearchPage : DPPageBase
    {
        /// <summary>
        /// Hold the latest category and region tasks so OnNavigatedFrom can cancel them and the
        /// failure handlers can check for cancellation; each stays null until its tab first needs
        /// loading.
        /// </summary>
        APICategoryTask cTask = null;
        APIRegionTask rTask = null;

        // 构造函数
        public DPSearchPage()
        {
            InitializeComponent();
            // The ListBoxes bind to App-wide list views, so loaded items outlive this page
            // instance.
            LB_ShopType.DataContext = App.ShopTypeListView;
            LB_Region.DataContext = App.HotRegionListView;
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Clearing the selection lets the user tap the same item again after returning; the
            // SelectionChanged this raises has no added items and the handlers below ignore it.
            this.LB_Region.SelectedItem = null;
            this.LB_ShopType.SelectedItem = null;

            // A list whose load OnNavigatedFrom cancelled is loaded again, since the pivot
            // selection does not change on return.
            if ((cTask != null && !App.ShopTypeListView.IsDataLoaded) || (rTask != null && !App.HotRegionListView.IsDataLoaded))
            {
                Pivot_SelectionChanged(pvt_root, null);
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // The hint is hidden here because the Failed handlers return early for a cancelled
            // task and would leave it showing.
            HideLoading();
            if (cTask != null)
            {
                cTask.Cancel();
            }
            if (rTask != null)
            {
                rTask.Cancel();
            }
        }

        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The sender is cast directly, so callers must pass the Pivot; OnNavigatedTo passes
            // pvt_root and a null e, which this handler never reads.
            Pivot pivot = (Pivot)sender;
            switch (pivot.SelectedIndex)
            {
                // Index 0 is the category tab and index 1 the region tab; any other index does
                // nothing.
                case 0:
                {
                    // 按类型搜索
                    if (!App.ShopTypeListView.IsDataLoaded)
                    {
                        ShowLoading("载入中");
                        // Old items are removed before the request so nothing is appended to a
                        // stale list; ClearData also resets the loaded flag.
                        App.ShopTypeListView.ClearData();
                        cTask = new APICategoryTask();
                        // All callbacks are set before getCategory starts the request for
                        // App.CurCity.ID.
                        cTask.Completed = ShowShopType;
                        cTask.Retring = TaskRetring;
                        cTask.Page = this;
                        cTask.Failed = cTaskFailed;
                        cTask.getCategory(App.CurCity.ID);
                    }
                    App.TrackEvent("search", "search_tab_category");
                    break;
                }
                case 1:
                {
                    // Same flow as the category tab, using the region list view and region
                    // callbacks.
                    if (!App.HotRegionListView.IsDataLoaded)
                    {
                        ShowLoading("载入中");
                        App.HotRegionListView.ClearData();
                        rTask = new APIRegionTask();
                        rTask.Completed = ShowHotRegion;
                        rTask.Retring = TaskRetring;
                        rTask.Page = this;
                        rTask.Failed = rTaskFailed;
                        rTask.getRegion(App.CurCity.ID);
                    }
                    App.TrackEvent("search", "search_tab_district");

                    break;
                }
            }
        }

        private void tb_keyword_c_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Escaping stops spaces, & or = from breaking the query string; for "a&b" the URL
                // gets keyword=a%26b, and that escaped form is also what gets tracked.
                string keyword = Uri.EscapeDataString(this.tb_keyword_c.Text);
                string url = string.Format("/DPShopListPage.xaml?type=search&keyword={0}&region=0&category=0", keyword);
                // The box is emptied before navigating, so it is blank when the user comes back.
                this.tb_keyword_c.Text = string.Empty;
                this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                App.TrackEvent("search", "search_category_keyword", keyword);
            }
        }

        private void tb_keyword_r_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Same as the category-tab box, but reads tb_keyword_r and tracks a different
                // event name.
                string keyword = Uri.EscapeDataString(this.tb_keyword_r.Text);
                string url = string.Format("/DPShopListPage.xaml?type=search&keyword={0}&region=0&category=0", keyword);
                this.tb_keyword_r.Text = string.Empty;
                this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                App.TrackEvent("search", "search_district_keyword", keyword);
            }
        }

        void ShowShopType(object sender, objEventArgs e)
        {
            var list = (List<Category>)e.msg;
            // UI changes are queued onto the page's dispatcher with BeginInvoke rather than run
            // directly inside the task callback.
            this.Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                // The full category list is kept in App.CategoryList, while only top-level entries
                // (ParentID 0) go into the displayed list.
                App.CategoryList = list;
                var top = list.Where(c => c.ParentID == 0).ToList();
                App.ShopTypeListView.LoadData(top);
            });
        }

        private void LB_ShopType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection in OnNavigatedTo raises this event with no added items, and
            // this check skips that case.
            if (e.AddedItems.Count > 0)
            {
                VMIconItem item = (sender as ListBox).SelectedItem as VMIconItem;
                if (item != null)
                {
                    // The shop list is cleared first so the next page starts without earlier
                    // results.
                    App.ShopListView.ClearData();
                    string url = "/DPShopListPage.xaml?type=search&keyword={0}&category={1}&region={2}&sort={3}";
                    // Keyword and sort are left empty and region is 0; for an item with CID "12"
                    // the URL ends keyword=&category=12&region=0&sort=.
                    url = string.Format(url, "", item.CID, 0, "");
                    this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                    App.TrackEvent("search", "search_category", item.Text);
                }
            }
        }

        void ShowHotRegion(object sender, objEventArgs e)
        {
            var regionList = (List<Region>)e.msg;
            this.Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                // Unlike categories, only the top-level regions (ParentID 0) are kept in
                // App.HotRegionList.
                App.HotRegionList = regionList.Where(r => r.ParentID == 0).ToList();
                App.HotRegionListView.LoadData(App.HotRegionList);
            });
        }

        private void LB_Region_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                VMIconItem item = (sender as ListBox).SelectedItem as VMIconItem;
                if (item != null)
                {
                    App.ShopListView.ClearData();
                    string url = "/DPShopListPage.xaml?type=search&keyword={0}&category={1}&region={2}&sort={3}";
                    // Mirrors the category handler, with the item's CID placed in region and
                    // category set to 0.
                    url = string.Format(url, "", 0, item.CID, "");
                    this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                    App.TrackEvent("search", "search_district", item.Text);
                }
            }
        }

        protected void rTaskFailed(object sender, objEventArgs e)
        {
            // A task cancelled by OnNavigatedFrom returns here without showing a message.
            if (rTask.isCancled)
            {
                return;
            }

            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                // MessageBox.Show blocks until dismissed, so the loading hint stays visible until
                // the user closes the error.
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        protected void cTaskFailed(object sender, objEventArgs e)
        {
            // Same cancellation check as rTaskFailed, for the category task.
            if (cTask.isCancled)
            {
                return;
            }

            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        /// <summary>
        /// Shared by both tasks; it only swaps the hint text and leaves the progress bar running.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }

        /// <summary>
        /// Shows the hint and starts the indeterminate progress animation; HideLoading reverses
        /// both.
        /// </summary>
        void ShowLoading(string hint = "载入中")
        {
            this.tb_loadHint.Text = hint;
            this.tb_loadHint.Visibility = System.Windows.Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        void HideLoading()
        {
            this.tb_loadHint.Visibility = System.Windows.Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
        }
    }
}
