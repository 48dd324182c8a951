/*
 * A pivot page lists one user's badges in two tabs, personal and event. Each tab is loaded the
 * first time it is selected and then extended page by page when its scroll viewer nears the
 * bottom. The tabs keep separate task, start index, end, busy and loaded fields. The selection
 * handler and ScrollViewAtEnd start APIBadgeTask requests, and their Completed callbacks append
 * DPBadgeListItem controls and advance the start index. Retry and failure callbacks are shared,
 * and leaving the page cancels both tasks.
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
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.Control;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPBadgeListPage : DPPageBase
    {
        #region 私有变量
        /// <summary>
        /// Set once a tab's first response has added at least one item, so selecting that tab again
        /// does not refetch it.
        /// </summary>
        private bool Is_pbPage_Loaded = false;
        private bool Is_ebPage_Loaded = false;
        /// <summary>
        /// Zero means the signed-in user's own badges; the value goes into every request and every
        /// badge detail link.
        /// </summary>
        private int userID;
        private APIBadgeTask pbTask, ebTask;
        /// <summary>
        /// Paging cursors, reset to 0 for a tab's first request and then taken from each response's
        /// NextStartIndex.
        /// </summary>
        private int pbStartIndex, ebStartIndex;
        /// <summary>
        /// Copied from the last response's IsEnd; while true, scrolling to the bottom of that tab
        /// requests nothing more.
        /// </summary>
        private bool pbIsEnd, ebIsEnd;
        /// <summary>
        /// Guards ScrollViewAtEnd against starting a second page request for a tab while one is
        /// outstanding.
        /// </summary>
        private bool pbIsBusy, ebIsBusy;
        #endregion

        #region 构造函数
        public DPBadgeListPage()
        {
            InitializeComponent();
            // Registers the badge item control with TiltEffect so tapped badges tilt.
            TiltEffect.TiltableItems.Add(typeof(DPBadgeListItem));
        }
        #endregion

        #region 页面跳转
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // An explicit userid in the query string wins over the login state and is converted
            // with ToInteger.
            if (NavigationContext.QueryString.Keys.Contains("userid"))
            {
                userID = NavigationContext.QueryString["userid"].ToInteger();
            }
            else
            {
                if (App.IsUserLogin)
                {
                    userID = 0;
                }
                else
                {
                    // A visitor who is not signed in and names no user is sent home, and the
                    // return skips the title check.
                    URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                    return;
                }
            }

            // Any nonzero id other than the signed-in user's own means someone else's badges, so the
            // title changes from "my badges".
            if (userID != 0 && !(App.IsUserLogin && userID == App.CurUser.UserID))
            {
                pvt_root.Title = "TA的徽章";
            }

        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // Cancelling lets late completions see isCancled and return before touching this
            // page's controls. A cancelled task raises nothing, so its busy flag and the loading
            // hint are cleared here.
            if (pbTask != null)
            {            
                pbTask.Cancel();
            }

            if (ebTask != null)
            {
                ebTask.Cancel();
            }
            pbIsBusy = false;
            ebIsBusy = false;
            HideLoading();
        }
        #endregion

        #region 页面事件方法
        private void pvt_root_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            PivotItem selectedItem = ((Pivot)sender).SelectedItem as PivotItem;
            // Headers that are null, equal to "个性徽章" or not recognised all take the personal
            // branch; only "活动徽章" loads the event tab.
            switch (selectedItem.Header as string)
            {
                case null:
                case "个性徽章":
                default:
                    if (!Is_pbPage_Loaded)
                    {
                        ShowLoading();

                        pbStartIndex = 0;
                        pbTask = new APIBadgeTask();
                        pbTask.Completed = ShowPerBadge;
                        pbTask.Page = this;
                        pbTask.Failed = TaskFailed;
                        pbTask.Retring = TaskRetring;
                        // The personal tab passes badge type 1 and the event tab passes 2, along
                        // with the screen size and, only when signed in, the user's token.
                        pbTask.getBadgeList(userID, 1, pbStartIndex, (int)App.Current.Host.Content.ActualWidth, (int)App.Current.Host.Content.ActualHeight, App.IsUserLogin ? App.CurUser.Token : null);
                    }
                    break;
                case "活动徽章":
                    if (!Is_ebPage_Loaded)
                    {
                        ShowLoading();

                        ebStartIndex = 0;
                        ebTask = new APIBadgeTask();
                        ebTask.Completed = ShowEvtBadge;
                        ebTask.Page = this;
                        ebTask.Retring = TaskRetring;
                        ebTask.Failed = TaskFailed;
                        ebTask.getBadgeList(userID, 2, ebStartIndex, (int)App.Current.Host.Content.ActualWidth, (int)App.Current.Host.Content.ActualHeight, App.IsUserLogin ? App.CurUser.Token : null);
                    }
                    break;
            }
        }
        #endregion

        #region 显示徽章
        private void ShowPerBadge(object sender, objEventArgs e)
        {
            //取消后直接结束调用，避免Crash
            if (pbTask.isCancled)
            {
                return;
            }

            // The response arrives as e.msg and is cast to BadgeList.
            BadgeList badgeList = e.msg as BadgeList;
            // All control updates and paging-state changes are queued onto the page's Dispatcher.
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                pbIsBusy = false;
                // The personal count counts the Active badges shown so far and in this response,
                // while the event tab shows the server's RecordCount.
                tb_perBadgeCount.Text = string.Format("{0}枚个性徽章", badgeList.List.Where(b => b.Active).ToList().Count + wp_perBadge.Children.OfType<DPBadgeListItem>().Count(b => b.BadgeInfo.Active));

                // The count above is computed before this response's items are added, so it sums
                // the new active badges with the active ones already shown. For example, 5 active
                // on screen plus 2 active out of 3 new gives 7.
                pbIsEnd = badgeList.IsEnd;
                pbStartIndex = badgeList.NextStartIndex;
                badgeList.List.ForEach(b =>
                {
                    DPBadgeListItem badgeItem = new DPBadgeListItem(b);
                    badgeItem.Width = 120;
                    // Each item's Tap is forwarded to ShowBadgeInfo with the item as sender, which
                    // is how the detail page learns the badge ID.
                    badgeItem.Tap += ((se, even) =>
                    {
                        ShowBadgeInfo(se, even);
                    });
                    wp_perBadge.Children.Add(badgeItem);
                    // Because this runs inside the per-item loop, an empty first response leaves
                    // the tab unloaded and a later reselection fetches it again.
                    Is_pbPage_Loaded = true;
                });
            });
        }

        private void ShowEvtBadge(object sender, objEventArgs e)
        {
            //取消后直接结束调用，避免Crash
            if (ebTask.isCancled)
            {
                return;
            }

            BadgeList badgeList = e.msg as BadgeList;
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                ebIsBusy = false;
                // The event count is the server's RecordCount and is overwritten with each page.
                tb_ebCount.Text = string.Format("{0}枚活动徽章", badgeList.RecordCount);

                ebIsEnd = badgeList.IsEnd;
                ebStartIndex = badgeList.NextStartIndex;
                badgeList.List.ForEach(b =>
                {
                    DPBadgeListItem badgeItem = new DPBadgeListItem(b);
                    badgeItem.Width = 120;
                    badgeItem.Tap += ((se, even) =>
                    {
                        ShowBadgeInfo(se, even);
                    });
                    wp_evtBadge.Children.Add(badgeItem);
                    Is_ebPage_Loaded = true;
                });
            });
        }
        #endregion

        #region 显示徽章详情
        private void ShowBadgeInfo(object sender, System.Windows.Input.GestureEventArgs e)
        {
            DPBadgeListItem badgeItem = sender as DPBadgeListItem;
            if (badgeItem != null)
            {
                // The detail link carries the page's userID, which is 0 for the signed-in user's
                // own badges, and the tapped badge's ID.
                string url = string.Format("lantero://badgeinfo?userid={0}&id={1}", userID, badgeItem.BadgeInfo.ID);
                URLHelper.Instance.HandleURL(new Uri(url), this);
            }
        }
        #endregion

        #region 任务异常方法
        /// <summary>
        /// A retry only relabels the loading hint; busy flags stay set because the same task is
        /// still running.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            // The sender is compared with pbTask and ebTask below to find out which tab's busy
            // flag to release.
            NetworkService curTask = sender as NetworkService;
            if (curTask.isCancled)
            {
                return;
            }

            // The failure payload is a SimpleMsg whose title and content are shown in the message
            // box.
            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                // The failed tab may load its next page again.
                if (curTask == pbTask)
                {
                    pbIsBusy = false;
                }
                if (curTask == ebTask)
                {
                    ebIsBusy = false;
                }
                HideLoading();
            });
        }
        #endregion

        #region 加载对话框
        //载入对话框
        private void ShowLoading(string hint = "载入中")
        {
            // Sets the base page's IsBusy and starts the indeterminate progress bar with the given
            // hint.
            this.IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = System.Windows.Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        //隐藏对话框
        private void HideLoading()
        {
            // Reverses ShowLoading. Both tabs share this indicator, so one tab finishing hides it
            // even while the other is still loading.
            tb_loadHint.Visibility = System.Windows.Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            this.IsBusy = false;
        }
        #endregion

        #region 滚动页面
        private void ScrollViewer_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;
            // Paging triggers within App.ScrollOffset plus 100 pixels of the bottom. For example,
            // if ScrollOffset were 50 and ScrollableHeight 1000, any VerticalOffset of 850 or more
            // qualifies.
            bool pass = (sv.VerticalOffset + App.ScrollOffset + 100) >= sv.ScrollableHeight;
            // A Tag of "0" selects the personal panel and any other Tag selects the event panel.
            // An empty panel never pages, so the first page stays with the selection handler.
            if (pass && (sv.Tag.ToString() == "0" ? wp_perBadge : wp_evtBadge).Children.Count > 0)
            {
                //超过最大ScroolViewer高度，增加徽章页数
                ScrollViewAtEnd(sv.Tag.ToString().ToInteger());
            }
        }

        /// <summary>
        /// Id 0 pages the personal tab and 1 the event tab; any other id does nothing.
        /// </summary>
        private void ScrollViewAtEnd(int id)
        {
            switch (id)
            {
                case 0:
                    if (pbIsEnd || pbIsBusy)
                    {
                        return;
                    }

                    ShowLoading();

                    // The busy flag is set before dispatching, so another flick before the task
                    // exists returns early. ShowPerBadge, TaskFailed or leaving the page clears it.
                    pbIsBusy = true;

                    // The queued action reads pbStartIndex when it runs, which is the cursor left
                    // by the last completed response.
                    Dispatcher.BeginInvoke(() =>
                    {
                        pbTask = new APIBadgeTask();
                        pbTask.Completed = ShowPerBadge;
                        pbTask.Page = this;
                        pbTask.Failed = TaskFailed;
                        pbTask.Retring = TaskRetring;
                        pbTask.getBadgeList(userID, 1, pbStartIndex, (int)App.Current.Host.Content.ActualWidth, (int)App.Current.Host.Content.ActualHeight, App.IsUserLogin ? App.CurUser.Token : null);
                    });
                    
                    break;
                case 1:
                    // Mirrors case 0 for the event tab, using ebIsEnd, ebIsBusy, ebStartIndex and
                    // badge type 2.
                    if (ebIsEnd || ebIsBusy)
                    {
                        return;
                    }

                    ShowLoading();

                    ebIsBusy = true;
                    Dispatcher.BeginInvoke(() =>
                    {
                        ebTask = new APIBadgeTask();
                        ebTask.Completed = ShowEvtBadge;
                        ebTask.Page = this;
                        ebTask.Failed = TaskFailed;
                        ebTask.Retring = TaskRetring;
                        ebTask.getBadgeList(userID, 2, ebStartIndex, (int)App.Current.Host.Content.ActualWidth, (int)App.Current.Host.Content.ActualHeight, App.IsUserLogin ? App.CurUser.Token : null);
                    });
                    
                    break;
            }
        }
        #endregion
    }
}
