/*
 * Shows one user's profile. On navigation the page takes the user ID from the "userid" query
 * value, uses 0 when no ID is given but someone is logged in, and otherwise redirects home. It
 * then starts an APIUserTask whose Completed, Failed and Retring callbacks post their UI changes
 * through Dispatcher.BeginInvoke. The loaded UserProfile stays in a field and is later used by
 * Tile_Click to build list-page URLs. Leaving the page cancels the task, and the callbacks check
 * the cancel flag so that a cancelled request leaves the page alone.
 */
using Microsoft.Phone.Controls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Newtonsoft.Json.Linq;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.Windows.Media.Imaging;
using Lantero.Mobile.WindowsPhone.WPLib;
using System.Windows.Navigation;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPUserPage : DPPageBase
    {
        /// <summary>
        /// Kept in a field so OnNavigatedFrom can cancel the request that is still running.
        /// </summary>
        APIUserTask task;
        /// <summary>
        /// Stays 0 when the page is opened without a "userid" value while someone is logged in.
        /// </summary>
        int userID = 0;
        UserProfile userProfile;

        public DPUserPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (NavigationContext.QueryString.Keys.Contains("userid"))
                userID = NavigationContext.QueryString["userid"].ToInteger();
            else if (App.IsUserLogin)
                userID = 0;
            else
            {
                  URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                  return;
            }
            // A fresh navigation starts a request, and so does coming back before a profile was
            // shown (its request was cancelled on leaving). Otherwise coming back keeps the profile
            // and controls already filled in.
            if (e.NavigationMode == NavigationMode.New || userProfile == null)
            {
                ShowLoading("载入中");
                task = new APIUserTask
                {
                    Completed = new EventHandler<objEventArgs>(ShowUserInfo),
                    Failed = TaskFailed,
                    Retring = TaskRetring,
                    Page=this,
                    retryType= RetryType.ShowErrorUI
                };
                // The token is sent whenever someone is logged in, even when another user's ID is
                // being viewed.
                task.getUser(userID, App.IsUserLogin ? App.CurUser.Token : null);
            }
        }
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (task != null) task.Cancel();
        }
        private void ShowUserInfo(object sender, objEventArgs e)
        {
            // A request cancelled by OnNavigatedFrom can still complete, and returning here stops
            // a page the user has left from being filled in.
            if (((NetworkService)sender).isCancled) return;
            userProfile = e.msg as UserProfile;
            // Controls can only be changed on the UI thread, so all of the profile's values are
            // applied inside this dispatched action.
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                tb_Nick.Text = userProfile.NickName;
                this.ApplicationTitle.Text = userProfile.NickName;
                // An empty avatar value leaves the image source as it was.
                if (!string.IsNullOrEmpty(userProfile.Avatar))
                    img_avatar.Source = new BitmapImage(new Uri(userProfile.Avatar, UriKind.Absolute));
                tb_level.Text = string.Format("{0}级", userProfile.Level);
                btn_badge.Content =userProfile.BadgeCount.ToString();
                btn_mayor.Content =  userProfile.MayorCount.ToString();
                btn_score.Content =   userProfile.Score.ToString();

            });
        }
        private void Tile_Click(object sender, RoutedEventArgs e)
        {
             // Without a loaded profile (an unknown user) there is no list to open.
             if (userProfile == null) return;
             Button b = sender as Button;
             string url = null;
             // The tile buttons' tags pick the page. For example, Tag "1" with UserID 42 gives
             // /DPMayorListPage.xaml?userid=42.
             switch (b.Tag.ToString())
             {
                 case "0":
                     url = string.Format("/DPBadgeListPage.xaml?userid={0}", userProfile.UserID); break;
                 case "1":
                     url = string.Format("/DPMayorListPage.xaml?userid={0}", userProfile.UserID); break;
                 case "2":
                     url = string.Format("/DPScorePage.xaml?userid={0}", userProfile.UserID); break;
             }
             this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
        }
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            }
            );
        }
        protected void TaskFailed(object sender, objEventArgs e)
        {
            NetworkService s = sender as NetworkService;
            // This is the same cancel check as in ShowUserInfo. The message box is shown before
            // the loading hint is hidden.
            if (s.isCancled) return;
            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                    MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                    HideLoading();
            }
            );
        }
        /// <summary>
        /// Sets the IsBusy flag inherited from DPPageBase, the hint text and the indeterminate
        /// progress bar together. HideLoading undoes all three.
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            this.tb_loadHint.Text = hint;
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
