/*
 * Collects and submits a check-in for the shop given by the shopid query value. On each arrival
 * the page resets sharing to on. It then shows or hides the weibo switches and the queue picker
 * according to App.Config and the current shop. The star level, tips, optional photo, queue choice
 * and share targets are gathered into fields that AppBar_Checkin_Click passes to an
 * APIAddCheckInTask, using the photo variant when a photo was chosen. On success the shared
 * check-in list is cleared and the page goes back. On failure the loading state ends and the
 * server message is shown. Leaving the page cancels the task, so late callbacks do nothing.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using System.Windows.Media.Imaging;
using Lantero.Mobile.WindowsPhone.WPLib;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.Control;
using System.Windows.Resources;
using System.IO;
using Microsoft.Phone.Tasks;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPCheckInPage : DPPageBase
    {
        /// <summary>
        /// The picker's SelectedIndex is sent as the queue value, so the order of these entries
        /// fixes the meaning of 0 to 5, and index 0 is a blank entry meaning no choice.
        /// </summary>
        private static readonly string[] queuings = new string[] { " ", "无人等位", "1-5人", "5-10人", "10-20人", "20人以上" };
        int shopid;
        string tips;
        /*微博状态*/
        int shared;
        /// <summary>
        /// A sum of DPFeedType flags that is rebuilt on every submit.
        /// </summary>
        int feed;
        string phone = null;
        string callid;
        /*排队情况*/
        int queuing = 0;
        /// <summary>
        /// The stream from the photo chooser, kept until submit. When it is null, the plain
        /// check-in call is used.
        /// </summary>
        Stream photo = null;
        APIAddCheckInTask task;
        /// <summary>
        /// The default of 50 is replaced by the slider's value on each submit.
        /// </summary>
        private int star = 50;

        public DPCheckInPage()
        {
            InitializeComponent();
            lp_queuing.ItemsSource = queuings;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            if (NavigationContext.QueryString.Keys.Contains("shopid"))
            {
                // When the key is absent, shopid keeps whatever value it already had.
                this.shopid = NavigationContext.QueryString["shopid"].ToInteger();
            }

            // Sharing is switched back on every time the page is shown. This matches shared = 1 at
            // the end of this method.
            ts_share.IsChecked = true;
            //显示开启分享的feed开关
            if ((App.Config.DisableFeed & DPEntity.DPFeedType.Sina) == DPEntity.DPFeedType.Sina)
            {
                // A set Sina bit in DisableFeed hides the switch. Otherwise the switch is shown
                // and takes the app-wide SinaWeiboFlag.
                sinaweibo.Visibility = Visibility.Collapsed;
            }
            else
            {
                sinaweibo.Visibility = Visibility.Visible;
                sinaweibo.IsCheck = App.SinaWeiboFlag;
            }
            if ((App.Config.DisableFeed & DPEntity.DPFeedType.TencentWeibo) == DPEntity.DPFeedType.TencentWeibo)
            {
                tengxunweibo.Visibility = Visibility.Collapsed;
            }
            else
            {
                tengxunweibo.Visibility = Visibility.Visible;
                tengxunweibo.IsCheck = App.TengXunWeiboFlag;
            }

            //没有任何开关，同步隐藏
            if (App.Config.DisableFeed == DPEntity.DPFeedType.All)
            {
                // The whole sync area is hidden only when DisableFeed equals All exactly.
                grid_sync.Visibility = Visibility.Collapsed;
            }

            // The queue picker is hidden when the config disables it or when the current shop's
            // ShopType is not 10. With no current shop and queuing enabled, it stays visible.
            if (App.Config.DisableQueuingInfo)
            {
                CollapseQueuing();
            }
            else
            {
                if (App.curShop != null)
                {
                    if (App.curShop.ShopType != 10)
                        CollapseQueuing();
                }
            }
            this.shared = 1;
        }

        private void CollapseQueuing()
        {
            //服务器不支持
            lp_queuing.Visibility = Visibility.Collapsed;
            tb_queuing.Visibility = Visibility.Collapsed;
            border_queuing.Visibility = Visibility.Collapsed;
        }

        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            // Runs when this page leaves the back stack, and clears the app-wide promotion
            // selection.
            App.curPromo = null;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (task != null)
            {
                task.Cancel();
            }
        }

        private void Success(object sender, objEventArgs e)
        {
            if (task.isCancled)
                return;
            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                // The shared check-in list is emptied before the message is shown and the page
                // goes back.
                App.CheckinListView.ClearData();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                this.NavigationService.GoBack();
            });
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            if (task.isCancled)
                return;
            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
            });
        }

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

        private void AppBar_Checkin_Click(object sender, EventArgs e)
        {
            App.TrackEvent("shopinfo", "shopinfo_checkin_done", null, 0);
            this.task = new APIAddCheckInTask();
            task.Completed = new EventHandler<objEventArgs>(Success);
            task.Failed = new EventHandler<objEventArgs>(TaskFailed);
            task.retryType = RetryType.AskForRetry;

            tips = tb_Tips.Text.Trim();
            star = sl_StarLevel.StarLevel;
            /*选择分享到之后::使用最后一次的微博状态*/
            feed = 0;
            // Each weibo flag is added at most once, and only if its switch is on and its bit is
            // not disabled. For example, with both switches on and the Tencent bit disabled, feed
            // becomes just Sina. With sharing off, feed stays 0.
            if (shared == 1)
            {
                if (App.SinaWeiboFlag && ((App.Config.DisableFeed & DPEntity.DPFeedType.Sina) != DPEntity.DPFeedType.Sina))
                    feed += DPEntity.DPFeedType.Sina;
                if (App.TengXunWeiboFlag && ((App.Config.DisableFeed & DPEntity.DPFeedType.TencentWeibo) != DPEntity.DPFeedType.TencentWeibo))
                    feed += DPEntity.DPFeedType.TencentWeibo;
            }
            //填写手机号为弹出窗口才需要的字段，payfrom等，详见支付流程文档
            phone = null;
            // A fresh call id is made for each submit.
            callid = Guid.NewGuid().ToString();
            if (photo == null)
            {
                //读取位置时，应该不会从未读到这一点，此点暂时不做过多考虑
                task.addCheckin(shopid, App.CurUser.Token, App.CurLocation.Lat, App.CurLocation.Lng, App.CurLocation.Accuracy, star, tips, shared, feed, phone, callid, queuing);
            }
            else
            {
                task.addPhotoCheckIn(shopid, App.CurUser.Token, App.CurLocation.Lat, App.CurLocation.Lng, App.CurLocation.Accuracy, star, tips, shared, feed, phone, callid, queuing, photo);
            }
            // The loading state is shown after the request has been started, and only TaskFailed
            // hides it again.
            ShowLoading("载入中");
        }

        private void AppBar_Cancel_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }


        private void Image_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Lets the user take a new picture as well as pick an existing one.
            PhotoChooserTask task = new PhotoChooserTask();
            task.ShowCamera = true;
            task.Completed += new EventHandler<PhotoResult>(PhotoChooseTaskCompleted);
            task.Show();
        }

        private void PhotoChooseTaskCompleted(object sender, PhotoResult e)
        {
            // A cancelled chooser leaves any earlier photo and preview in place.
            if (e.TaskResult == TaskResult.OK)
            {
                BitmapImage bitmapImage = new BitmapImage();
                // The same stream is kept for upload and also decoded for the preview image.
                photo = e.ChosenPhoto;
                bitmapImage.SetSource(e.ChosenPhoto);
                img_Upload.Source = bitmapImage;
            }
        }

        private void ts_share_Checked(object sender, RoutedEventArgs e)
        {
            // The sync area is shown again only when at least one feed is not disabled.
            shared = 1;
            //没有任何分享组件
            if (App.Config.DisableFeed == DPEntity.DPFeedType.All)
            {
                grid_sync.Visibility = Visibility.Collapsed;
                return;
            }
            grid_sync.Visibility = Visibility.Visible;
        }

        private void ts_share_Unchecked(object sender, RoutedEventArgs e)
        {
            shared = 0;
            grid_sync.Visibility = Visibility.Collapsed;
        }

        private void sinaweibo_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Turning the switch on records the flag only if the user's FeedFlag already has the
            // Sina bit. Otherwise the page opens DPThirdAuthPage for Sina and leaves SinaWeiboFlag
            // unchanged. Turning it off always clears the flag.
            if (sinaweibo.IsCheck)
            {//新浪开关默认自动选中
                if ((App.CurUser.FeedFlag & DPEntity.DPFeedType.Sina) == DPEntity.DPFeedType.Sina)
                {//新浪已授权
                    App.SinaWeiboFlag = sinaweibo.IsCheck;
                }
                else
                {//新浪未授权
                    String url = string.Format("/DPThirdAuthPage.xaml?feed={0}", DPEntity.DPFeedType.Sina);
                    this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                }
            }
            else
            {
                App.SinaWeiboFlag = sinaweibo.IsCheck;
            }
        }

        private void tengxunweibo_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Follows the same rule as the Sina switch, but uses the TencentWeibo bit and flag.
            if (tengxunweibo.IsCheck)
            {//腾讯开关默认自动选中
                if ((App.CurUser.FeedFlag & DPEntity.DPFeedType.TencentWeibo) == DPEntity.DPFeedType.TencentWeibo)
                {//腾讯已授权
                    App.TengXunWeiboFlag = true;
                }
                else
                {//腾讯未授权
                    String url = string.Format("/DPThirdAuthPage.xaml?feed={0}", DPEntity.DPFeedType.TencentWeibo);
                    this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                }
            }
            else
            {
                App.TengXunWeiboFlag = tengxunweibo.IsCheck;
            }

        }

        private void lp_queuing_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0, the blank entry, keeps the tb_queuing hint visible, and any real choice
            // hides it.
            queuing = lp_queuing.SelectedIndex;

            if (queuing == 0)
            {
                tb_queuing.Visibility = Visibility.Visible;
            }
            else
            {
                tb_queuing.Visibility = Visibility.Collapsed;
            }
        }

        private void tb_queuing_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Tapping the hint hides it without changing the selection.
            tb_queuing.Visibility = Visibility.Collapsed;
        }
    }
}
