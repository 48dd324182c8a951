/*
 * Shows a user's score, level progress, and weekly and total ranks. Every navigation to the page
 * picks the user id, shows the loading hint and starts an APIUserScoreTask. ShowScore fills the
 * text blocks and progress control through the dispatcher, and TaskFailed shows the server's
 * message. Leaving the page hides the hint and cancels the running task.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPScorePage : DPPageBase
    {
        private int userid;
        private APIUserScoreTask task;
        private string token;
        #region 页面加载
        /// <summary>
        /// 构造函数
        /// </summary>
        public DPScorePage()
        {
            InitializeComponent();
        }

        /// <summary>
        ///  当进入页面时触发事件
        /// </summary>
        /// <param name="e"></param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Anonymous visitors send a null token.
            token = App.IsUserLogin ? App.CurUser.Token : null;

            #region 获取id
            // A userid in the query string takes priority, then the logged-in user's own id. With
            // neither, the app goes to the home page and no request starts.
            if (NavigationContext.QueryString.Keys.Contains("userid"))
                this.userid = Extension.ToInteger(NavigationContext.QueryString["userid"]);
            else if (App.IsUserLogin)
                this.userid = App.CurUser.UserID;
            else
            {
                URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                return;
            }
            #endregion
            // Unlike the mayor list, the score is fetched on every arrival, including Back, so the
            // figures are refreshed each time.
            ShowLoading("载入中");
            task = new APIUserScoreTask();
            task.Completed += new EventHandler<objEventArgs>(ShowScore);
            task.Retring = new EventHandler<objEventArgs>(this.TaskRetring);
            task.Page = this;
            task.Failed += new EventHandler<objEventArgs>(this.TaskFailed);
            task.getUserScore(userid, token);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Cancelling the task makes a later failure end silently in TaskFailed.
            HideLoading();
            if (task != null)
                task.Cancel();

        }
        #endregion


        #region 显示分数
        private void ShowScore(object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                UserScore userScore = e.msg as UserScore;
                tb_LowLevel.Text = userScore.Level.ToString() + "级";
                // The right-hand label always shows the level after the current one.
                tb_HighLevel.Text = (userScore.Level+1).ToString() + "级";

                // These are the span of the current level and the points still missing. For
                // example, ScoreStart 100, ScoreEnd 200 and TotalScore 150 give LevelScore 100 and
                // RestScore 50.
                int LevelScore = userScore.ScoreEnd -userScore.ScoreStart;
                int RestScore = userScore.ScoreEnd- userScore.TotalScore;

                // This uses integer arithmetic, so (100 - 50) * 100 / 100 gives 50 percent.
                // Fractions are truncated: two thirds of a level shows 66.
                this.ScoreProgress.Percent = (LevelScore - RestScore) * 100 / LevelScore;
                this.tb_upgrade.Text = "升到下一级还需" + RestScore.ToString() + "分";
                this.tb_TotalScore.Text = userScore.TotalScore.ToString();
                tb_TotalHoneyRank.Text = userScore.TotalHoneyRank.ToString();
                tb_TotalCityRank.Text = userScore.TotalCityRank.ToString();
                tb_WeeklyScore.Text = userScore.WeeklyScore.ToString();
                this.tb_WeeklyHoneyRank.Text = userScore.WeeklyHoneyRank.ToString();
                this.tb_WeeklyCityRank.Text = userScore.WeeklyCityRank.ToString();
                HideLoading();
                return;
            });
        }

        /// <summary>
        ///  显示页面加载动画
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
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
            // Requests cancelled in OnNavigatedFrom end here without a message box. The task that
            // failed is checked, as the field may already hold a newer one.
            if (((NetworkService)sender).isCancled)
                return;
            // The failure payload carries the title and text shown to the user.
            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                // Hiding the hint clears IsBusy after the user closes the message.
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
                // Shows the retry hint and marks the page busy while the task tries again.
                ShowLoading("超时重试");
                return;
            });
        }
        #endregion
    }
}
