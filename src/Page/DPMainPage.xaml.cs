/*
 * The app's home page keeps the user on a chosen city, arranges the home tiles from that city's
 * flag bits, and shows either the signed-in user's profile or login buttons. On arrival it can
 * start three network tasks: config, user profile and unread notification count. Their completion
 * callbacks update the UI through the Dispatcher. OnNavigatedFrom cancels every task that exists,
 * and each callback first checks its own task's isCancled, so late results are dropped.
 * IsNofcTaskRunning is shared by the navigation handler and the panorama handler so only one
 * unread-count request is in flight. Tap handlers map button Tags to page URIs and log a tracking
 * event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Lantero.Mobile.WindowsPhone.WPLib;
using System.Windows.Media.Imaging;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Media;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Newtonsoft.Json.Linq;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPMainPage : DPPageBase
    {
        /// <summary>
        /// Set by UpdateConfig from the config response; the default branch of ht_Tap reads its
        /// Content to build the web page address.
        /// </summary>
        public Announce announce;
        /// <summary>
        /// Cleared the first time the update prompt is shown, so later config responses on this
        /// page instance never prompt again, whatever the user answered.
        /// </summary>
        bool IsShowUpdate = true;
        /// <summary>
        /// True from the start of an unread-count request until it completes, fails or is
        /// cancelled. Both OnNavigatedTo and pnrm_root_SelectionChanged test it before starting
        /// another request.
        /// </summary>
        bool IsNofcTaskRunning = false;

        /// <summary>
        /// Kept in fields so OnNavigatedFrom can cancel them and the completion callbacks can check
        /// whether their own task was cancelled.
        /// </summary>
        APIConfigTask configTask;
        APINotificationTask ntfcTask;
        APIUserTask userTask;

        public DPMainPage()
        {
            InitializeComponent();
            App.curPage = this;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            App.IsPreserved = false;
            base.OnNavigatedTo(e);

            // Everything below reads App.CurCity, so without a city the method only starts
            // navigation to the hot city list and returns.
            if (App.CurCity == null)
            {

                string pageSource = string.Format("/DPCityListPage.xaml?pt=hot");
                NavigationService.Navigate(new Uri(pageSource, UriKind.Relative));
                return;
            }
            bt_City.Content = string.Format("{0}站", App.CurCity.Name);

            // Config is fetched only on a New navigation, not on Back, so the announcement and
            // update check run once per fresh page. The banner stays collapsed until UpdateConfig
            // finds an unexpired announcement.
            if (e.NavigationMode == NavigationMode.New)
            {
                ht_announce.Visibility = System.Windows.Visibility.Collapsed;
                //加载通知
                configTask = new APIConfigTask { Page = this, Completed = UpdateConfig, retryType = RetryType.RetryOnce, Failed = TaskFailed };
                // Requests config for the current city ID; the result arrives in UpdateConfig, and
                // failure arrives in TaskFailed.
                configTask.getConfig(App.CurCity.ID, null, 0);
            }

            // Bit value 2 clear means the city has no deals. "More" must copy the coupon cell
            // before coupons move, so this order matters. For example, more goes from (2,0) to
            // (1,1) and coupons from (1,1) to (1,0). The tiles move once per page instance: on a
            // return the deals tile is already hidden and the others already sit in their cells.
            if ((App.CurCity.Flag & 2) == 0)
            {
                if (ht_tuan.Visibility == System.Windows.Visibility.Visible)
                {
                    ht_tuan.Visibility = System.Windows.Visibility.Collapsed;

                    ht_more.SetValue(Grid.RowProperty, ht_promo.GetValue(Grid.RowProperty));
                    ht_more.SetValue(Grid.ColumnProperty, ht_promo.GetValue(Grid.ColumnProperty));

                    ht_promo.SetValue(Grid.RowProperty, ht_tuan.GetValue(Grid.RowProperty));
                    ht_promo.SetValue(Grid.ColumnProperty, ht_tuan.GetValue(Grid.ColumnProperty));
                }
            }
            else
            {
                // Only visibility is restored here; tiles moved by an earlier pass are not moved
                // back.
                ht_tuan.Visibility = System.Windows.Visibility.Visible;
            }

            // Bit value 1 clear means no coupons, so the coupon tile hides and "more" takes its
            // cell. If bit 2 was also clear, coupons already sit in the deals cell, so with Flag 0
            // "more" goes (2,0) to (1,1), then to (1,0).
            if ((App.CurCity.Flag & 1) == 0)
            {
                ht_promo.Visibility = System.Windows.Visibility.Collapsed;

                ht_more.SetValue(Grid.RowProperty, ht_promo.GetValue(Grid.RowProperty));
                ht_more.SetValue(Grid.ColumnProperty, ht_promo.GetValue(Grid.ColumnProperty));
            }
            else
            {
                ht_promo.Visibility = System.Windows.Visibility.Visible;
            }

            // Renders from the cached App.CurUser straight away; UpdateUserProfile renders again
            // when the fresh profile arrives.
            AccountChanged(this, null);
            // The profile is refreshed on every arrival, Back included, so counts changed on other
            // pages show up here.
            if (App.IsUserLogin)
            {
                userTask = new APIUserTask { Page = this, Completed = UpdateUserProfile, retryType = RetryType.RetryOnce, Failed = TaskFailed };
                userTask.getUser(App.CurUser.UserID, App.CurUser.Token);
            }

            // Same guarded request as in pnrm_root_SelectionChanged; the flag keeps a second
            // request from starting while one is pending.
            if (!IsNofcTaskRunning && App.IsUserLogin)
            {
                IsNofcTaskRunning = true;
                ntfcTask = new APINotificationTask { Page = this, Completed = ShowNotificationCount, retryType = RetryType.RetryOnce, Failed = TaskFailed };
                ntfcTask.unreadntfcount(App.CurUser.Token);
            }

            while (NavigationService.CanGoBack) NavigationService.RemoveBackEntry();
        }

        /// <summary>
        /// Cancels only the tasks created so far; their callbacks then see isCancled and return
        /// without touching the page.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (configTask != null)
            {
                configTask.Cancel();
            }
            if (ntfcTask != null)
            {
                ntfcTask.Cancel();
                // The cancelled request never answers, so the next arrival asks again.
                IsNofcTaskRunning = false;
            }
            if (userTask != null)
            {
                userTask.Cancel();
            }
        }

        private void bt_City_Click(object sender, RoutedEventArgs e)
        {
            string pageSource = string.Format("/DPCityListPage.xaml?pt=hot");
            NavigationService.Navigate(new Uri(pageSource, UriKind.Relative));
            App.TrackEvent("index", "index_city", null, 0);
        }

        private void ht_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Button sndr = sender as Button;
            string purl = null;
            // The Tag is read as an integer: 1 nearby, 2 search, 3 coupons, 4 more, 6 deals. Any
            // other value opens the announcement content in the web page.
            switch (sndr.Tag.ToString().ToInteger())
            {
                case 1:
                    purl = "/DPLocalPage.xaml";
                    App.TrackEvent("index", "index_nearby", null, 0);
                    break;
                case 2:
                    purl = "/DPSearchPage.xaml";
                    App.TrackEvent("index", "index_search", null, 0);
                    break;
                case 3:
                    purl = "/DPPromoPage.xaml";
                    App.TrackEvent("index", "index_coupon", null, 0);
                    break;

                case 4:
                    purl = "/DPMorePage.xaml";
                    App.TrackEvent("index", "index_more", null, 0);
                    break;
                case 6:
                    purl = "/Page/Tuan/DPTuanListPage.xaml?item=deal";
                    App.TrackEvent("index", "index_tuan", null, 0);
                    break;
                default:
                    // Content is escaped because it travels as the url query parameter.
                    purl = string.Format("/DPWebPage.xaml?title=公告栏&url={0}", Uri.EscapeDataString(announce.Content));
                    App.TrackEvent("index", "index_ad", null, 0);
                    break;
            }

            // Only the nearby tile needs location. If system location is off, the user is told and
            // nothing opens. If the app's own switch is off, OK turns it on and starts locating
            // before navigating, and Cancel stays on this page.
            if (sndr.Tag.ToString().ToInteger() == 1)
            {
                if (!App.IsSysGPSAvailable)//系统定位未开启
                {
                    MessageBox.Show("您的手机尚未开启定位服务，乐享生活部分功能需要获取位置信息，为了更好地使用我们的服务，请到手机系统设置中开启手机定位：设置->定位");
                    return;
                }
                if (!App.IsGPSAvailable)
                {
                    MessageBoxResult mbr = MessageBox.Show("附近功能需要打开定位才能获取信息，请允许我们打开您的定位开关:)", "", MessageBoxButton.OKCancel);
                    if (mbr == MessageBoxResult.OK)
                    {
                        App.IsGPSAvailable = true;
                        App.Instance.StartLocating();
                    }
                    else
                        return;
                }
            }
            NavigationService.Navigate(new Uri(purl, UriKind.Relative));
        }

        private void tb_keyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // The keyword is escaped before it goes into the query string, and the escaped
                // form is also what gets tracked. The box is cleared so it is empty when the user
                // comes back.
                string keyword = Uri.EscapeDataString(tb_keyword.Text);
                string purl = string.Format("/DPShopListPage.xaml?type=search&keyword={0}&region=0&category=0",
                                            keyword);
                tb_keyword.Text = string.Empty;

                NavigationService.Navigate(new Uri(purl, UriKind.Relative));
                App.TrackEvent("index", "index_keyword", keyword, 0);
            }
        }

        /// <summary>
        /// Called when the config task completes, with e.msg holding the JSON text. Parsing and
        /// every control update are posted to the Dispatcher, while the cancel check runs first on
        /// the calling thread.
        /// </summary>
        private void UpdateConfig(Object sender, objEventArgs e)
        {
            if (configTask.isCancled)
                return;
            string config = e.msg as string;
            this.Dispatcher.BeginInvoke(() =>
            {
                // The announcement keys are read by direct casts. The optional keys below go
                // through TryGetValue, so an absent key leaves the matching App.Config value as it
                // was.
                JObject jconfig = JObject.Parse(config);
                announce = new Announce
                {
                    BeginTime = (long)jconfig["announceBeginTime"],
                    EndTime = (long)jconfig["announceEndTime"],
                    Title = (string)jconfig["announceTitle"],
                    Content = (string)jconfig["announceContent"]
                };

                // The banner is shown only when the announcement has not expired; otherwise it
                // keeps the Collapsed state set in OnNavigatedTo.
                if (!(announce.HasExpired()))
                {
                    ht_announce.Content = announce.Title;
                    ht_announce.Visibility = System.Windows.Visibility.Visible;
                }

                string lastVersionName = (string)jconfig["versionName"];
                string versionId = (string)jconfig["uuid"];

                JToken value;

                if (jconfig.TryGetValue("disableFeed", out value))
                {
                    App.Config.DisableFeed = (int)jconfig["disableFeed"];
                }
                if (jconfig.TryGetValue("checkinDistance", out value))
                {
                    App.Config.CheckInDistance = (int)jconfig["checkinDistance"];
                }
                if (jconfig.TryGetValue("checkinServerVerify", out value))
                {
                    App.Config.CheckInServerVerify = (bool)value;
                }
                if (jconfig.TryGetValue("disableQueuingInfo", out value))
                {
                    App.Config.DisableQueuingInfo = (bool)value;
                }

                // The prompt appears at most once per page instance. OK opens the store detail
                // page for the uuid from the response.
                if (IsShowUpdate && HasNewVersion(lastVersionName))
                {
                    MessageBoxResult mr = MessageBox.Show(string.Format("乐享生活推出{0}版啦，赶快去应用商店更新吧!", lastVersionName), string.Empty, MessageBoxButton.OKCancel);
                    IsShowUpdate = false;
                    if (mr == MessageBoxResult.OK)
                    {
                        MarketplaceDetailTask mdt = new MarketplaceDetailTask
                        {
                            ContentIdentifier = versionId ?? "00000000-0000-0000-0000-000000000000"
                        };
                        mdt.Show();
                    }
                }
            });
        }

        /// <summary>
        /// 逐级比较版本号
        /// </summary>
        bool HasNewVersion(string last)
        {
            // Compares major, then minor, then build; the first component that differs decides,
            // and revision is ignored. Example: "2.3.0" against client 2.2.9 gives 3 > 2, true;
            // "2.1.9" against 2.2.0 gives false despite the larger build; an equal version gives
            // false.
            Version latest = new Version(last);
            if (latest.Major != App.ClientVersion.Major)
                return latest.Major > App.ClientVersion.Major;
            if (latest.Minor != App.ClientVersion.Minor)
                return latest.Minor > App.ClientVersion.Minor;
            return latest.Build > App.ClientVersion.Build;
        }

        /// <summary>
        /// Shared failure handler for all three tasks; the sender tells which one failed, and
        /// failures of cancelled tasks are ignored.
        /// </summary>
        protected void TaskFailed(object sender, objEventArgs e)
        {
            NetworkService ns = sender as NetworkService;
            if (ns.isCancled)
                return;
            // A failed unread-count request lets the next arrival or tab switch ask again.
            if (ns == ntfcTask)
                IsNofcTaskRunning = false;

            SimpleMsg msg = e.msg as SimpleMsg;
            // The message is shown on the UI thread, and any exception from showing it is ignored.
            this.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Asks for confirmation on Back; anything but OK sets e.Cancel and keeps the page. Because
        /// OnNavigatedTo empties the back stack, an accepted Back leaves the app.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
            MessageBoxResult mR = MessageBox.Show("确定要退出乐享生活网吗？", string.Empty, MessageBoxButton.OKCancel);
            if (mR != MessageBoxResult.OK)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Profile tiles: Tag "0" badges, "1" mayor list, "2" score; each logs its event before
        /// navigating.
        /// </summary>
        private void Tile_Click(object sender, RoutedEventArgs e)
        {
            Button sender_b = sender as Button;
            string purl = null;
            switch (sender_b.Tag.ToString())
            {
                case "0":
                    purl = "/DPBadgeListPage.xaml";
                    App.TrackEvent("profile", "c_me_badge", null, 0);
                    break;
                case "1":
                    purl = "/DPMayorListPage.xaml";
                    App.TrackEvent("profile", "c_me_mayor", null, 0);
                    break;
                case "2":
                    purl = "/DPScorePage.xaml";
                    App.TrackEvent("profile", "c_me_score", null, 0);
                    break;
            }

            NavigationService.Navigate(new Uri(purl, UriKind.Relative));
        }

        private void pnrm_root_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Reacts only to the item whose header is the account tab. Switching to it refreshes
            // the unread count unless a request is already pending.
            PanoramaItem pmtem = (sender as Panorama).SelectedItem as PanoramaItem;
            switch (pmtem.Header as string)
            {
                case "我的帐号":
                    if (!IsNofcTaskRunning && App.IsUserLogin)
                    {
                        IsNofcTaskRunning = true;
                        ntfcTask = new APINotificationTask { Page = this, Completed = ShowNotificationCount, retryType = RetryType.RetryOnce, Failed = TaskFailed };
                        ntfcTask.unreadntfcount(App.CurUser.Token);
                    }
                    App.TrackEvent("index", "index_profile", null, 0);
                    break;
            }
        }

        /// <summary>
        /// The count is applied on the UI thread, while the flag is cleared at once so the next
        /// arrival or tab switch can ask again.
        /// </summary>
        private void ShowNotificationCount(Object sender, objEventArgs e)
        {
            if (ntfcTask.isCancled)
                return;
            NotificationList nl = e.msg as NotificationList;
            this.Dispatcher.BeginInvoke(() =>
            {
                SetMsgCount(nl.RecordCount);
            });
            IsNofcTaskRunning = false;
        }

        /// <summary>
        /// Replaces App.CurUser with the fresh profile, then re-renders; AccountChanged posts to
        /// the Dispatcher itself, so this callback needs no UI thread.
        /// </summary>
        private void UpdateUserProfile(Object sender, objEventArgs e)
        {
            if (userTask.isCancled)
                return;
            UserProfile up = e.msg as UserProfile;
            App.CurUser = up;
            AccountChanged(this, null);
        }

        /// <summary>
        /// Has an event-handler signature but ignores both arguments and reads App state. Signed
        /// in: shows the info grid and score and list buttons, and hides login. Signed out: the
        /// reverse, and the avatar goes back to the bundled default image.
        /// </summary>
        protected void AccountChanged(Object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                if (App.IsUserLogin)
                {
                    grid_userinfo.Visibility = System.Windows.Visibility.Visible;
                    sp_ScoreButton.Visibility = System.Windows.Visibility.Visible;
                    sp_ListButton.Visibility = System.Windows.Visibility.Visible;
                    sp_LoginButton.Visibility = System.Windows.Visibility.Collapsed;

                    tb_Nick.Text = App.CurUser.NickName;
                    // An empty avatar leaves whatever image is already shown instead of clearing
                    // it.
                    if (!string.IsNullOrEmpty(App.CurUser.Avatar))
                    {
                        img_avatar.Source = new BitmapImage(new Uri(App.CurUser.Avatar, UriKind.Absolute));
                    }
                    tb_level.Text = string.Format("{0}级", App.CurUser.Level);

                    btn_badge.Content = App.CurUser.BadgeCount.ToString();
                    btn_mayor.Content = App.CurUser.MayorCount.ToString();
                    btn_score.Content = App.CurUser.Score.ToString();
                }
                else
                {
                    grid_userinfo.Visibility = System.Windows.Visibility.Collapsed;
                    sp_ScoreButton.Visibility = System.Windows.Visibility.Collapsed;
                    sp_ListButton.Visibility = System.Windows.Visibility.Collapsed;
                    sp_LoginButton.Visibility = System.Windows.Visibility.Visible;
                    
                    img_avatar.Source = new BitmapImage(new Uri("Images/avatar_120.png", UriKind.Relative));
                }
            });
        }

        /// <summary>
        /// A count of 3 shows "3条新消息" in NewMsgColor; zero or less shows the plain label in
        /// NoMsgColor. Both colors come from the page resources.
        /// </summary>
        private void SetMsgCount(int count)
        {
            if (count > 0)
            {
                btn_msg.Content = string.Format("{0}条新消息", count);
                btn_msg.Foreground = new SolidColorBrush((Color)(Resources["NewMsgColor"]));
            }
            else
            {
                btn_msg.Content = "消息";
                btn_msg.Foreground = new SolidColorBrush((Color)(Resources["NoMsgColor"]));
            }
        }

        /// <summary>
        /// Account list buttons by Tag: "0" check-ins, "1" favourite shops, "2" account settings,
        /// "3" own deals list, "5" reviews, "6" photos.
        /// </summary>
        private void List_Click(object sender, RoutedEventArgs e)
        {
            Button sender_b = sender as Button;
            string purl = null;
            switch (sender_b.Tag.ToString())
            {
                case "0":
                    purl = "/DPCheckinListPage.xaml";
                    App.TrackEvent("profile", "profile_checkin", null, 0);
                    break;
                case "1":
                    purl = "/DPFavShopPage.xaml";
                    App.TrackEvent("profile", "profile_favo", null, 0);
                    break;
                case "2":
                    // The settings page gets the current user's ID in its query string.
                    purl = string.Format("/DPAccountPage.xaml?userid={0}", App.CurUser.UserID);
                    App.TrackEvent("profile", "profile_set", null, 0);
                    break;
                case "3":
                    purl = string.Format("/Page/Tuan/DPTuanListPage.xaml?item={0}", "coupon");
                    App.TrackEvent("profile", "profile_mygroupon", null, 0);
                    break;
                case "5":
                    purl = "/DPReviewListPage.xaml";
                    App.TrackEvent("profile", "profile_review", null, 0);
                    break;
                case "6":
                    purl = "/DPPhotoListPage.xaml";
                    App.TrackEvent("profile", "profile_pic", null, 0);
                    break;
            }

            NavigationService.Navigate(new Uri(purl, UriKind.Relative));
        }

        /// <summary>
        /// Opens the notification list for the signed-in user.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string purl = string.Format("/DPNotificationListPage.xaml?userid={0}", App.CurUser.UserID);
            NavigationService.Navigate(new Uri(purl, UriKind.Relative));
            App.TrackEvent("profile", "profile_notify", null, 0);
        }

        /// <summary>
        /// Login and signup share one page; the page parameter picks the mode.
        /// </summary>
        private void Btn_login_Click(object sender, RoutedEventArgs e)
        {
            string purl = "/DPLoginSignupPage.xaml?page=login";
            NavigationService.Navigate(new Uri(purl, UriKind.Relative));
        }

        private void Btn_signup_Click(object sender, RoutedEventArgs e)
        {
            string purl = "/DPLoginSignupPage.xaml?page=signup";
            NavigationService.Navigate(new Uri(purl, UriKind.Relative));
        }
    }
}
