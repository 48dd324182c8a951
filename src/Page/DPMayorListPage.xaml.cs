/*
 * Shows a paged list of mayor entries for a user and opens a shop's info page when one is tapped.
 * On a new navigation, OnNavigatedTo clears the shared App.MayorListView and requests the first
 * page through an APIMayorTask. ShowMayorList stores each result in App.MayorList, advances
 * startindex and records whether the list has ended. Scrolling to the bottom requests the next
 * page, unless the end was reached or a load is still running. ShowLoading and HideLoading set and
 * clear IsBusy, which gates those requests.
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
using Lantero.Mobile.WindowsPhone.WPLib;
using System.Device.Location;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Newtonsoft.Json.Linq;
using Microsoft.Phone.Tasks;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPMayorListPage : DPPageBase
    {

        /// <summary>
        /// Holds the last item shown before a next-page request, so that after the new results load
        /// the list scrolls back to it and the reader keeps their place.
        /// </summary>
        private VMMayorItem LastItem = null;
        /// <summary>
        /// userid is the user whose list is shown. startindex is the offset sent with the next
        /// request: 0 for the first page, then the server's NextStartIndex.
        /// </summary>
        private int userid, startindex;
        /// <summary>
        /// Stays null when nobody is logged in, so anonymous visitors send a null token.
        /// </summary>
        private string token;
        /// <summary>
        /// The task of the latest request, kept so that leaving the page can cancel it and
        /// TaskFailed can read its cancelled flag.
        /// </summary>
        private APIMayorTask task;

        #region 页面加载
        /// <summary>
        /// 构造函数
        /// </summary>
        public DPMayorListPage()
        {
            InitializeComponent();
            this.LB_MayorList.DataContext = App.MayorListView;
        }

        /// <summary>
        ///  当进入页面时触发事件
        /// </summary>
        /// <param name="e"></param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            token = App.IsUserLogin ? App.CurUser.Token : null;

            #region 获取id
            // A userid in the query string takes priority, otherwise the logged-in user's own list
            // is shown. With neither, the app goes to the home page and loads nothing.
            if (NavigationContext.QueryString.Keys.Contains("userid"))
                this.userid =Extension.ToInteger(NavigationContext.QueryString["userid"]);
            else if (App.IsUserLogin)
                this.userid = App.CurUser.UserID;
            else
            {
                URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                return;
            }
            #endregion
            // Clearing the selection lets the same item be tapped again after returning, because
            // SelectionChanged fires only when the selection actually changes.
            this.LB_MayorList.SelectedItem = null;
            // Only a new navigation resets and reloads. Returning by Back keeps the list and
            // startindex already held.
            if (e.NavigationMode == NavigationMode.New)
            {
                startindex = 0;
                App.MayorListView.ClearData();
                this.PageTitle.Visibility = Visibility.Collapsed;
                ShowLoading("载入中");
                task = new APIMayorTask();
                // The handlers are attached before getMayor starts the request.
                task.Completed += new EventHandler<objEventArgs>(ShowMayorList);
                task.Retring = new EventHandler<objEventArgs>(this.TaskRetring);
                task.Page = this;
                task.Failed += new EventHandler<objEventArgs>(this.TaskFailed);
                task.getMayor(token, userid, startindex);
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // After the cancel, a failure the task still reports is skipped by TaskFailed's
            // isCancled check.
            HideLoading();
            if (task != null)
                task.Cancel();

        }

        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
        }

        #endregion

        #region 显示商户列表
        private void ShowMayorList(object sender, objEventArgs e)
        {
            // UI updates are queued to the page's dispatcher so the controls are touched on their
            // own thread.
            this.Dispatcher.BeginInvoke(() =>
            {
                MayorList mayorlist = e.msg as MayorList;
                this.PageTitle.Text = mayorlist.RecordCount.ToString() + "个商户的酋长";
                // startindex 0 marks the first page: the shared list is replaced, and the
                // no-result hint shows if it is empty. Later pages are appended.
                if (startindex == 0)
                {
                    App.MayorListView.ClearData();
                    App.MayorList = mayorlist.List;
                    if(mayorlist.List.Count==0)
                    {
                        this.tb_NoResultHint.Visibility = Visibility.Visible;
                    }
                }

                else
                    App.MayorList.AddRange(mayorlist.List);
                // For example, a first page with NextStartIndex 20 makes the next scroll request
                // start at 20. IsEnd true stops further requests.
                startindex = mayorlist.NextStartIndex;
                IsEnd = mayorlist.IsEnd;

                App.MayorListView.LoadData(mayorlist);
                // The title stays collapsed until at least one item is present.
                if (App.MayorListView.Items.Count > 0)
                    this.PageTitle.Visibility = Visibility.Visible;

                HideLoading();

                if (LastItem != null)
                    LB_MayorList.ScrollIntoView(LastItem);

                return;
            });

        }

        /// <summary>
        /// 列表点击事件，跳转至商户信息页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void LB_MayorList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores deselection events, such as the reset done in OnNavigatedTo.
            if (e.AddedItems.Count > 0)
            {
                VMMayorItem item = ((ListBox)sender).SelectedItem as VMMayorItem;

                string pageinfo = "/DPShopInfoPage.xaml?id={0}&pid=0";
                pageinfo = string.Format(pageinfo, item.ID);
                NavigationService.Navigate(new Uri(pageinfo, UriKind.Relative));
            }
        }

        /// <summary>
        /// 滚动到列表见底时加载新数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ScrollViewer_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer viewer = sender as ScrollViewer;
            // Counts as the bottom when within App.ScrollOffset of the end. With ScrollableHeight
            // 1000 and a margin of 40, any offset from 960 up qualifies.
            bool isDown = (viewer.VerticalOffset + App.ScrollOffset >= viewer.ScrollableHeight);
            if (isDown && App.MayorListView.Items.Count > 0)
            {
                // IsBusy stays true from ShowLoading until HideLoading, which keeps page requests
                // from overlapping.
                if (IsEnd || IsBusy) return;
                ShowLoading("载入中");
                this.Dispatcher.BeginInvoke(() =>
                {
                    // The current last item is captured before the request, so the scroll-back
                    // target is the item from before the append.
                    LastItem = App.MayorListView.Items[App.MayorListView.Items.Count - 1];
                    task = new APIMayorTask();
                    task.Completed += new EventHandler<objEventArgs>(ShowMayorList);
                    task.Retring = new EventHandler<objEventArgs>(this.TaskRetring);
                    task.Page = this;
                    task.Failed += new EventHandler<objEventArgs>(this.TaskFailed);
                    task.getMayor(token, userid, startindex);
                });
            }
        }

        /// <summary>
        ///  显示页面加载动画
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
            // Setting IsBusy here is what blocks further scroll-triggered loads.
            IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        /// <summary>
        /// 关闭页面加载提示
        /// </summary>
        private void HideLoading()
        {
            PB_Initial.IsIndeterminate = false;
            tb_loadHint.Visibility = Visibility.Collapsed;
            IsBusy = false;
        }
        #endregion

        #region 任务事件处理
        /// <summary>
        /// 任务失败的事件处理函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void TaskFailed(object sender, objEventArgs e)
        {
            if (task.isCancled)
                return;
            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                // Clearing IsBusy lets a later scroll retry the same page, since startindex did
                // not advance.
                this.HideLoading();
                return;
            });
        }

        /// <summary>
        /// 任务重试的事件处理函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                // The retry hint also sets IsBusy again.
                ShowLoading("超时重试");
                return;
            });
        }
        #endregion

        
        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
        }
    }
}
