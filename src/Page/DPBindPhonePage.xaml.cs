/*
 * Binds a phone number to the current user in two steps. First a verification code is requested
 * through APISendVerifyCodeTask, which starts a 60-second countdown on the send button. Then the
 * phone and code go through APIBindPhoneTask from the app bar. The countdown state is the send
 * button's enabled flag together with secondsSinceStart, and both tasks share one failure handler
 * that resets it. Every task callback checks its task's cancellation, then does its UI work
 * through Dispatcher.BeginInvoke. A successful bind stores the number in App.SaleInfo and
 * navigates back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.Control;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPBindPhonePage : DPPageBase
    {
        /// <summary>
        /// 获取验证码任务
        /// </summary>
        APISendVerifyCodeTask svcTask;

        /// <summary>
        /// 绑定手机任务
        /// </summary>
        APIBindPhoneTask bpTask;

        /// <summary>
        /// Set from the text box on each send or OK click, and this value is what OKSuccess saves
        /// into App.SaleInfo.Phone.
        /// </summary>
        string phone;

        string code;

        /// <summary>
        /// 防止Server_OnlyOnce出问题
        /// </summary>
        string callid;

        /// <summary>
        /// Ticks once a second only while a countdown runs: DisableBtn starts it, EnableBtn stops
        /// it, and the navigation overrides pause and resume it.
        /// </summary>
        DispatcherTimer timer;

        // 记录上次验证后经过的秒数
        int secondsSinceStart = 0;

        public DPBindPhonePage()
        {
            InitializeComponent();

            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += new EventHandler(timer_Tick);
        }

        /// <summary>
        /// A countdown stopped by leaving the page goes on when the page is shown again.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // A disabled send button is the only sign of a running countdown, and
            // secondsSinceStart is not reset on leaving, so the count picks up where it stopped.
            if (!btn_Send.IsEnabled)
                timer.Start();
        }

        /// <summary>
        /// Stops the countdown and cancels both requests so that late callbacks see isCancled and
        /// do nothing on a page that is gone; their loading state ends here.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            timer.Stop();
            HideLoading();
            if (svcTask != null)
                svcTask.Cancel();
            if (bpTask != null)
                bpTask.Cancel();
        }

        void timer_Tick(object sender, EventArgs e)
        {
            ++secondsSinceStart;
            writeTime();
            // For example, after 59 ticks the button reads 1s, and the 60th tick writes 0s just
            // before EnableBtn restores the button.
            if (secondsSinceStart == 60)
            {
                EnableBtn();
            }
        }

        // 60秒以后的措施
        private void EnableBtn()
        {
            // Also reached from TaskFailed after either request fails, so a failed bind also ends
            // any countdown and allows a new code to be requested.
            timer.Stop();
            // 改变按钮的可用性
            btn_Send.IsEnabled = true;
            btn_Send.Content = "发送验证码";
            // 将秒数置为0
            secondsSinceStart = 0;
            // 改变按钮的颜色
            SolidColorBrush middleColor = (SolidColorBrush)btn_Send.Background;
            // The button's existing brush is recoloured in place, and the cast throws if
            // Background is not a SolidColorBrush.
            middleColor.Color = (Color)Resources["BtnEnableColor"];
            btn_Send.Background = middleColor;
        }

        private void writeTime()
        {
            // With secondsSinceStart at 15, the button shows 45s.
            btn_Send.Content = "已发送（" + (60 - secondsSinceStart).ToString() + "s)";
        }

        private void btn_Send_Click(object sender, RoutedEventArgs e)
        {
            phone = ptb_Phone.Text.Trim();
            // An invalid number returns before any request is made and before the countdown
            // starts.
            if (!App.IsValidCellNo(phone))
            {
                MessageBox.Show("请正确填写11位手机号码", "绑定手机号", MessageBoxButton.OK);
                return;
            }
            callid = Guid.NewGuid().ToString();
            ShowLoading("载入中");
            svcTask = new APISendVerifyCodeTask();
            svcTask.Completed = new EventHandler<objEventArgs>(SendSuccess);
            svcTask.Failed = new EventHandler<objEventArgs>(TaskFailed);
            svcTask.retryType = RetryType.AskForRetry;
            svcTask.SendVerifyCode(App.CurUser.Token, phone, callid);
            // The countdown starts as soon as the request is sent, whatever its outcome, and
            // TaskFailed undoes it if the request fails.
            DisableBtn();
        }

        private void DisableBtn()
        {
            // 改变按钮的可用性
            btn_Send.IsEnabled = false;
            // 将秒数置为0
            secondsSinceStart = 0;
            // 改变按钮的颜色
            SolidColorBrush middleColor = (SolidColorBrush)btn_Send.Background;
            middleColor.Color = (Color)Resources["BtnDisableColor"];
            btn_Send.Background = middleColor;
            timer.Start();
            writeTime();
        }

        private void SendSuccess(object sender, objEventArgs e)
        {
            // Checks the svcTask field, which points at the task created by the most recent send
            // click.
            if (svcTask.isCancled)
                return;
            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
            });
        }

        private void OKSuccess(object sender, objEventArgs e)
        {
            if (bpTask.isCancled)
                return;
            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                // The saved number is the field value, which was set by the OK click that started
                // this bind.
                App.SaleInfo.Phone = phone;
                NavigationService.GoBack();
            });
        }

        private void AppBar_OK_Click(object sender, EventArgs e)
        {
            phone = ptb_Phone.Text.Trim();
            if (!App.IsValidCellNo(phone))
            {
                MessageBox.Show("请正确填写11位手机号码", "绑定手机号", MessageBoxButton.OK);
                return;
            }
            code = ptb_Code.Text.Trim();
            // Any non-empty trimmed text is accepted as a code, and its format is not checked
            // here.
            if (code.Length < 1)
            {
                MessageBox.Show("请输入验证码", "绑定手机号", MessageBoxButton.OK);
                return;
            }
            callid = Guid.NewGuid().ToString();
            ShowLoading("载入中");
            bpTask = new APIBindPhoneTask();
            bpTask.Completed = new EventHandler<objEventArgs>(OKSuccess);
            bpTask.Failed = new EventHandler<objEventArgs>(TaskFailed);
            bpTask.retryType = RetryType.AskForRetry;
            bpTask.BindPhone(App.CurUser.Token, phone, code, callid);
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            // One handler serves both tasks, so cancellation is read from the sender rather than
            // from a field.
            NetworkService service = sender as NetworkService;
            if (service.isCancled)
                return;
            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                EnableBtn();
            });
        }

        /// <summary>
        /// Turns on the busy state, the hint text and the indeterminate progress bar, and
        /// HideLoading turns off all three.
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
            this.IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        private void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            this.IsBusy = false;
        }
    }
}
