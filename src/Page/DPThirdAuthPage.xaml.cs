/*
 * Links a third-party feed to the user through OAuth in an embedded browser. On arrival the page
 * reads the feed type, and APIThirdAuthTask returns an auth value and a login URL, which
 * AuthSuccess loads into wb_OAuth. wb_OAuth_Navigating watches each navigation for a verifier.
 * BindThird then sends auth, verifier, feed and token to APIFeedAuthTask, and BindSuccess marks
 * the feed in the user's FeedFlag and goes back. Failures show the server message and leave;
 * leaving cancels both tasks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib;
using System.Windows.Navigation;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPThirdAuthPage : DPPageBase
    {
        APIFeedAuthTask btTask;
        APIThirdAuthTask taTask;

        public DPThirdAuthPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Feed type from the "feed" query value; a value of 0 or less returns to the previous page
        /// without starting authorization.
        /// </summary>
        int feed = 1;
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            feed = NavigationContext.QueryString["feed"].ToInteger();
            if (feed > 0)
            {
                taTask = new APIThirdAuthTask
                {
                    Completed = AuthSuccess,
                    Failed = TaskFailed,
                    retryType = RetryType.Retry
                };
                taTask.thirdAuth(feed, "null");
            }
            else
            {
                NavigationService.GoBack();
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (btTask != null)
            {
                btTask.Cancel();
                btTask = null;
            }
            if (taTask != null)
            {
                taTask.Cancel();
                taTask = null;
            }
        }

        /// <summary>
        /// Auth value from the first response, sent back together with the verifier when binding.
        /// </summary>
        string Auth = "";
        private void AuthSuccess(object sender, objEventArgs e)
        {
            var tu = e.msg as ThirdUserAuth;
            this.Auth = tu.Auth;
            this.Dispatcher.BeginInvoke(() =>
            {
                wb_OAuth.Navigate(new Uri(tu.Url));
            });
        }

        /// <summary>
        /// Once a verifier has been captured, later navigations are ignored, so binding is started
        /// only once.
        /// </summary>
        string Verifier="";
        private void wb_OAuth_Navigating(object sender, NavigatingEventArgs e)
        {
            if (!string.IsNullOrEmpty(Verifier))
                return;
            string s = e.Uri.ToString();
            // The provider's close-window script link ends the flow without binding.
            if (s.ToLower() == "javascript:closewindow();")
            {
                NavigationService.GoBack();
                return;
            }
            int start;
            // Feed 4 takes the value of the "v" parameter, and feed 1 that of "oauth_verifier", up
            // to the next '&'. For example, "...oauth_verifier=123456&x" yields "123456". A marker
            // at index 0 is not accepted.
            start = s.IndexOf("&v=");
            if (start < 0)
            {
                // Falls back to "?v=" for the case where v is the first query parameter.
                start = s.IndexOf("?v=");
            }
            if (start > 0 && feed == DPEntity.DPFeedType.TencentWeibo)
            {
                this.Verifier = s.Substring(start + 3).Split('&')[0];
                this.Dispatcher.BeginInvoke(() =>
                {
                    BindThird();
                });
            }
            start = s.IndexOf("oauth_verifier=");
            if (start > 0 && feed == DPEntity.DPFeedType.Sina)
            {
                this.Verifier = s.Substring(start + 15).Split('&')[0];
                this.Dispatcher.BeginInvoke(() =>
                {
                    BindThird();
                });
            }
        }



        private void BindThird()
        {
            // Without a signed-in user the token is passed as null.
            string token = (App.CurUser == null) ? null : App.CurUser.Token;
            btTask = new APIFeedAuthTask
            {
                Completed = BindSuccess,
                Failed = TaskFailed,
                retryType = RetryType.Retry
            };
            btTask.BindThird(Auth, Verifier, feed, token);
        }

        /// <summary>
        /// Ignores a cancelled task; otherwise it records the feed and leaves the page.
        /// </summary>
        private void BindSuccess(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled) return;
            this.Dispatcher.BeginInvoke(() =>
            {
                // FeedFlag is a bit set: with FeedFlag 4 and feed 1, 4 & 1 = 0, so 1 is added to
                // give 5. An already-set bit is skipped, which keeps the addition from corrupting
                // other bits.
                if ((App.CurUser.FeedFlag & feed) != feed)
                {
                    App.CurUser.FeedFlag += this.feed;
                    App.CurUser = App.CurUser;
                    if (feed == DPEntity.DPFeedType.Sina)
                        App.SinaWeiboFlag = true;
                    else if (feed == DPEntity.DPFeedType.TencentWeibo)
                        App.TengXunWeiboFlag = true;
                }
                NavigationService.GoBack();
            });
        }

        /// <summary>
        /// Any failure in the authorization or binding step shows the server's message and abandons
        /// the page.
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
                NavigationService.GoBack();
            });
        }

        protected void TaskRetring(object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                (e.msg as string).ToInteger();
            });
        }
    }
}
