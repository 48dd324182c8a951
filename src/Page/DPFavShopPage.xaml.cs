/*
 * Lists the signed-in user's favorite shops, one page at a time. On arrival the page clears the
 * shared App.ShopListView and builds a comma-separated ID list from App.FavShopList, newest
 * favorite first. It then asks APIShopListTask for details from index 0. ShowShopList replaces or
 * extends App.ShopList, and a scroll that ends near the bottom requests the next page. The refresh
 * button first fetches the favorites again with the user's token and then runs the same flow.
 * nextStartIndex, IsEnd and IsBusy coordinate paging, and task callbacks make all UI changes
 * through Dispatcher.BeginInvoke.
 */
using Microsoft.Phone.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Text;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Point = Lantero.Mobile.WindowsPhone.WPLib.Entity.Point;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPFavShopPage : DPPageBase
    {
        /// <summary>
        /// Created only by the refresh button; its completion feeds UpdateFavShopList.
        /// </summary>
        APIFavoriteShopTask favShopListTask;
        APIShopListTask shopListTask;
        VMCheckinItem LastItem = null;
        /// <summary>
        /// Comma-separated shop IDs with a trailing comma, e.g. favorites 7 (newer) and 3 give
        /// "7,3,"; reused unchanged for every later page request.
        /// </summary>
        string shopIDs = null;
        /// <summary>
        /// Kept between responses: it is replaced only when App.CurLocation is known, so an older
        /// point is reused otherwise.
        /// </summary>
        Point curPoint=null;

        public DPFavShopPage()
        {
            InitializeComponent();
            // The list binds to the app-wide App.ShopListView, so any ClearData on it, here or
            // elsewhere, empties this list too.
            LB_ShopList.DataContext = App.ShopListView;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Clearing the selection lets the user tap the same shop again after coming back,
            // since SelectionChanged fires only when the selection changes.
            LB_ShopList.SelectedItem = null;
            App.ShopListView.ClearData();
            InitFavShopList();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Cancelling marks the tasks so that their callbacks, which check isCancled, do
            // nothing once the page is gone.
            if (favShopListTask != null)
            {
                favShopListTask.Cancel();
            }
            if (shopListTask != null)
            {
                shopListTask.Cancel();
            }
            App.ShopListView.ClearData();
        }

        private void UpdateFavShopList(object sender, objEventArgs e)
        {
            if (favShopListTask.isCancled)
                return;
            // The fresh favorites are stored app-wide, then the page is rebuilt from them as on a
            // normal arrival.
            App.FavShopList = e.msg as FavoriteShopList;
            this.Dispatcher.BeginInvoke(() =>
            {
                InitFavShopList();
            });

        }

        private void InitFavShopList()
        {
            // With zero favorites no request is made; only the empty-result hint is shown.
            if (App.FavShopList.RecordCount > 0)
            {
                StringBuilder sb = new StringBuilder();
                // Ordering by Time descending puts the most recently saved favorite first in the
                // ID list sent to the server.
                App.FavShopList.List.OrderByDescending(fs => fs.Time).ToList().ForEach(fs =>
                {
                    sb.Append(fs.ID).Append(",");
                });
                shopIDs = sb.ToString();
                tb_NoResultHint.Visibility = Visibility.Collapsed;
                this.ShowLoading("载入中");
                this.nextStartIndex = 0;
                this.shopListTask = new APIShopListTask
                {
                    Completed = this.ShowShopList,
                    Retring = this.TaskRetring,
                    Page = this,
                    Failed = this.TaskFailed
                };
                shopListTask.getShopList(shopIDs, nextStartIndex);
            }
            else
            {
                tb_NoResultHint.Visibility = Visibility.Visible;
                HideLoading();
            }
        }

        /// <summary>
        /// Receives one page of shops. The first page (nextStartIndex 0) replaces App.ShopList, and
        /// later pages are appended to it. In both cases only the new page is handed to
        /// App.ShopListView.LoadData, which adds it to the bound list.
        /// </summary>
        private void ShowShopList(object sender, objEventArgs e)
        {
            if (shopListTask.isCancled)
                return;
            var curShopList = e.msg as ShopList;
            this.Dispatcher.BeginInvoke(() =>
            {
                if (this.nextStartIndex == 0)
                {
                    App.ShopListView.ClearData();
                    App.ShopList = curShopList.List;
                }
                else
                {
                    App.ShopList.AddRange(curShopList.List);
                }
                // The server's next index and end flag decide what the next scroll-triggered
                // request asks for, or whether one is made at all.
                this.nextStartIndex = curShopList.NextStartIndex;
                this.IsEnd = curShopList.IsEnd;
                if (App.CurLocation != null)
                    curPoint = new Point(App.CurLocation.OffsetLat, App.CurLocation.OffsetLng);
                App.ShopListView.LoadData(curShopList.List,curPoint);
                HideLoading();
                if (LastItem != null)
                {
                    LB_ShopList.ScrollIntoView(LastItem);
                }
            });

        }

        /// <summary>
        /// Loads the next page when a scroll gesture ends within App.ScrollOffset of the bottom.
        /// For example, with offset 900, ScrollOffset 150 and ScrollableHeight 1000, 1050 &gt;=
        /// 1000 triggers a load.
        /// </summary>
        private void ScrollViewer_ManipulationCompleted(object sender, System.Windows.Input.ManipulationCompletedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            bool offsetCheck = (scrollViewer.VerticalOffset + App.ScrollOffset >= scrollViewer.ScrollableHeight);
            if (offsetCheck && App.ShopListView.Items.Count > 0)
            {
                // IsEnd stops requests after the last page, and IsBusy, set by ShowLoading, blocks
                // a second request while one is loading.
                if (this.IsEnd || this.IsBusy)
                    return;
                this.ShowLoading("载入中");
                Dispatcher.BeginInvoke(() =>
                {
                    this.shopListTask = new APIShopListTask
                    {
                        Completed = this.ShowShopList,
                        Retring = this.TaskRetring,
                        Page = this,
                        Failed = this.TaskFailed
                    };
                    shopListTask.getShopList(shopIDs, this.nextStartIndex);
                });
            }
        }

        /// <summary>
        /// On a retry the only change is the loading hint, which switches to "timeout, retrying".
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }

        /// <summary>
        /// Shared failure handler for both tasks: cancelled tasks are ignored, and otherwise the
        /// server's title and text are shown and the loading state is cleared.
        /// </summary>
        protected void TaskFailed(object sender, objEventArgs e)
        {
            var task = sender as NetworkService;
            if (task.isCancled)
                return;
            var msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                this.HideLoading();
            });
        }

        /// <summary>
        /// A signed-in user gets a fresh favorites fetch that continues through UpdateFavShopList;
        /// a user who is not signed in is sent to the home page through the app URL handler.
        /// </summary>
        private void RefreshButton_Click(object sender, EventArgs e)
        {
            App.ShopListView.ClearData();
            ShowLoading("载入中");
            this.nextStartIndex = 0;
            LastItem = null;
            LB_ShopList.SelectedItem = null;
            if (App.IsUserLogin)
            {
                favShopListTask = new APIFavoriteShopTask
                {
                    Completed = this.UpdateFavShopList,
                    Retring = this.TaskRetring,
                    Page = this,
                    Failed = this.TaskFailed
                };
                favShopListTask.getFavoriteShop(App.CurUser.Token);
            }
            else
            {
                URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
            }
        }

        /// <summary>
        /// Setting IsBusy here is what makes the scroll handler skip extra page requests until
        /// HideLoading runs.
        /// </summary>
        void ShowLoading(string hint = "载入中")
        {
            this.IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            this.IsBusy = false;
        }

        private void LB_ShopList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                VMShopItem selectedItem = (VMShopItem)((ListBox)sender).SelectedItem;
                // Opens the shop's detail page with its CID and a pid of 0.
                string dealNavLink = "/DPShopInfoPage.xaml?id={0}&pid=0";
                dealNavLink = string.Format(dealNavLink, selectedItem.CID);
                this.NavigationService.Navigate(new Uri(dealNavLink, UriKind.Relative));
            }
        }
    }
}
