/*
 * Shows the order form for the deal and option held in App.curDeal and App.curDealSelect, and lets
 * the user set quantity, phone, delivery address and delivery time. On a fresh visit OnNavigatedTo
 * fetches sale terms with APIBuyGrouponTask. Success stores them in both saleInfo and
 * App.SaleInfo, and SetValue then fills the controls on the UI thread. DealType picks the layout:
 * types 1 and 3 hide the address, time and extra-info panels, type 2 shows them, and type 3 fixes
 * the quantity. On submit, types 1 and 2 build App.ShoppingCart and open the confirm page, while
 * type 3 submits a lottery entry and passes the result to URLHelper.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPSubmitOrderPage : DPPageBase
    {
        /// <summary>
        /// Kept in a field so OnNavigatedFrom can cancel it if the user leaves while the request is
        /// still running.
        /// </summary>
        private APIBuyGrouponTask bgTask;
        /// <summary>
        /// Lottery submission used only for DealType 3; ShowPayWebPage checks its isCancled flag.
        /// </summary>
        private APISubmitLotteryTask slTask;
        /// <summary>
        /// Quantity ordered, starting at 1. The plus and minus handlers enable and disable the
        /// buttons to keep it between 1 and BuyLimit, where a BuyLimit of 0 means there is no upper
        /// limit.
        /// </summary>
        private int count = 1;
        /// <summary>
        /// Null until Success runs; OnNavigatedTo uses that null to decide whether the terms must
        /// be fetched again.
        /// </summary>
        private SaleInfo saleInfo;
        /// <summary>
        /// Set by lp_time_SelectionChanged to the picker's selected index.
        /// </summary>
        private int timeType;
        public DPSubmitOrderPage()
        {
            InitializeComponent();
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // With App.IsPreserved the base has sent the app home and no deal is set.
            if (App.IsPreserved)
                return;
            // A fresh visit, or a return before sale terms arrived, fetches sale terms. Otherwise
            // Back returns from the phone or address page and reuses App state.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New || saleInfo == null)
            {
                // App.curDeal, App.curDealSelect and App.CurUser are read without null checks, so
                // the previous page must have set them.
                int dealSelectId = App.curDealSelect.ID;
                int dealId = App.curDeal.ID;
                    // The overlay stays up until Success or TaskFailed hides it on the UI thread.
                    ShowLoading("载入中");
                    bgTask = new APIBuyGrouponTask();
                    bgTask.Completed = Success;
                    bgTask.Failed = TaskFailed;
                    // With no retries, TaskRetring is not attached here, and any failure goes
                    // straight to TaskFailed.
                    bgTask.retryType = RetryType.None;
                    bgTask.BuyGroupon(dealId, dealSelectId, App.CurUser.Token);
                // While the terms are still loading, types 1 to 3 lock both quantity buttons;
                // SetValue re-enables them once BuyLimit is known.
                switch (App.curDeal.DealType)
                {
                    case 1:
                        sp_Address.Visibility = System.Windows.Visibility.Collapsed;
                        sp_TimeType.Visibility = System.Windows.Visibility.Collapsed;
                        sp_ExtraInfo.Visibility = System.Windows.Visibility.Collapsed;
                        DisableAddButton();
                        DisableSubtractButton();
                        break;
                    case 2:
                        DisableAddButton();
                        DisableSubtractButton();
                        break;
                    case 3:
                        sp_Address.Visibility = System.Windows.Visibility.Collapsed;
                        sp_TimeType.Visibility = System.Windows.Visibility.Collapsed;
                        sp_ExtraInfo.Visibility = System.Windows.Visibility.Collapsed;
                        DisableAddButton();
                        DisableSubtractButton();
                        break;
                    default:
                        break;
                }
            }
            else if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                // The address page may have changed App.curDelivery, so the button text is
                // refreshed when a receiver is set.
                if (App.curDelivery != null && !string.IsNullOrEmpty(App.curDelivery.Receiver))
                {
                    btn_address.Content = App.curDelivery.DeliveryInfo();
                }
                // After the phone-binding page, a phone now present in App.SaleInfo is shown and
                // the button is locked, because btn_phone_Click only navigates while no phone is
                // bound.
                if (!string.IsNullOrEmpty(App.SaleInfo.Phone))
                {
                    btn_phone.Content = App.SaleInfo.Phone;
                    btn_phone.IsEnabled = false;
                }
            }
            // Runs on every visit except the preserved case.
            tb_title.Text = App.curDeal.ShortTitle;
        }
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Success and TaskFailed check isCancled, so a reply that arrives after the user
            // leaves does no UI work.
            if (bgTask != null)
            {
                bgTask.Cancel();
            }
        }
        private void Success(object sender, objEventArgs e)
        {
            // The reply arrives through the task callback, and a cancelled task's reply is dropped
            // here.
            if (((NetworkService)sender).isCancled)
            {
                return;
            }
            SaleInfo info = e.msg as SaleInfo;
            saleInfo = info;
            // Stored in App too, so the Back branch of OnNavigatedTo, CheckValue and the submit
            // handler all read the same terms.
            App.SaleInfo = info;
            // Controls are touched only through the dispatcher, because this callback is handled
            // off the UI thread.
            Dispatcher.BeginInvoke(delegate()
            {
                HideLoading();
                SetValue();
            });
        }
        private void SetValue()
        {
            tb_UtilPrice.Text = "¥" + App.curDealSelect.Price.ToString();
            UpdatePrice();
            // Preselects the first saved delivery address. With none, curDelivery is cleared, so
            // CheckValue rejects a type 2 order until an address is entered.
            if (App.SaleInfo.DeliveryList.Count > 0 && App.SaleInfo.DeliveryList[0] != null)
            {
                App.curDelivery = App.SaleInfo.DeliveryList[0];
                btn_address.Content = App.curDelivery.DeliveryInfo();
            }
            else
            {
                App.curDelivery = null;
            }
            if (!string.IsNullOrEmpty(App.SaleInfo.Phone))
            {
                btn_phone.Content = App.SaleInfo.Phone;
                btn_phone.IsEnabled = false;
            }
            // At submit, the picker's selected index picks the entry from this same DeliveryType
            // list.
            lp_TimeType.ItemsSource = App.SaleInfo.DeliveryType;
            // A BuyLimit of 0 means unlimited. Example: with limit 5 and count 1, plus is enabled;
            // with limit 1 and count 1, plus stays disabled from OnNavigatedTo.
            if (count < App.SaleInfo.BuyLimit || App.SaleInfo.BuyLimit == 0)
            {
                EnableAddButton();
            }
            sp_phone.Visibility = System.Windows.Visibility.Visible;
            // Applies the per-type layout again now that the data is in. Minus stays disabled
            // while count is 1, and type 3 undoes the plus enable above.
            switch (App.curDeal.DealType)
            {
                case 1:
                    sp_Address.Visibility = System.Windows.Visibility.Collapsed;
                    sp_TimeType.Visibility = System.Windows.Visibility.Collapsed;
                    sp_ExtraInfo.Visibility = System.Windows.Visibility.Collapsed;
                    if (count <= 1)
                    {
                        DisableSubtractButton();
                    }
                    break;
                case 2:
                    sp_Address.Visibility = System.Windows.Visibility.Visible;
                    sp_TimeType.Visibility = System.Windows.Visibility.Visible;
                    sp_ExtraInfo.Visibility = System.Windows.Visibility.Visible;
                    if (count <= 1)
                    {
                        DisableSubtractButton();
                    }
                    break;
                case 3:
                    sp_Address.Visibility = System.Windows.Visibility.Collapsed;
                    sp_TimeType.Visibility = System.Windows.Visibility.Collapsed;
                    sp_ExtraInfo.Visibility = System.Windows.Visibility.Collapsed;
                    DisableAddButton();
                    DisableSubtractButton();
                    break;
                default:
                    break;
            }
            // Submit appears only after the terms load, so btn_Submit_Click runs only with
            // App.SaleInfo set.
            btn_Submit.Visibility = System.Windows.Visibility.Visible;
        }
        private void UpdatePrice()
        {
            // Example: a price of 25 and a count of 3 show ¥75; the decimals shown depend on the
            // price type's ToString.
            tb_Price.Text = "¥" + (App.curDealSelect.Price * count).ToString();
        }
        private bool CheckValue()
        {
            bool result = true;
            // A bound phone number is required for every deal type.
            if (App.SaleInfo == null || string.IsNullOrEmpty(App.SaleInfo.Phone))
            {
                MessageBox.Show("请填写手机号码", "提交订单", MessageBoxButton.OK);
                result = false;
                return result;
            }
            if (App.curDeal.DealType == 2)
            {
                // For type 2 deliveries, every address field must be non-null.
                if (App.curDelivery == null || App.curDelivery.Address == null || App.curDelivery.City == null || App.curDelivery.County == null || App.curDelivery.PhoneNo == null || App.curDelivery.PostCode == null || App.curDelivery.Province == null || App.curDelivery.Receiver == null)
                {
                    MessageBox.Show("请填写收获地址", "提交订单", MessageBoxButton.OK);
                    result = false;
                    return result;
                }
                // The quantity is checked only for type 2, and a BuyLimit of 0 skips the upper
                // bound. Example: with limit 3, a count of 4 is rejected.
                if (count < 1 || (count > App.SaleInfo.BuyLimit && App.SaleInfo.BuyLimit > 0))
                {
                    MessageBox.Show("请正确填写购单数量", "提交订单", MessageBoxButton.OK);
                    result = false;
                    return result;
                }
            }
            return result;
        }
        /// <summary>
        /// Attached only to the lottery task; it changes the overlay hint while the task retries.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }
        protected void TaskFailed(object sender, objEventArgs e)
        {
            var task = sender as NetworkService;
            // Failures from a cancelled task are ignored, so leaving the page shows no error.
            if (task.isCancled)
            {
                return;
            }
            // e.msg carries the title and text to show. Both quantity buttons are then locked,
            // since no terms are loaded.
            var sm = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(sm.Content, sm.Title, MessageBoxButton.OK);
                HideLoading();
                DisableAddButton();
                DisableSubtractButton();
            });
        }
        /// <summary>
        /// IsBusy is inherited from DPPageBase, and the default hint matches the one OnNavigatedTo
        /// passes.
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            PB_Initial.IsIndeterminate = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = System.Windows.Visibility.Visible;
        }
        private void HideLoading()
        {
            tb_loadHint.Visibility = System.Windows.Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            IsBusy = false;
        }

        /// <summary>
        /// saleInfo is read without a check; plus is only enabled by SetValue or the minus handler,
        /// which both run after the terms load.
        /// </summary>
        private void btn_add_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            count++;
            if (count > 1)
            {
                EnableSubtractButton();
            }
            // Example: with limit 3, count goes from 2 to 3 and plus is disabled, so count cannot
            // pass the limit.
            if (count >= saleInfo.BuyLimit && saleInfo.BuyLimit != 0)
            {
                DisableAddButton();
            }
            tb_Count.Text = count.ToString();
            UpdatePrice();
            App.TrackEvent("Groupon", "Groupon_deal");
        }
        private void EnableAddButton()
        {
            btn_add.IsEnabled = true;
            // Recolours the button's existing brush in place and assigns it back; the colours come
            // from the page resources BtnEnableColor and BtnDisableColor.
            SolidColorBrush background = (SolidColorBrush)btn_add.Background;
            background.Color = (Color)Resources["BtnEnableColor"];
            btn_add.Background = background;
        }
        private void DisableAddButton()
        {
            btn_add.IsEnabled = false;
            SolidColorBrush background = btn_add.Background as SolidColorBrush;
            background.Color = (Color)Resources["BtnDisableColor"];
            btn_add.Background = background;
        }
        private void btn_subtract_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            count--;
            // Minus is disabled at 1, so the buttons cannot take count below 1.
            if (count <= 1)
            {
                DisableSubtractButton();
                // Focus moves to the page as the minus button is disabled.
                Focus();
            }
            // A decrement always leaves room under a nonzero limit, so plus is enabled again.
            if (count < saleInfo.BuyLimit || saleInfo.BuyLimit == 0)
            {
                EnableAddButton();
            }
            tb_Count.Text = count.ToString();
            UpdatePrice();
            App.TrackEvent("Groupon", "Groupon_deal");
        }
        private void EnableSubtractButton()
        {
            btn_subtract.IsEnabled = true;
            SolidColorBrush background = btn_subtract.Background as SolidColorBrush;
            background.Color = (Color)Resources["BtnEnableColor"];
            btn_subtract.Background = background;
        }
        private void DisableSubtractButton()
        {
            btn_subtract.IsEnabled = false;
            SolidColorBrush background = btn_subtract.Background as SolidColorBrush;
            background.Color = (Color)Resources["BtnDisableColor"];
            btn_subtract.Background = background;
        }

        private void btn_phone_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Opens the binding page only when no phone is bound; after returning, the Back branch
            // of OnNavigatedTo shows the new number.
            if (string.IsNullOrEmpty(App.SaleInfo.Phone))
            {
                string url = string.Format("/Page/Tuan/DPBindPhonePage.xaml");
                this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
            }
        }

        private void btn_address_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // After returning, the Back branch of OnNavigatedTo shows App.curDelivery on the
            // button.
            string url = string.Format("/Page/Tuan/DPEditAddressPage.xaml");
            this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
        }

        private void lp_time_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only additions count, so clearing the selection keeps the last index.
            if (e.AddedItems.Count > 0)
            {
                timeType = lp_TimeType.SelectedIndex;
            }
        }

        private void btn_Submit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // CheckValue shows its own message box when it fails.
            if (!CheckValue()) return;
            switch (App.curDeal.DealType)
            {
                // Reads DeliveryType at the picker's index even for type 1, where the picker is
                // hidden; with no entry selected there is no time type.
                case 1: case 2:
                    // count is parsed from tb_Count, which the plus and minus handlers keep in
                    // step with the count field.
                    App.ShoppingCart = new ShoppingCart()
                    {
                        deal = App.curDeal,
                        dealSelect = App.curDealSelect,
                        delivery = App.curDelivery,
                        timeType = lp_TimeType.SelectedIndex < 0 ? null : App.SaleInfo.DeliveryType[lp_TimeType.SelectedIndex],
                        count = (tb_Count.Text.Trim()).ToInteger(),
                        extraInfo = ptb_extraInfo.Text.Trim()
                    };
                    // The type query value is 0 for both deal types.
                    string url = string.Format("/Page/Tuan/DPConfirmOrderPage.xaml?type={0}", 0);
                    NavigationService.Navigate(new Uri(url, UriKind.Relative));
                    break;
                case 3:
                    // A new GUID string is sent as cid with every lottery submission.
                    string cid = Guid.NewGuid().ToString();
                    slTask = new APISubmitLotteryTask();
                    slTask.Completed = ShowPayWebPage;
                    slTask.Failed = TaskFailed;
                    slTask.Retring = TaskRetring;
                    slTask.Page = this;
                    slTask.SubmitLottery(App.CurUser.Token, App.curDeal.ID, App.curDealSelect.ID, App.CurCity.ID, cid);
                    break;
                default:
                    break;
            }
            // Tracked for every deal type once CheckValue passes.
            App.TrackEvent("Groupon", "Groupon_deliver");
        }
        private void ShowPayWebPage(object sender, objEventArgs e)
        {
            // Checks the slTask field rather than sender, so it reads the most recently started
            // submission.
            if (slTask.isCancled)
            {
                return;
            }
            SimpleMsg result = (SimpleMsg)e.msg;
            Dispatcher.BeginInvoke(() =>
                {
                    // The query carries the title, then the message joined with the lottery number
                    // from result.Content, then type=succ; URLHelper handles the URI with this
                    // page as context.
                    string uriString = string.Format("lantero://paymsg?title={0}&msg={1}{2}&type=succ", "参与成功！", "恭喜您成功参与本次抽奖活动！\n您的抽奖号是：", result.Content);
                    URLHelper.Instance.HandleURL(new Uri(uriString), this);
                });
        }
    }
}
