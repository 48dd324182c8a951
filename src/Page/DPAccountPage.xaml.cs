/*
 * Shows the logged-in user's account page: the nickname, a logout button and one sync switch each
 * for Sina and Tencent Weibo. OnNavigatedTo sends users who are not logged in back to home, hides
 * each switch whose bit is set in App.Config.DisableFeed, and seeds the others from the App flags.
 * Switching on a feed that the user's account has not bound opens DPThirdAuthPage for it;
 * switching one off only clears the App flag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPAccountPage : DPPageBase
    {
        IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

        public DPAccountPage()
        {
            InitializeComponent();
        }

        // 当用户导航到此页面时执行。
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Returning right after the redirect keeps the code below from reading App.CurUser
            // while no user is logged in.
            if (!App.IsUserLogin)
            {
                URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                return;
            }

            tb_nick.Text = App.CurUser.NickName;
            // DisableFeed is a bit mask; a set Sina bit hides both the switch and its icon.
            if ((App.Config.DisableFeed & DPEntity.DPFeedType.Sina) == DPEntity.DPFeedType.Sina)
            {
                ts_sinaweibo.Visibility = Visibility.Collapsed;
                img_sinaweibo.Visibility = Visibility.Collapsed;
            }
            else
            {
                ts_sinaweibo.Visibility = Visibility.Visible;
                ts_sinaweibo.IsChecked = App.SinaWeiboFlag;
            }
            if ((App.Config.DisableFeed & DPEntity.DPFeedType.TencentWeibo) == DPEntity.DPFeedType.TencentWeibo)
            {
                ts_tengxun.Visibility = Visibility.Collapsed;
                img_tengxun.Visibility = Visibility.Collapsed;
            }
            else
            {
                ts_tengxun.Visibility = Visibility.Visible;
                ts_tengxun.IsChecked = App.TengXunWeiboFlag;
            }

            // The sync heading is hidden only when the mask equals All exactly; with just one feed
            // disabled it stays.
            if(App.Config.DisableFeed == DPEntity.DPFeedType.All)
                tb_sync.Visibility = Visibility.Collapsed;
        }

        private void Button_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            App.UnLogin(this);
        }

        private void ts_sinaweibo_Checked(object sender, RoutedEventArgs e)
        {
            // A set Sina bit in FeedFlag means the account is already bound, so sync is just
            // enabled; otherwise the enum formats by name, giving
            // "/DPThirdAuthPage.xaml?feed=Sina".
            if ((App.CurUser.FeedFlag & DPEntity.DPFeedType.Sina) == DPEntity.DPFeedType.Sina)
            {
                App.SinaWeiboFlag = true;
            }
            else
            {
                string uri = string.Format("/DPThirdAuthPage.xaml?feed={0}", DPEntity.DPFeedType.Sina);
                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
        }

        private void ts_sinaweibo_Unchecked(object sender, RoutedEventArgs e)
        {
            App.SinaWeiboFlag = false;
        }

        private void ts_tengxun_Checked(object sender, RoutedEventArgs e)
        {
            if ((App.CurUser.FeedFlag & DPEntity.DPFeedType.TencentWeibo) == DPEntity.DPFeedType.TencentWeibo)
            {
                App.TengXunWeiboFlag = true;
            }
            else
            {
                string uri = string.Format("/DPThirdAuthPage.xaml?feed={0}", DPEntity.DPFeedType.TencentWeibo);
                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
        }

        private void ts_tengxun_Unchecked(object sender, RoutedEventArgs e)
        {
            App.TengXunWeiboFlag = false;
        }

    }
}
