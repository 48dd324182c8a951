/*
 * Sends feedback text, either general or about one shop, through an APIAddFeedBackTask. Navigation
 * reads an optional shopid query value. The app bar button then validates the input, starts the
 * task and shows the busy indicator. The task's Completed or Failed handler shows the returned
 * message on the UI thread. Leaving the page cancels a running task, and both handlers drop a
 * cancelled task's answer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPFeedbackPage : DPPageBase
    {
        /// <summary>
        /// Stays 0 unless the query string holds shopid; a value above 0 makes the email mandatory
        /// and sends the shop form of the request.
        /// </summary>
        int shopid;
        /// <summary>
        /// Latest task started by the button, kept so OnNavigatedFrom can cancel it and the
        /// handlers can test isCancled.
        /// </summary>
        APIAddFeedBackTask afTask;

        public DPFeedbackPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (NavigationContext.QueryString.Keys.Contains("shopid"))
            {
                // Only the shop form changes the title; general feedback keeps the title set in
                // XAML.
                this.ApplicationTitle.Text = "商户信息报错";
                shopid = NavigationContext.QueryString["shopid"].ToInteger();
            }

        }

        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            App.curPromo = null;
        }
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            //取消之前进行的任务
            if (afTask != null)
            {
                afTask.Cancel();
            }
        }
        private void Success(object sender, objEventArgs e)
        {
            //取消则不处理
            if (afTask.isCancled)
                return;

            SimpleMsg msg = e.msg as SimpleMsg;
            // The message box and GoBack are queued to the UI thread; loading is not hidden here
            // because the page is left.
            Dispatcher.BeginInvoke(() =>
            {
                //关闭界面，并提示操作成功
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                NavigationService.GoBack();
            });
        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            //检查数据
            string content = this.ptb_Content.Text;

            // Checked before any request: 500 characters pass, while 501 or an empty box fail;
            // Length counts UTF-16 code units.
            if (string.IsNullOrEmpty(content) || content.Length > 500)
            {
                MessageBox.Show("请输入内容！不要超过500字哦！");
                return;
            }

            //地图报错的时候，邮箱和shopid为0
            string email = this.ptb_email.Text;
            // For a shop the email is always checked. For general feedback it is optional but must
            // be valid when typed, so shopid 0 with an empty box skips the check.
            if (shopid > 0 || !string.IsNullOrEmpty(email))
            {
                if (!App.IsValidEmail(email))
                {
                    MessageBox.Show("请输入正确的邮箱地址！");
                    return;
                }
            }
            //发出请求
            afTask = new APIAddFeedBackTask();
            afTask.Completed += new EventHandler<objEventArgs>(Success);
            afTask.Failed += new EventHandler<objEventArgs>(TaskFailed);
            // No Retring handler is attached on this page, and the task's retry mode is set to
            // Disable.
            afTask.retryType = RetryType.Disable;

            if (shopid > 0)
            {
                // Content is percent-encoded with Uri.EscapeDataString, while the email is sent as
                // typed.
                afTask.addShopFeedBack(shopid, Uri.EscapeDataString(content), email);
            }
            else
            {
                afTask.addFeedBack(Uri.EscapeDataString(content), email);
            }

            // Shown after the request starts; only TaskFailed hides it, since success navigates
            // back instead.
            ShowLoading("载入中");
        }
        #region task event
        //网络错误时调用
        protected void TaskFailed(object sender, objEventArgs e)
        {
            //取消则不处理
            if (afTask.isCancled)
                return;

            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
            });
        }
        #endregion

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
            tb_loadHint.Visibility = System.Windows.Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            IsBusy = false;
        }
        #endregion
    }
}
