/*
 * Shows a badge fetched from the server and lets the logged-in user redeem rewards on their own
 * badges. OnNavigatedTo reads the "userid" and "id" query keys and starts an APIBadgeInfoTask
 * whose callbacks update controls through the Dispatcher. Rewards of Type 0 count as usable and
 * those of Type 1 as usage records; redeeming flips one from 0 to 1 locally before
 * APIUseBadgeRewardTask sends it. Leaving the page cancels the info task.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using System.Windows.Resources;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPBadgeInfoPage : DPPageBase
    {
        APIBadgeInfoTask task;
        /// <summary>
        /// Zero stands for the logged-in user's own badges and is the only value that turns on the
        /// reward section in ShowBadgeInfo.
        /// </summary>
        int userID;
        Badge badge;

        public DPBadgeInfoPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (NavigationContext.QueryString.Keys.Contains("userid"))
            {
                userID = Extension.ToInteger(NavigationContext.QueryString["userid"]);
                // A userid equal to the current user's ID is folded into 0, so viewing oneself by
                // ID behaves like the plain case.
                if (App.IsUserLogin && App.CurUser.UserID == userID)
                {
                    userID = 0;
                }
            }
            else
            {
                // Without a userid the page can only show the current user's badges, so a visitor
                // who is not logged in is sent home.
                if (App.IsUserLogin)
                {
                    userID = 0;
                }
                else
                {
                    URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                    return;
                }
            }

            // The "id" key is read without a check, so the query string must carry it.
            int badgeID = Extension.ToInteger(NavigationContext.QueryString["id"]);

            // The request is only sent while IsPageLoaded is false; once the base class marks the
            // page loaded, the shown content is kept.
            if (!IsPageLoaded)
            {
                ShowLoading("载入中");

                task = new APIBadgeInfoTask()
                {
                    Completed = new EventHandler<objEventArgs>(ShowBadgeInfo),
                    Retring = new EventHandler<objEventArgs>(TaskRetring),
                    Page = this,
                    retryType = RetryType.Toast,
                    Failed = new EventHandler<objEventArgs>(TaskFailed)
                };
                // The screen size comes from the host content's actual width and height, and the
                // token is sent only for a logged-in user.
                task.getBadgeInfo(userID, badgeID, (int)System.Windows.Application.Current.Host.Content.ActualWidth, (int)System.Windows.Application.Current.Host.Content.ActualHeight, App.IsUserLogin ? App.CurUser.Token : null, 0);
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Cancelling marks the task so that ShowBadgeInfo and TaskFailed see isCancled and
            // drop late results.
            if (task != null)
                task.Cancel();
        }

        private void ShowBadgeInfo(object sender, objEventArgs e)
        {
            if (task.isCancled)
                return;

            badge = e.msg as Badge;
            this.Dispatcher.BeginInvoke(delegate()
            {
                HideLoading();

                img_badge.Source = new BitmapImage(new Uri(badge.Image, UriKind.Absolute));
                ApplicationTitle.Text = badge.Title;
                tb_title.Text = badge.Title;
                tb_content.Text = badge.Text;
                tb_memo.Text = badge.Memo;

                if (userID == 0)
                {
                    UpdateUseHistory();
                }

            });
        }

        private void UpdateUseHistory()
        {
            // For rewards of Type 0, 0, 1 the button reads "使用优惠(2次)" and one usage record is
            // listed; when RewardsExpired is true the button is left as it is.
            var credits = badge.Rewards.Where(p => p.Type == 0).ToList();
            if (!badge.RewardsExpired)
            {
                if (credits.Count > 0)
                {
                    btn_useBadge.Content = string.Format("使用优惠({0}次)", credits.Count);
                    btn_useBadge.Visibility = Visibility.Visible;
                }
                else
                {
                    if (badge.Rewards.Count > 0)
                    {
                        // Rewards exist but none is of Type 0, so the memo is replaced by the
                        // used-up notice.
                        tb_memo.Text = "优惠已使用";
                    }
                    btn_useBadge.Visibility = Visibility.Collapsed;
                }
            }

            var histories = badge.Rewards.Where(p => p.Type == 1).ToList();
            if (histories.Count > 0)
            {
                StringBuilder sb = new StringBuilder("使用记录\n");
                histories.ForEach(p =>
                {
                    // Each record adds a blank line, the reward name and its ID as serial number;
                    // after a redemption on this page the name holds its local timestamp.
                    sb.AppendFormat("\n{0}\n序列号：{1}\n", p.Name, p.ID);
                });
                tb_history.Text = sb.ToString();
            }
        }

        private void btn_useBadge_Tap(object sender, GestureEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("此操作不可撤销，点击后优惠即被使用，请交由工作人员或店员操作！", "", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                var pair = badge.Rewards.FirstOrDefault(p => p.Type == 0);
                // The reward is marked used and stamped locally first, so UpdateUseHistory
                // refreshes the button and the history before the server replies.
                pair.Type = 1;
                pair.Name = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                UpdateUseHistory();

                APIUseBadgeRewardTask useTask = new APIUseBadgeRewardTask()
                {
                    Completed = new EventHandler<objEventArgs>(ShowUsedBadge),
                    Page = App.curPage,
                    retryType = RetryType.Toast,
                    Failed = new EventHandler<objEventArgs>(TaskFailed)
                };
                useTask.useBadgeReward(App.CurUser.Token,pair.ID);
            }
        }

        private void ShowUsedBadge(object sender, objEventArgs e)
        {
            var t = sender as NetworkService;
            if (t.isCancled)
                return;

            var msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(delegate()
            {
            });
        }

        protected void TaskRetring(object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    ShowLoading("超时重试");
                }
                catch (Exception ex)
                {        
                }
            });
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            if (task.isCancled)
                return;

            var msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(delegate()
            {
                try
                {
                    // The server's SimpleMsg supplies title and content, and the loading indicator
                    // is hidden once the box is closed.
                    MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                    HideLoading();
                }
                catch (Exception ex)
                {
                }
            });
        }

        private void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        private void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            IsBusy = false;
        }
    }
}
