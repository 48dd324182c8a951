/*
 * Shows a paged list of check-ins, either the signed-in user's own (userID 0) or those of the user
 * passed as the userid query value, through the shared App.CheckinListView. RefreshButton_Click
 * requests the first page, and CheckInList_ManipulationCompleted requests the next one when the
 * list is dragged to the bottom. Both create a task whose Completed callback drops cancelled
 * results and hands the CheckInList to ShowCheckinList on the UI thread. ShowCheckinList treats
 * nextStartIndex 0 as a first page and stores the returned cursor and end flag for the next
 * request, while IsBusy keeps a second request from starting while one is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib;
using System.Windows.Threading;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPCheckinListPage : DPPageBase
    {


        /// <summary>
        /// Task for another user's list; kept so OnNavigatedFrom can cancel it.
        /// </summary>
        APIUserCheckInListTask userCheckinTask;

        APICheckInListTask checkinTask;

        /// <summary>
        /// Last list item before a page request; its CID is sent as a cursor, and the list scrolls
        /// back to it after the page loads.
        /// </summary>
        VMCheckinItem LastItem;

        /// <summary>
        /// 0 means the signed-in user's own check-ins; any other value is the user whose list is
        /// shown.
        /// </summary>
        int userID = 0;
        public DPCheckinListPage()
        {
            InitializeComponent();
            this.lb_CheckinList.DataContext = App.CheckinListView;

        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Clearing the selection lets the same item be tapped again after coming back, since
            // SelectionChanged only fires on a change.
            this.lb_CheckinList.SelectedItem = null;
            //初次加载该页面
            if (e.NavigationMode == NavigationMode.New)
            {
                if (NavigationContext.QueryString.Keys.Contains("userid"))
                {
                    //查看指定用户的签到信息
                    userID = NavigationContext.QueryString["userid"].ToInteger();

                }
                else
                {
                    // Viewing one's own list requires a login; otherwise the page hands off to the
                    // home URL and loads nothing.
                    if (!App.IsUserLogin)
                    {
                        URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                        return;
                    }

                    userID = 0;


                }
                // Loading only on new navigation means a Back return reuses the items already in
                // the view instead of refetching.
                this.RefreshButton_Click(this, null);
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Cancelling lets the completion and failure handlers drop late results through
            // isCancled after the page is left.
            if (userCheckinTask != null)
            {
                userCheckinTask.Cancel();
            }
            if (checkinTask != null)
            {
                checkinTask.Cancel();
            }
        }

        private void ProcessMyCheckinList(object sender, objEventArgs e)
        {
            if (checkinTask.isCancled)
                return;
            var result = (CheckInList)e.msg;
            // Controls and the view model are updated on the UI thread through the dispatcher.
            this.Dispatcher.BeginInvoke(
                () =>
                {
                    ShowCheckinList(result);
                }
                );
        }

        private void ProcessUserCheckinList(object sender, objEventArgs e)
        {
            if (userCheckinTask.isCancled)
                return;
            var result = (CheckInList)e.msg;
            this.Dispatcher.BeginInvoke(
                () =>
                {
                    ShowCheckinList(result);
                }
                );
        }

        /// <summary>
        /// 显示checkin评论
        /// </summary>
        /// <param name="checkinList"></param>
        private void ShowCheckinList(CheckInList checkinList)
        {
            //如果返回0那么需要重新加载
            if (this.nextStartIndex == 0)
            {
                //重新加载数据前先清除数据
                App.CheckinListView.ClearData();
                this.ShowCheckinCount(checkinList.RecordCount);
            }

            // The returned cursor and end flag drive the next request: a page returning
            // NextStartIndex 20 makes the next scroll request start at 20, while IsEnd true stops
            // further requests.
            this.nextStartIndex = checkinList.NextStartIndex;
            this.IsEnd = checkinList.IsEnd;
            //成功获得数据
            if (checkinList.RecordCount > 0)
            {
                //加载数据
                App.CheckinListView.LoadData(checkinList.List, false);
            }
            // The loading hint is hidden even when the page is empty, which also clears IsBusy for
            // the next request.
            this.HideLoading();
            if (this.LastItem != null)
            {
                // Scrolling to the item that was last before the load keeps the reader's position
                // instead of jumping to the top.
                this.lb_CheckinList.ScrollIntoView(this.LastItem);

                
            }
        }

        private void CheckInList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer scrollViewer = (ScrollViewer)sender;
            //检查是否滑动到底部了
            bool atEndOfScroll = scrollViewer.VerticalOffset + 1
                >= scrollViewer.ScrollableHeight;

            // The 1-pixel tolerance treats near-bottom offsets as the end: with ScrollableHeight
            // 800, an offset of 799.5 gives 800.5 >= 800. An empty list never triggers paging, so
            // the first page comes only from RefreshButton_Click.
            if (atEndOfScroll && App.CheckinListView.Items.Count>0)
            {
                // IsBusy blocks a second request while one is in flight; IsEnd stops requests once
                // the reply reports no more data.
                if (this.IsEnd || this.IsBusy)
                {
                    return;
                }
                this.ShowLoading("载入中");
                //在此触发下载更多页
                this.Dispatcher.BeginInvoke(
                    () =>
                    {
                        this.LastItem = App.CheckinListView.Items[App.CheckinListView.Items.Count - 1];

                        if (this.userID == 0)
                        {
                            this.checkinTask = new APICheckInListTask
                            {
                                Completed = this.ProcessMyCheckinList,
                                Retring = this.TaskRetring,
                                Page = this,
                                Failed=this.TaskFailed
                            };
                            // The CID of the last loaded item is passed alongside nextStartIndex,
                            // or 0 when there is no last item.
                            this.checkinTask.getCheckInList(App.CurUser.Token, 0, this.nextStartIndex,this.LastItem==null?0:this.LastItem.CID);
                        }
                        else
                        {
                            //获取他人的信息
                            this.userCheckinTask = new APIUserCheckInListTask
                            {
                                Completed = this.ProcessUserCheckinList,
                                Retring = this.TaskRetring,
                                Page = this,
                                Failed=this.TaskFailed
                            };
                            this.userCheckinTask.getUserCheckInList(App.IsUserLogin ? App.CurUser.Token : "", userID, this.nextStartIndex,this.LastItem==null?0:this.LastItem.CID);
                        }

                    });

            }
        }

        private void ShowCheckinCount(int count)
        {
            if (count > 0)
            {
                // A total of 12, for example, gives "共12次签到"; zero or less picks the empty-state
                // text, addressing the viewer or TA depending on userID.
                this.tb_CheckinCount.Text = string.Format("共{0}次签到", count);
            }
            else
            {
                this.tb_CheckinCount.Text = string.Format("{0}还没有签到",userID==0?"您":"TA");
            }
        }

        protected void TaskRetring(object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(
                () =>
                {
                    // ShowLoading keeps IsBusy set during retries, so scrolling cannot start
                    // another request.
                    this.ShowLoading("超时重试");

                });
        }

        /// <summary>
        /// 通用错误处理程序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void TaskFailed(object sender, objEventArgs e)
        {
            NetworkService service = sender as NetworkService;
            //如果取消了就直接返回
            if (service.isCancled)
            {
                return;
            }
            SimpleMsg result = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(
                () =>
                {
                    MessageBox.Show(result.Content, result.Title, MessageBoxButton.OK);
                    // Hiding the loading state clears IsBusy, so a later scroll to the bottom can
                    // request the page again.
                    this.HideLoading();
                }
            );
        }


        /// <summary>
        /// 重新加载
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefreshButton_Click(object sender, EventArgs e)
        {
            App.CheckinListView.ClearData();
            this.ShowLoading("载入中");
            // Resetting nextStartIndex to 0 makes ShowCheckinList treat the reply as a first page,
            // clearing the view again and showing the total count.
            this.nextStartIndex = 0;
            LastItem = null;
            this.lb_CheckinList.SelectedItem = null;

            if (this.userID == 0)
            {
                if (!App.IsUserLogin)
                {
                    URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                    return;
                }
                this.ApplicationTitle.Text = "我的签到";
                this.checkinTask = new APICheckInListTask
                {
                    Completed = this.ProcessMyCheckinList,
                    Retring = this.TaskRetring,
                    Page = this,
                    Failed = this.TaskFailed
                };
                this.checkinTask.getCheckInList(App.CurUser.Token, 0, this.nextStartIndex, this.LastItem==null?0:this.LastItem.CID);
            }
            else
            {
                this.ApplicationTitle.Text = "TA的签到";
                userCheckinTask = new APIUserCheckInListTask
                {
                    Completed = this.ProcessUserCheckinList,
                    Retring = this.TaskRetring,
                    Page = this,
                    Failed=this.TaskFailed
                };
                this.userCheckinTask.getUserCheckInList(App.IsUserLogin ? App.CurUser.Token : "", userID, this.nextStartIndex,this.LastItem==null?0:this.LastItem.CID);
            }
        }

        private void ShowLoading(string hint = "载入中")
        {
            // ShowLoading and HideLoading are the only places this page writes IsBusy, which gates
            // paging in CheckInList_ManipulationCompleted.
            this.IsBusy = true;
            this.tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        /// <summary>
        /// 隐藏载入
        /// </summary>
        private void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            this.IsBusy = false;
        }

        private void lb_CheckinList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox myListBox = sender as ListBox;
            VMCheckinItem vmItem = myListBox.SelectedItem as VMCheckinItem;
            if (vmItem != null)
            {
                // Tapping an item opens the shop-info page for its CID through the app URL scheme;
                // OnNavigatedTo clears the selection on return.
                URLHelper.Instance.HandleURL(new Uri(string.Format("lantero://shopinfo?id={0}",vmItem.CID)), this);
            }
        }
    }
}
