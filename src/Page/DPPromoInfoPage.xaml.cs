/*
 * Shows the promotion held in App.curPromo and sends it by SMS to a phone number the user enters.
 * A send starts a single APISendPromoTask, with IsBusy blocking a second send until HideLoading
 * clears it. On success the result message is shown and the page navigates back. On failure the
 * loading state is cleared before the error appears. Leaving the page cancels the task, and
 * leaving the back stack releases the shared promo.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPPromoInfoPage : DPPageBase
    {
        public DPPromoInfoPage()
        {
            InitializeComponent(); //窗口初始化
        }

        private APISendPromoTask spTask;

        private string _callID;

        /// <summary>
        /// Created lazily as a new GUID on first read and kept for the life of this page instance,
        /// so every send from the same page carries the same call ID.
        /// </summary>
        private string CallID
        {
            get
            {
                if (string.IsNullOrEmpty(_callID))
                {
                    _callID = Guid.NewGuid().ToString();
                }

                return _callID;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            
            // When no promo is set, the page's fields keep their template values. The number field
            // is prefilled from the last number that passed validation.
            if (App.curPromo != null)
            {
                tb_title.Text = App.curPromo.PromoTitle;
                tb_content.Text = App.curPromo.SMSText;
                tb_time.Text = string.Format("有效期：{0}-{1}", App.curPromo.BeginTime.ToString("yyyy/MM/dd"), App.curPromo.EndTime.ToString("yyyy/MM/dd"));
                ptb_PhoneNumber.Text = App.PhoneNumber;
            }
         
        }
        
        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            // The shared promo is released only once this page can no longer be returned to.
            App.curPromo = null;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Success and TaskFailed check isCancled and return, so no dialog or GoBack fires
            // after the user has left the page. The loading state is cleared here instead, so the
            // send button works again on return.
            if (spTask != null)
            {
                spTask.Cancel();
                HideLoading();
            }
       
        }
        private void Success(object sender, objEventArgs e)
        {
            if (spTask.isCancled)
            {
                return;
            }

            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);

                // Loading is not hidden here, because navigating back raises OnNavigatedFrom,
                // which calls HideLoading.
                NavigationService.GoBack();
            });
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            if (spTask.isCancled)
            {
                return;
            }

            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                // Loading is cleared before the dialog so the send button works again right away.
                HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
            });
        }

        private void HyperlinkButton_Tap(object sender, GestureEventArgs e)
        {
            string uri = string.Format("/DPWebPage.xaml?title={0}&url={1}",
                "免责声明",
                "disclaimers.html");

            NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        private void PhoneNumber_GotFocus(object sender, RoutedEventArgs e)
        {

        }

        private void PhoneNumber_LostFocus(object sender, RoutedEventArgs e)
        {

        }

        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            // IsBusy is set by ShowLoading and cleared by HideLoading, so taps made while a send
            // is pending are ignored.
            if (IsBusy) { return ;}
            string phoneNumber = ptb_PhoneNumber.Text;  
            if (App.IsValidCellNo(phoneNumber))
            {
                // A valid number is stored in App.PhoneNumber so the next visit to this page
                // prefills it.
                App.PhoneNumber = phoneNumber;
                ShowLoading("载入中");

                spTask = new APISendPromoTask()
                    {
                        Completed = Success,
                        Failed = TaskFailed,
                        retryType = RetryType.retry2TT
                    };
                
                // The device ID is escaped before sending. The tracking event fires right after
                // the send starts, whatever the result turns out to be.
                spTask.SendPromo(App.curPromo.ID, phoneNumber, App.curPromo.SMSText, Uri.EscapeDataString(NetworkDAC.DeviceID), CallID);
                App.TrackEvent("coupon", "coupon_download", null, 0);
            }
            else
            {
                MessageBox.Show("请输入正确的手机号！");
            }
        }

        private void ab_pic_Click(object sender, EventArgs e)
        {
            // The shared image list is replaced with a single entry, the promo's download photo,
            // before the photo page opens.
            App.ImageList = new List<string>();
            App.ImageList.Add(App.curPromo.DownloadPhoto);
            string uri = "/DPPhotoPage.xaml";
            NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        private void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            tb_loadHint.Text = hint;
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
