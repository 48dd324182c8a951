/*
 * Lets the user pick a discount for the current payment: none, a saved discount, or a typed coupon
 * code. The choice is written to App.curDiscount and the page navigates back. Saved discounts from
 * App.curPaymentInfo.DiscountList become grouped radio buttons, and tapping one records its ID in
 * curDiscountID. Coupon text is kept in rb_coupon.Tag. Saving with the coupon option checked
 * starts an APIVerifyCouponCodeTask, whose completion, retry and failure callbacks drive the
 * loading indicator through the Dispatcher. Leaving the page cancels a pending verification, and
 * the completion and failure callbacks drop results from a cancelled task.
 */
using Microsoft.Phone.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.Control;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;





namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPDiscountPage : DPPageBase
    {
        /// <summary>
        /// ID of the saved discount last tapped. SaveDiscount reads it when neither the coupon
        /// option nor the no-discount option is checked, and it stays 0 until a saved discount is
        /// tapped.
        /// </summary>
        int curDiscountID;

        /// <summary>
        /// The pending coupon verification, kept so OnNavigatedFrom can cancel it and clear it.
        /// </summary>
        APIVerifyCouponCodeTask task;

        public DPDiscountPage()
        {
            InitializeComponent();            
        }

        /// <summary>
        /// On a fresh navigation, builds one radio button per saved discount, tagged with its ID,
        /// then starts with the no-discount option checked. A return keeps them and the choice.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.NavigationMode != NavigationMode.New)
                return;

            // Hint2 prefixes the price with the yuan sign, so a Price of 20 shows as ￥20. The ID
            // goes into Tag so UpdateDiscount can read it back.
            App.curPaymentInfo.DiscountList.ForEach(d =>
                {
                    DPRadioButton radioButton = new DPRadioButton 
                    { 
                        Content = d.Title, 
                        Hint = string.Format("{0} 过期", d.Date.ToString("yyyy-M-d")), 
                        Hint2 = string.Format("￥{0}", d.Price),
                        Tag = d.ID 
                    };

                    radioButton.Background = new SolidColorBrush((Color)Application.Current.Resources["DPTextBackground"]);
                    radioButton.Foreground = new SolidColorBrush((Color)Application.Current.Resources["DPTextBlack"]);

                    radioButton.Style = (Style)this.Resources["DiscountRadioStyle"];
                    // A shared group name makes these buttons mutually exclusive.
                    radioButton.GroupName = "Discount";
                    radioButton.Tap += new EventHandler<GestureEventArgs>(UpdateDiscount);
                    sp_discount.Children.Add(radioButton);
                });

            // Checked after the list is built, so the page opens with no discount selected.
            rb_noDiscount.IsChecked = true;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            //如果正在验证，取消掉
            if (task != null)
            {
                task.Cancel();
                task = null;
            }
        }

        private void UpdateDiscount(object sender, EventArgs e)
        {
            DPRadioButton rb = (DPRadioButton)sender;
            // Tag was set to the discount's ID in OnNavigatedTo and is turned back into an integer
            // here.
            curDiscountID = rb.Tag.ToString().ToInteger();
        }


        //update coupon of radiobutton
        private void tb_keyword_KeyDown(object sender, TextChangedEventArgs e)
        {
            // Runs on every text change and copies the current text into rb_coupon.Tag, which
            // SaveDiscount sends as the coupon code.
            PhoneTextBox pt = (PhoneTextBox)sender;
            rb_coupon.Tag = pt.Text;
        }


        private void tb_coupon_tap(object sender, GestureEventArgs e)
        {
            // Tapping the coupon box selects the coupon option, so SaveDiscount takes the
            // verification path.
            rb_coupon.IsChecked = true;
        }

        private void SaveDiscount(object sender, EventArgs e)
        {
            if (rb_coupon.IsChecked == true)
            {
                ShowLoading("正在验证");
                // Set before the request, so if verification fails the current discount is the
                // zero-price placeholder rather than an earlier choice.
                App.curDiscount = new Discount { Title = "不使用优惠", Price = 0 };

                task = new APIVerifyCouponCodeTask();
                // All handlers are attached before VerifyCouponCode starts the request.
                task.Completed += VerifyFinished;
                task.Failed += TaskFailed;
                task.Retring += TaskRetring;
                task.Page = this;
                task.VerifyCouponCode(App.CurUser.Token, App.ShoppingCart.deal.ID, App.ShoppingCart.dealSelect.ID, App.CurCity.ID, App.ShoppingCart.count, Convert.ToString(rb_coupon.Tag));             
            }
            else
            {
                //不打网络，直接跳转
                if (rb_noDiscount.IsChecked == true)
                {
                    App.curDiscount = new Discount { Title = "不使用优惠", Price = 0 };
                    NavigationService.GoBack();
                    return;
                }

                // Matches the ID recorded by UpdateDiscount against the same list the buttons were
                // built from.
                App.curDiscount = App.curPaymentInfo.DiscountList.First(d => d.ID == curDiscountID);
                NavigationService.GoBack();  
            }
        }

        #region DPTask

        void VerifyFinished(object sender, objEventArgs e)
        {
            // A result arriving after OnNavigatedFrom cancelled the task is dropped, so the page
            // never navigates back on its own.
            if (((NetworkService)sender).isCancled)
                return;
            App.curDiscount = (Discount)e.msg;
            // The discount is stored first, then the UI work is handed to the UI thread through
            // the Dispatcher.
            Dispatcher.BeginInvoke(() =>
                {
                    HideLoading();
                    NavigationService.GoBack();
                });
        }

        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");                
            });
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            NetworkService np = sender as NetworkService;

            if (np.isCancled)
                return;

            // The failure payload is a SimpleMsg whose title and content are shown. The current
            // discount stays the zero-price placeholder set in SaveDiscount.
            SimpleMsg msg = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);

                HideLoading();
            });
        }

        private void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            PB_Initial.IsIndeterminate = true;

            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
        }

        private void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;

            IsBusy = false;  
        }
        #endregion
    }
}
