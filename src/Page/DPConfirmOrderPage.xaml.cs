/*
 * Shows the confirmation screen for a purchase and carries it through to payment. With query type
 * 0 it reads the shopping cart and submits a new order. With any other type it shows App.curOrder
 * and verifies that order instead. Either request's completion handler fills sp_payment with one
 * radio button per payment type, selects the first, and calls UpdatePaymentInfo to split the price
 * between account balance and an outside payment. Tapping buy sends a checkout with the chosen
 * payment and totalPrice, and its reply opens a web page at the returned URL; leaving the page
 * cancels all pending tasks.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Lantero.Mobile.WindowsPhone.WPLib;
using Newtonsoft.Json;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Newtonsoft.Json.Linq;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPConfirmOrderPage : DPPageBase
    {
        /// <summary>
        /// At most one of each request is held at a time; OnNavigatedFrom cancels and clears all
        /// three.
        /// </summary>
        private APISubmitOrderTask orderTask;
        private APIVerifyOrderTask verifyTask;
        private APICheckOutOrderTask checkTask;

        /// <summary>
        /// ID of the chosen payment type. It is set to the first type when the list is built and
        /// replaced by item_Click.
        /// </summary>
        private string payment;

        /// <summary>
        /// Taken from the type query value. 0 builds an order from App.ShoppingCart; any other
        /// value works on the existing App.curOrder.
        /// </summary>
        private int pageType;

        /// <summary>
        /// A fresh GUID for each buy tap, sent with the checkout request.
        /// </summary>
        private string callID;

        /// <summary>
        /// Amount still to pay after the account balance, as worked out by UpdatePaymentInfo; it is
        /// sent with the checkout.
        /// </summary>
        private decimal totalPrice;

        public DPConfirmOrderPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Read on every arrival, including back navigation, because the non-New branch below
            // also depends on it.
            pageType = NavigationContext.QueryString["type"].ToInteger();

            // Setup and network requests run only on a fresh navigation. Returning from another
            // page, such as the discount list, keeps the controls already built; for the cart it
            // only recalculates the price using the current App.curDiscount.
            if (e.NavigationMode == NavigationMode.New)
            {
                ShowLoading();
                // A user who is not logged in is routed to the home URL through URLHelper.
                if (!App.IsUserLogin) URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);

                if (pageType == 0)
                {
                    orderTask = new APISubmitOrderTask()
                    {
                        Completed = new EventHandler<objEventArgs>(ShowPayment),
                        Page = this,
                        Failed = new EventHandler<objEventArgs>(TaskFailed),
                        Retring = new EventHandler<objEventArgs>(TaskRetring)
                    };
                    // Sends the cart's deal, selected option, quantity and city with the user
                    // token; ShowPayment runs on success.
                    orderTask.SubmitOrder(App.CurUser.Token, App.ShoppingCart.deal.ID, App.ShoppingCart.dealSelect.ID, App.ShoppingCart.count, App.CurCity.ID);

                    tb_count.Text = App.ShoppingCart.count.ToString();
                    tb_uniPrice.Text = String.Format("￥{0}", App.ShoppingCart.dealSelect.Price);
                    // Example: unit price 25 and count 3 show ￥75 in both total fields.
                    tb_totalPrice.Text = String.Format("￥{0}", (App.ShoppingCart.dealSelect.Price * App.ShoppingCart.count));
                    tb_totalPrice2.Text = tb_totalPrice.Text;
                    // This shows the discount held before the reset below; UpdatePaymentInfo later
                    // overwrites this text.
                    tb_couponPrice.Text = String.Format("￥{0}", App.curDiscount.Price);

                    tb_title.Text = App.ShoppingCart.deal.Title;
                    if (App.ShoppingCart.deal.DealType == 2)
                    {
                        sp_delivery.Visibility = Visibility.Visible;
                        tb_delivery.Text = App.ShoppingCart.delivery.DeliveryInfo();
                        tb_deliveryType.Text = App.ShoppingCart.timeType.Name;
                    }
                    // A new cart order starts with no discount (Title 不使用优惠, "no discount", Price
                    // 0), so later price calculations subtract 0 until App.curDiscount is
                    // replaced.
                    App.curDiscount = new Discount()
                    {
                        Title = "不使用优惠",
                        Price = 0
                    };
                }
                else
                {
                    tb_count.Text = App.curOrder.Count.ToString();
                    tb_uniPrice.Text = String.Format("￥{0}", App.curOrder.UnitPrice);
                    tb_totalPrice.Text = String.Format("￥{0}", (App.curOrder.UnitPrice * App.curOrder.Count));
                    tb_totalPrice2.Text = tb_totalPrice.Text;
                    tb_couponPrice.Text = String.Format("￥{0}", App.curOrder.Price);

                    tb_title.Text = App.curOrder.Title;

                    // An order with no discount gets the same zero-price placeholder, so later
                    // code can read App.curDiscount.Price and Title without null checks.
                    Discount discount = App.curOrder.Discount;
                    if (discount == null)
                        discount = new Discount()
                        {
                            Title = "不使用优惠",
                            Price = 0
                        };

                    App.curDiscount = discount;
                    bt_coupon.Content = App.curDiscount.Title;
                    // The discount of an existing order cannot be changed here; only the cart path
                    // enables this button, in ShowPayment.
                    bt_coupon.IsEnabled = false;

                    if (App.curOrder.DealType == 2)
                    {
                        sp_delivery.Visibility = Visibility.Visible;
                        tb_deliveryType.Text = App.curOrder.DeliveryType.Name;
                        if (App.curOrder.Extra != null)
                        {
                            StringBuilder sb = new StringBuilder();
                            // Builds one delivery line from the extra fields, matched on their ID
                            // labels (name, address, postcode, phone); other IDs are skipped.
                            // Entries are appended in list order, so name A, address B and phone C
                            // give "A，B，联系电话 C".
                            App.curOrder.Extra.ForEach(ex =>
                            {
                                switch(ex.ID)
                                {
                                    case "姓名" :
                                        sb.Append(ex.Name);
                                        break;
                                    case "地址":
                                    case "邮编":
                                        sb.AppendFormat("，{0}", ex.Name);
                                        break;
                                    case "电话":
                                        sb.AppendFormat("，联系电话 {0}", ex.Name);
                                        break;
                                }
                            });
                            tb_delivery.Text = sb.ToString();
                        }
                    }

                    verifyTask = new APIVerifyOrderTask()
                    {
                        Completed = new EventHandler<objEventArgs>(ShowVerifyPayment),
                        Failed = new EventHandler<objEventArgs>(TaskFailed),
                        Retring = new EventHandler<objEventArgs>(TaskRetring),
                        Page = this
                    };
                    // Verifies the order with the user token; ShowVerifyPayment runs on success.
                    verifyTask.VerifyOrder(App.CurUser.Token, App.curOrder.ID);
                }
            }
            else if (pageType == 0)
            {
                // Back from another page on the cart path, only the balance and payment split is
                // recomputed. An existing order keeps its figures.
                UpdatePaymentInfo(App.ShoppingCart.dealSelect.Price * App.ShoppingCart.count);
            }

        }

        /// <summary>
        /// The completion and failure callbacks return early when their task's isCancled is set, so
        /// cancelling here keeps late replies from changing a page that has been left.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (orderTask != null)
            {
                orderTask.Cancel();
                orderTask = null;
            }
            if (verifyTask != null)
            {
                verifyTask.Cancel();
                verifyTask = null;
            }
            if (checkTask != null)
            {
                checkTask.Cancel();
                checkTask = null;
            }
        }

        /// <summary>
        /// Splits the price left after the discount between account balance and an outside payment,
        /// and needs App.curPaymentInfo to be set first. The discounted price is clamped at 0. If
        /// it is above the balance, the balance is used in full and the rest goes to totalPrice;
        /// otherwise the balance covers it all and the payment choices are hidden. Example: tPrice
        /// 100 and discount 30 give 70. A balance of 50 gives ￥50 from balance and totalPrice 20; a
        /// balance of 80 gives ￥70 from balance and totalPrice 0.
        /// </summary>
        private void UpdatePaymentInfo(decimal tPrice)
        {
            // A plain number without the ￥ sign, unlike the other price fields.
            tb_couponPrice.Text = App.curDiscount.Price.ToString();

            decimal pPrice = tPrice - App.curDiscount.Price;
            if (pPrice < 0)
                pPrice = 0;

            if (pPrice > App.curPaymentInfo.Balance)
            {
                totalPrice = pPrice - App.curPaymentInfo.Balance;
                tb_balance.Text = String.Format("￥{0}", App.curPaymentInfo.Balance);
                tb_payPrice.Text = String.Format("￥{0}", totalPrice);
                sp_payment.Visibility = Visibility.Visible;
            }
            else
            {
                totalPrice = 0;
                tb_balance.Text = String.Format("￥{0}", pPrice);
                tb_payPrice.Text = "￥0";
                sp_payment.Visibility = Visibility.Collapsed; 
            }

            bt_coupon.Content = App.curDiscount.Title;
        }

        /// <summary>
        /// Completion handler for verifying an existing order. It stores the payment info, then
        /// builds the payment buttons and the price split from App.curOrder.
        /// </summary>
        private void ShowVerifyPayment(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled) return;

            App.curPaymentInfo = (PaymentInfo)e.msg;
            // Control updates are posted to the page's Dispatcher rather than made from the
            // callback directly.
            this.Dispatcher.BeginInvoke(() =>
            {
                int i = 0;
                App.curPaymentInfo.PaymentType.ForEach((pt) =>
                {
                    RadioButton rb = new RadioButton() { Content = pt.Name, Tag = pt.ID };
                    rb.Background = new SolidColorBrush((Color)Application.Current.Resources["DPTextBackground"]);
                    rb.Foreground = new SolidColorBrush((Color)Application.Current.Resources["DPTextBlack"]);
                    rb.Click += new RoutedEventHandler(item_Click);
                    // Only the first payment type starts checked and is stored in payment, so a
                    // checkout sent without any click still carries a payment ID.
                    if (i++ == 0)
                    {
                        rb.IsChecked = true;
                        payment = pt.ID;
                    }
                    sp_payment.Children.Add(rb);
                });
                // Made visible first; UpdatePaymentInfo collapses it again when the balance covers
                // the whole price.
                sp_payment.Visibility = Visibility.Visible;

                UpdatePaymentInfo(App.curOrder.UnitPrice * App.curOrder.Count);
                HideLoading();
            });
        }

        /// <summary>
        /// Same steps as ShowVerifyPayment, but for the cart path. Prices come from
        /// App.ShoppingCart, and the discount button is enabled.
        /// </summary>
        private void ShowPayment(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled) return;
            App.curPaymentInfo = (PaymentInfo)e.msg;
            this.Dispatcher.BeginInvoke(() =>
            {
                int i = 0;
                App.curPaymentInfo.PaymentType.ForEach((pt) =>
                {
                    RadioButton rb = new RadioButton() { Content = pt.Name, Tag = pt.ID };
                    rb.Background = new SolidColorBrush((Color)Application.Current.Resources["DPTextBackground"]);
                    rb.Foreground = new SolidColorBrush((Color)Application.Current.Resources["DPTextBlack"]);
                    rb.Click += new RoutedEventHandler(item_Click);
                    if (i++ == 0)
                    {
                        rb.IsChecked = true;
                        payment = pt.ID;
                    }
                    sp_payment.Children.Add(rb);
                });
                sp_payment.Visibility = Visibility.Visible;

                bt_coupon.IsEnabled = true;
                UpdatePaymentInfo(App.ShoppingCart.dealSelect.Price * App.ShoppingCart.count);
                HideLoading();
            });
        }

        /// <summary>
        /// Shows the retry hint 超时重试 ("timeout, retrying") while the task tries again.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }

        /// <summary>
        /// Shows the title and content of the server's SimpleMsg and clears the loading state,
        /// unless the task was cancelled.
        /// </summary>
        protected void TaskFailed(object sender, objEventArgs e)
        {
            NetworkService task = sender as NetworkService;
            if (task.isCancled) return;

            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        /// <summary>
        /// Sets IsBusy, the progress bar and the hint together; HideLoading undoes all three.
        /// </summary>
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

        /// <summary>
        /// Opens the discount list; on return OnNavigatedTo recalculates the cart price with
        /// App.curDiscount.
        /// </summary>
        private void ShowDiscountList(object sender, GestureEventArgs e)
        {
            string dest = "/Page/Tuan/DPDiscountPage.xaml";
            NavigationService.Navigate(new Uri(dest, UriKind.Relative));
        }

        private void bt_buy_Tap(object sender, GestureEventArgs e)
        {
            ShowLoading();

            // A new ID is made for each tap, so repeated taps send different call IDs.
            callID = Guid.NewGuid().ToString();

            // This local has the same name as the field, so each case assigns the field
            // explicitly.
            APICheckOutOrderTask checkTask;
            switch (pageType)
            {
                case 0: //购物车
                    checkTask = new APICheckOutOrderTask()
                    {
                        Completed = new EventHandler<objEventArgs>(ShowPayWebPage),
                        Failed = new EventHandler<objEventArgs>(TaskFailed),
                        Retring = new EventHandler<objEventArgs>(TaskRetring),
                        Page = this
                    };
                    // Stored in the field so OnNavigatedFrom can cancel it.
                    this.checkTask = checkTask;
                    // The cart checkout sends the whole cart, the city and the chosen discount ID,
                    // together with payment and totalPrice.
                    checkTask.CheckOutOrder(App.ShoppingCart, App.CurUser.Token, App.CurCity.ID, App.curDiscount.ID, payment, totalPrice, callID);
                    break;
                case 1:
                    checkTask = new APICheckOutOrderTask()
                    {
                        Completed = new EventHandler<objEventArgs>(ShowPayWebPage),
                        Failed = new EventHandler<objEventArgs>(TaskFailed),
                        Retring = new EventHandler<objEventArgs>(TaskRetring),
                        Page = this
                    };
                    this.checkTask = checkTask;
                    // An existing order is checked out by its ID; no discount ID is sent for it.
                    checkTask.CheckOutOrder(App.curOrder.ID, payment, App.CurUser.Token, totalPrice, callID);
                    break;
            }
            App.TrackEvent("Groupon", "Groupon_gotopay", null, 0);
        }

        /// <summary>
        /// Checkout completion: the reply's Content is the payment URL. It is escaped so it passes
        /// intact as the url query value of DPWebPage.
        /// </summary>
        private void ShowPayWebPage(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled) return;

            SimpleMsg payUrl = (SimpleMsg)e.msg;

            this.Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                String dest = String.Format("/DPWebPage.xaml?url={0}", Uri.EscapeDataString(payUrl.Content));
                NavigationService.Navigate(new Uri(dest, UriKind.Relative));
            });
        }

        /// <summary>
        /// Keeps payment in step with the tapped button; Tag holds the payment type ID set when the
        /// button was built.
        /// </summary>
        private void item_Click(object sender, RoutedEventArgs e)
        {
            RadioButton rb = (RadioButton)sender;
            payment = rb.Tag.ToString();
        }
    }
}
