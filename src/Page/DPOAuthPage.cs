/*
 * Runs a three-legged OAuth sign-in for the weibo service named by the "feed" query value, then
 * binds the resulting access token to the current user. OnNavigatedTo picks the service and
 * requests a request token. AsyncRequestCallback parses that token into tokenKey and tokenSecret
 * and loads the service's authorize page in the wb_OAuth browser. wb_OAuth_Navigating watches the
 * browser for the verifier and requests an access token; AsyncAccessCallback parses the reply over
 * the same two fields and starts APIFeedAuthTask. Success records the feed on the user and goes
 * back, so each step relies on the fields the step before it filled.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPOAuthPage : DPPageBase
    {

        /// <summary>
        /// The account-binding task, kept so that leaving the page can cancel it and so that
        /// TaskFailed can tell a cancelled bind from a real failure.
        /// </summary>
        APIFeedAuthTask faTask;
        APIOAuthTask rtTask;
        APIOAuthTask atTask;
        string tag = "1";
        private int feed;
        string appKey;
        string appSecret;
        string accessKey;
        string accessSecret;
        private string OauthVerify;
        /// <summary>
        /// These hold the request token first; AsyncAccessCallback's ParseToken call overwrites
        /// them with the access token.
        /// </summary>
        private string tokenKey;
        private string tokenSecret;      

        public DPOAuthPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The query value must be present and convert to a number. Any value that matches
            // neither feed type sends the user straight back without starting a request.
            feed = NavigationContext.QueryString["feed"].ToInteger();//feed 1;sinaweibo 4;tengxunweibo
            if (feed == DPEntity.DPFeedType.Sina)
            {
                sina_Click();
            }
            else if (feed == DPEntity.DPFeedType.TencentWeibo)
            {
                tencen_Click();
            }
            else
            {
                NavigationService.GoBack();
            }
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Only the bind task is cancelled here, so the token-request callbacks can still fire
            // after the page is left.
            if (faTask != null)
            {
                faTask.Cancel();
                faTask = null;
            }
        }        

        /// <summary>
        /// 获取REKEY
        /// </summary>
        private void sina_Click()
        {
            string url = "https://api.t.sina.com.cn/oauth/request_token";
            rtTask = new APIOAuthTask();
            rtTask.Completed = AsyncRequestCallback;
            rtTask.Failed = TaskFailed;
            rtTask.retryType = RetryType.None;
            // On completion the raw reply text arrives in e.msg at AsyncRequestCallback; on
            // failure TaskFailed shows a message.
            rtTask.GetRequestToken(url);

        }
        private void tencen_Click()
        {
            string url = "https://open.t.qq.com/cgi-bin/request_token";
            rtTask = new APIOAuthTask();
            rtTask.Completed = AsyncRequestCallback;
            rtTask.Failed = TaskFailed;
            rtTask.retryType = RetryType.None;
            rtTask.GetRequestToken(url);

        }

        private void AsyncRequestCallback(object sender, objEventArgs e)
        {

            // The reply is parsed before dispatching, so the UI-thread lambda reads the tokenKey
            // that was just set.
            string response = e.msg as string;
            ParseToken(response);
            Dispatcher.BeginInvoke(() =>
            {
                if (feed == DPEntity.DPFeedType.Sina)
                {
                    string _url = "https://api.t.sina.com.cn/oauth/authorize?oauth_token=" + tokenKey;
                    // The callback is the URL-encoded text "null"; the verifier is read from the
                    // browser's own navigations after the user grants access.
                    _url += "&display=mobile&oauth_callback=" + HttpUtility.UrlEncode("null");
                    wb_OAuth.Navigate(new Uri(_url));
                }
                else if (feed == DPEntity.DPFeedType.TencentWeibo)
                {
                    wb_OAuth.Navigate(new Uri("https://open.t.qq.com/oauth_html/mobile.php?oauth_token=" + tokenKey));
                }
            });
        }

        /// <summary>
        /// Reads the first two '&amp;'-separated fields of a form-encoded reply, taking the text
        /// after '=' in each as key and then secret, whatever the fields are named. For example,
        /// "oauth_token=abc&amp;oauth_token_secret=xyz&amp;user_id=5" gives tokenKey "abc" and
        /// tokenSecret "xyz", and the third field is ignored. Returns false on null, empty, fewer
        /// than two fields or a field without '='. tokenKey may already be overwritten when only
        /// the second field fails, and a value that contains '=' is cut at it.
        /// </summary>
        private bool ParseToken(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                return false;
            }
            string[] strParm = response.Split('&');
            if (strParm.Length < 2)
            {
                return false;
            }
            string strrequestToken = strParm[0];
            string strsecretToken = strParm[1];
            string[] requestToken = strrequestToken.Split('=');
            if (requestToken.Length < 2)
            {
                return false;
            }
            tokenKey = requestToken[1];

            string[] secretToken = strsecretToken.Split('=');
            if (secretToken.Length < 2)
            {
                return false;
            }
            tokenSecret = secretToken[1];
            return true;

        }

        //WebBrower抓取验证码
        private void wb_OAuth_Navigating(object sender, NavigatingEventArgs e)
        {
            // Once a verifier has been caught, later navigations are ignored, so the access token
            // is requested only once per page visit.
            if (!string.IsNullOrEmpty(OauthVerify))
            {
                return;
            }
            string url = e.Uri.ToString();
            // Feed 4 takes the value of the "v" parameter up to the next '&'.
            int index = url.IndexOf("&v=");
            if (index < 0)
            {
                index = url.IndexOf("?v=");
            }
            // The index must be above zero, and the service must be Tencent. For example,
            // "...mobile.php?x=1&v=123456&y=2" finds "&v=", and the text from index + 3 up to the
            // next '&' gives the verifier "123456".
            if (index > 0 && feed == DPEntity.DPFeedType.TencentWeibo)
            {
                OauthVerify = url.Substring(index + 3).Split('&')[0];
                Dispatcher.BeginInvoke(() =>
                    {
                        string _url = "https://open.t.qq.com/cgi-bin/access_token";
                        GetAccessToken(appKey, appSecret, tokenKey, tokenSecret, OauthVerify, _url);
                    });

            }

            // This search runs on every navigation even after the Tencent branch, but the feed
            // test lets only one of the two branches act.
            index = url.IndexOf("oauth_verifier=");
            if (index > 0 && feed == DPEntity.DPFeedType.Sina)
            {
                // "oauth_verifier=" is 15 characters long; the characters after it up to the next
                // '&' are taken as the verifier.
                OauthVerify = url.Substring(index + 15).Split('&')[0];
                Dispatcher.BeginInvoke(() =>
                {
                    string _url = "https://api.t.sina.com.cn/oauth/access_token";
                    GetAccessToken(appKey, appSecret, tokenKey, tokenSecret, OauthVerify, _url);
                });

            }
        }

        /// <summary>
        /// Of the parameters, only url is read; the token values are taken from the fields
        /// tokenKey, tokenSecret and OauthVerify, which hold the same values at both call sites.
        /// </summary>
        private void GetAccessToken(string customKey, string customSecret, string requestToken, string requestTokenSecrect, string verify, string url)
        {
            atTask = new APIOAuthTask();
            atTask.Completed = AsyncAccessCallback;
            atTask.Failed = TaskFailed;
            atTask.retryType = RetryType.None;
            atTask.GetAccessToken(tokenKey, tokenSecret, OauthVerify, url);

        }

        /// <summary>
        /// The access-token reply goes through the same parser and is sent on as "key|secret" with
        /// the user token to bind the account. A reply that does not parse binds nothing, since
        /// tokenKey and tokenSecret may still hold the request token.
        /// </summary>
        private void AsyncAccessCallback(object sender, objEventArgs e)
        {
            string response = e.msg as string;
            if (!ParseToken(response))
            {
                return;
            }

            accessKey = tokenKey;
            accessSecret = tokenSecret;

            // The bind call gets the access pair joined by '|'. For example, key "k1" and secret
            // "s1" are sent as "k1|s1".
            string auth = accessKey + "|" + accessSecret;
            string token = App.CurUser.Token;

            Dispatcher.BeginInvoke(() =>
            {
                // Taking the browser out of the tree first stops any later redirects from reaching
                // wb_OAuth_Navigating while the bind runs.
                LayoutRoot.Children.Remove(this.wb_OAuth);

                faTask = new APIFeedAuthTask();
                faTask.Completed = Success;
                faTask.Failed = TaskFailed;
                faTask.retryType = RetryType.None;
                faTask.FeedAuth(feed, auth, token);
            });
        }

        private void Success(object sender, objEventArgs e)
        {
            // Sender is cast to NetworkService, so only that type may raise this callback.
            if (((NetworkService)sender).isCancled)
            {
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                // FeedFlag is used as a bit set: feed is added only while its bit is clear, which
                // makes the sum act as a bitwise OR. For example, FeedFlag 1 with feed 4 becomes
                // 5, and a second bind of feed 4 leaves it at 5.
                if ((App.CurUser.FeedFlag & feed) != feed)
                {
                    App.CurUser.FeedFlag += feed;
                    // Assigning App.CurUser back to itself runs its property setter after the
                    // in-place change.
                    App.CurUser = App.CurUser;
                    if (feed == DPEntity.DPFeedType.Sina)
                    {
                        App.SinaWeiboFlag = true;                        
                    }
                    else if (feed == DPEntity.DPFeedType.TencentWeibo)
                    {
                        App.TengXunWeiboFlag = true;       
                    }
                }
                NavigationService.GoBack();
            });

        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            // Only faTask's cancel state is checked, so failures from the token tasks always show
            // a message. e.msg must be a SimpleMsg.
            if (faTask != null && faTask.isCancled)
            {
                return;
            }
            SimpleMsg msg = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
            });
        }

        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                (e.msg as string).ToInteger();
            });
        }
    }
}
