/*
 * Shows the logged-in user's notifications one server page at a time and loads more when the list
 * is dragged to its bottom. Each request is an APINotificationTask whose Completed, Retring and
 * Failed events go to ShowNotificationList, TaskRetring and TaskFailed. Between requests the page
 * keeps the start index, the IsEnd flag and the latest task. Items live in the shared
 * App.NotificationListView and App.NotificationList, so they outlast this page instance. They are
 * cleared when a first page arrives, when refresh is pressed and when the page leaves the journal.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.ViewModel;
using System.Windows.Navigation;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib;
using System.Windows.Resources;
using Microsoft.Phone.Controls.Primitives;
using Microsoft.Phone.Shell;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPNotificationListPage : DPPageBase
    {
        /// <summary>
        /// Last item shown before a load-more request; once the next page arrives the list scrolls
        /// back to it. Null until the first such request.
        /// </summary>
        VMNotificationItem LastItem = null;
        int userid;
        /// <summary>
        /// Offset for the next request: 0 asks for the first page, and afterwards it holds the
        /// NextStartIndex from the last answer.
        /// </summary>
        int startindex = 0;
        string token;
        /// <summary>
        /// Most recent request; refresh and leaving the page cancel it, and its Completed and
        /// Failed handlers check isCancled.
        /// </summary>
        APINotificationTask task;
        public DPNotificationListPage()
        {
            InitializeComponent();
            // Bound to the shared view model, so items loaded on an earlier visit show at once.
            this.LB_NotificationList.DataContext = App.NotificationListView;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (!App.IsUserLogin)
            {
                // Without a login the page hands over to the home route and returns before reading
                // the token.
                URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                return;
            }
            token = App.CurUser.Token;

            // Only a new navigation loads; coming back keeps the shared list, startindex and IsEnd
            // as they were.
            if (e.NavigationMode == NavigationMode.New)
            {
                ShowLoading("载入中");
                startindex = 0;
                task = new APINotificationTask();
                task.Completed += new EventHandler<objEventArgs>(ShowNotificationList);
                task.Retring += new EventHandler<objEventArgs>(TaskRetring);
                task.Page = this;
                task.Failed += new EventHandler<objEventArgs>(TaskFailed);
                task.getNotification(token, startindex);
            }
            // Clears the selection so tapping the same item again raises SelectionChanged; this
            // clear adds no item and is ignored by that handler.
            this.LB_NotificationList.SelectedItem = null;
        }

        #region 事件处理区域

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            HideLoading();

            //取消之前进行的任务
            if (task != null)
            {
                task.Cancel();
            }
        }

        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            //移除的时候重置
            App.NotificationListView.ClearData();
        }
        #endregion

        private void ShowNotificationList(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // A request cancelled by a refresh (or by leaving) is dropped, even when its
                // answer came before the cancel.
                if (((NetworkService)sender).isCancled)
                {
                    return;
                }
                NotificationList list = e.msg as NotificationList;

                // startindex 0 marks a first page, from the initial load or a refresh, so the view
                // is cleared and App.NotificationList is replaced. Any later page is appended
                // instead. For example, a first answer with NextStartIndex 20 makes the next
                // scroll send 20.
                if (startindex == 0)
                {
                    App.NotificationListView.ClearData();

                    App.NotificationList = list.List;

                    if (list.List.Count == 0)
                    {
                        this.tb_NoResultHint.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        this.tb_NoResultHint.Visibility = System.Windows.Visibility.Collapsed;
                    }

                }
                else
                {
                    App.NotificationList.AddRange(list.List);
                }
                startindex = list.NextStartIndex;
                // Once IsEnd is true, later bottom-scrolls return without a request.
                this.IsEnd = list.IsEnd;

                App.NotificationListView.LoadData(list);

                HideLoading();
                if (LastItem != null)
                {
                    this.LB_NotificationList.ScrollIntoView(LastItem);
                }
            });
        }

        private void LB_NotificationList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                VMNotificationItem vmitem = (VMNotificationItem)((ListBox)sender).SelectedItem;
                // Items without an Action are not navigable; otherwise the Action must be text
                // that new Uri accepts as an absolute URI.
                if (string.IsNullOrEmpty(vmitem.Action))
                {
                    return;
                }

                string link = vmitem.Action;
                URLHelper.Instance.HandleURL(new Uri(link), this);
            }
        }

        private void ScrollViewer_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            // App.ScrollOffset acts as a margin: with ScrollableHeight 1000 and a margin of 50, an
            // offset of 950 counts as the bottom and 940 does not.
            bool isBottomReachend = (scrollViewer.VerticalOffset + App.ScrollOffset) >= scrollViewer.ScrollableHeight;

            if (isBottomReachend && App.NotificationListView.Items.Count > 0)
            {
                // IsBusy, set by ShowLoading and cleared by HideLoading, blocks a second request
                // while one runs; IsEnd stops requests after the last page.
                if (IsEnd || IsBusy)
                {
                    return;
                }

                // Called before dispatching, so IsBusy is set at once and repeated gestures are
                // turned away.
                ShowLoading("载入中");
                Dispatcher.BeginInvoke(() =>
                {
                    // Recorded before the new items arrive, so it is the last item of the pages
                    // loaded so far.
                    LastItem = App.NotificationListView.Items[App.NotificationListView.Items.Count - 1];
                    task = new APINotificationTask();
                    task.Completed += new EventHandler<objEventArgs>(ShowNotificationList);
                    task.Retring += new EventHandler<objEventArgs>(TaskRetring);
                    task.Page = this;
                    task.Failed += new EventHandler<objEventArgs>(TaskFailed);
                    task.getNotification(token, startindex);
                });
            }
        }

        #region 系统UI处理
        //显示加载中...
        private void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = System.Windows.Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        //隐藏加载中...
        private void HideLoading()
        {
            PB_Initial.IsIndeterminate = false;
            tb_loadHint.Visibility = System.Windows.Visibility.Collapsed;
            IsBusy = false;
        }
        #endregion

        #region task event
        //网络错误时调用
        protected void  TaskFailed(object sender, objEventArgs e)
        {
             //取消则不处理
            if (((NetworkService)sender).isCancled)
                return;

            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        protected void TaskRetring(object sender, objEventArgs e)
        {
            // Switches the hint to the retry text and sets IsBusy again while the task reports a
            // retry.
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }
        #endregion

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            ShowLoading("载入中");
            // A page request still running is cancelled, so its answer is neither shown as the first
            // page nor appended.
            if (task != null)
            {
                task.Cancel();
            }
            // With startindex 0, the answer takes the first-page branch of ShowNotificationList.
            startindex = 0;
            // Cleared now, so the list is empty while the new first page loads.
            App.NotificationListView.ClearData();
            task = new APINotificationTask();
            task.Completed += new EventHandler<objEventArgs>(ShowNotificationList);
            task.Retring += new EventHandler<objEventArgs>(TaskRetring);
            task.Page = this;
            task.Failed += new EventHandler<objEventArgs>(TaskFailed);
            task.getNotification(token, startindex);
        }
    }
}
