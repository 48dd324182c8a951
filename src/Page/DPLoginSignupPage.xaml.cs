/*
 * Presents a pivot holding a login form and a signup form, chosen by the "page" query value, and
 * sends the entered fields through APILoginTask or APISignupTask. Both tasks report to the shared
 * TaskFinished and TaskFailed handlers, which ignore cancelled tasks and then either store the
 * returned profile in App.CurUser and move on, or show the error and re-enable the form. The
 * buttons' IsEnabled flags double as state: TaskFinished reads the signup button to tell which
 * request succeeded. Leaving the page cancels any running task and resets the form.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPLoginSignupPage : DPPageBase
    {
        /// <summary>
        /// Kept so OnNavigatedFrom can cancel the request; each click replaces it with a new task.
        /// </summary>
        APILoginTask loginTask;
        APISignupTask signupTask;
        /// <summary>
        /// Raw "page" query value; anything other than "signup" ends up on the login item.
        /// </summary>
        string page;
        /// <summary>
        /// Decoded relative address to open after success; null when absent, which makes
        /// TaskFinished go back instead.
        /// </summary>
        string after;

        public DPLoginSignupPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo( NavigationEventArgs e )
        {
            base.OnNavigatedTo( e );
            // 获取打开的页面是“登录”还是“注册”
            page = NavigationContext.QueryString[ "page" ];
            // 获取登录成功后要继续访问的页面
            if ( NavigationContext.QueryString.Keys.Contains( "after" ) )
            {
                // The target address arrives percent-encoded inside this query string, so
                // "%2FX.xaml%3Fid%3D1" becomes "/X.xaml?id=1" here.
                after = Uri.UnescapeDataString(NavigationContext.QueryString[ "after" ]);
            }
            else
            {
                after = null;
            }

            // 设置默认打开的项
            switch (page)
            {
                // Sharing the label with "login" makes an unknown or empty value open the login
                // form.
                default:
                case "login":
                    pivot_root.SelectedItem = pi_login;
                    App.TrackEvent( "user" , "user_login" );
                    break;
                case "signup":
                    pivot_root.SelectedItem = pi_signup;
                    App.TrackEvent( "user" , "user_register" );
                    break;
            }
        }

        protected override void OnNavigatedFrom( NavigationEventArgs e )
        {
            base.OnNavigatedFrom( e );

            if ( loginTask != null )
            {
                loginTask.Cancel();
            }

            if ( signupTask != null )
            {
                signupTask.Cancel();
            }

            // A cancelled request raises nothing, so the form is made ready for another try here.
            btn_login.IsEnabled = true;
            btn_signup.IsEnabled = true;
            HideLoading();

            if ( e.NavigationMode == NavigationMode.New )
            {
                // Drops the newest back-stack entry after a forward navigation away, so Back from
                // the next page does not return to this form.
                NavigationService.RemoveBackEntry();
            }
        }

        /// <summary>
        /// Only empty input is rejected; text made of spaces passes and is sent.
        /// </summary>
        private void Btn_Login_Click( object sender, RoutedEventArgs e )
        {
            // 输入验证
            if ( String.IsNullOrEmpty(tb_user.Text) )
            {
                MessageBox.Show("请输入用户名！");
                return;
            }
            if ( String.IsNullOrEmpty(pb_login.Password) )
            {
                MessageBox.Show( "请输入密码！" );
                return;
            }

            ShowLoading();

            // This stays disabled until TaskFailed or leaving the page re-enables it; on success the
            // page is left.
            btn_login.IsEnabled = false;
            // Completed and Failed are wired before login() so no result can arrive unhandled.
            loginTask = new APILoginTask();
            loginTask.Completed += new EventHandler<objEventArgs>( TaskFinished );
            loginTask.Failed += new EventHandler<objEventArgs>( TaskFailed );
            loginTask.retryType = RetryType.TimeOut;
            loginTask.login( tb_user.Text, pb_login.Password );

            App.TrackEvent( "user" , "user_login_confirm" );
        }

        /// <summary>
        /// Fields are checked in order and the first empty one stops with its own message.
        /// </summary>
        private void btn_signup_Click( object sender, RoutedEventArgs e )
        {
            // 输入验证
            if ( String.IsNullOrEmpty( tb_email.Text ) )
            {
                MessageBox.Show( "请输入用户名！" );
                return;
            }
            if ( String.IsNullOrEmpty( tb_nick.Text ) )
            {
                MessageBox.Show( "请输入昵称！" );
                return;
            }
            if ( String.IsNullOrEmpty( pb_signup.Password ) )
            {
                MessageBox.Show( "请输入密码！" );
                return;
            }

            ShowLoading();

            // Besides blocking repeat taps, this disabled state is what TaskFinished reads to
            // report a signup rather than a login.
            btn_signup.IsEnabled = false;

            signupTask = new APISignupTask();
            signupTask.Completed += new EventHandler<objEventArgs>( TaskFinished );
            signupTask.Failed += new EventHandler<objEventArgs>( TaskFailed );
            signupTask.retryType = RetryType.TimeOut;
            // Also sends the current city's ID from App.CurCity.
            signupTask.signup(tb_email.Text, tb_nick.Text, pb_signup.Password, App.CurCity.ID, 0 , null );

            App.TrackEvent( "user" , "user_register_confirm" );
        }

        /// <summary>
        /// App.CurUser is set on the calling thread, while tracking and navigation are queued
        /// through the Dispatcher.
        /// </summary>
        private void TaskFinished( object sender, objEventArgs e )
        {
            if ((sender as NetworkService).isCancled)
            {
                return;
            }

            //  获取登录结果
            UserProfile userProfile = e.msg as UserProfile;
            // 写入app缓存
            App.CurUser = userProfile;

            Dispatcher.BeginInvoke(() =>
            {
                // A disabled signup button means the result came from the signup request.
                if ( btn_signup.IsEnabled == false )
                {
                    App.TrackEvent( "user" , "user_register_success" );
                }
                else
                {
                    App.TrackEvent( "user" , "user_login_success" );
                }

                // 切换登录状态之后初始化收藏夹
                App.InitFavShopList();
                // 判断是否需要继续访问之前的页面
                if ( String.IsNullOrEmpty(after) )
                {
                    NavigationService.GoBack();
                }
                else
                {
                    // 解码之后访问
                    URLHelper.Instance.HandleURL(new Uri(after, UriKind.Relative), this);
                }
            });
        }

        /// <summary>
        /// Re-enables both buttons whichever task failed, so the user can retry either form.
        /// </summary>
        protected void TaskFailed( object sender, objEventArgs e )
        {
            if ( ( sender as NetworkService ).isCancled )
            {
                return;
            }

            //  弹出失败原因
            SimpleMsg errorMsg = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(errorMsg.Content, errorMsg.Title, MessageBoxButton.OK);

                btn_login.IsEnabled = true;
                btn_signup.IsEnabled = true;
                HideLoading();
            });
        }


        #region Loading
        /// <summary>
        /// Marks the page busy and shows an indeterminate progress bar with the hint text;
        /// HideLoading reverses all three.
        /// </summary>
        void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            IsBusy = false;
        }
        #endregion
    }
}
