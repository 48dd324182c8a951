/*
 * Fills a read-only order detail page from App.curOrder. DealType 1 hides the delivery and extra
 * panels. DealType 2 shows the delivery address and delivery type, and DealType 3 lists the extra
 * field IDs under ExtraTitle. The coupon ID, time and status memo are filled in for every order.
 */
using Lantero.Mobile.WindowsPhone.WPLib;
using Microsoft.Phone.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Device.Location;
using System.Windows.Navigation;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPOrderInfoPage : DPPageBase
    {
        public DPOrderInfoPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // With App.IsPreserved the base has sent the app home and no order is set.
            if (App.IsPreserved)
                return;
            ShowOrder();
        }

        private void ShowOrder()
        {
            tb_title.Text = App.curOrder.Title;
            tb_count.Text = App.curOrder.Count.ToString();
            tb_unitPrice.Text = App.curOrder.UnitPrice.ToString();
            tb_price.Text = App.curOrder.TotalPrice.ToString();

            if (App.curOrder.DealType == 1)
            {
                sp_delivery.Visibility = Visibility.Collapsed;
                sp_extra.Visibility = Visibility.Collapsed;
            }
            else if (App.curOrder.DealType == 2)
            {
                // Keeps the title set in XAML when the order has none.
                if (App.curOrder.ExtraTitle != null)
                    tb_addressTitle.Text = App.curOrder.ExtraTitle;

                if (App.curOrder.Extra != null)
                {
                    sp_extra.Visibility = Visibility.Visible;
                    // The address text is built in list order from the recognised ID labels. Name
                    // replaces the text, address and postcode add ",value", and phone adds
                    // ",联系电话value". Example: name A, address B and phone C give "A,B,联系电话C"; a
                    // name that comes later overwrites the text built so far.
                    for (int i = 0; i < App.curOrder.Extra.Count; i++)
                    {
                        if (App.curOrder.Extra[i].ID == "姓名")
                        {
                            tb_address.Text = App.curOrder.Extra[i].Name;
                        }
                        else if (App.curOrder.Extra[i].ID == "地址")
                        {
                            tb_address.Text = String.Format("{0},{1}", tb_address.Text, App.curOrder.Extra[i].Name);
                        }
                        else if (App.curOrder.Extra[i].ID == "邮编")
                        {
                            tb_address.Text = String.Format("{0},{1}", tb_address.Text, App.curOrder.Extra[i].Name);
                        }
                        else if (App.curOrder.Extra[i].ID == "电话")
                        {
                            tb_address.Text = String.Format("{0},联系电话{1}", tb_address.Text, App.curOrder.Extra[i].Name);
                        }
                    }
                }

                // The delivery panel is shown only when a delivery type name is present.
                if (App.curOrder.DeliveryType != null && App.curOrder.DeliveryType.Name != null)
                {
                    sp_delivery.Visibility = Visibility.Visible;
                    tb_deliveryType.Text = App.curOrder.DeliveryType.Name;
                }
            }
            else if (App.curOrder.DealType == 3)
            {
                sp_delivery.Visibility = Visibility.Collapsed;
                sp_extra.Visibility = Visibility.Visible;
                tb_extraTitle.Text = App.curOrder.ExtraTitle;
                tb_extra.Text = string.Empty;
                if (App.curOrder.Extra != null)
                {
                    for (int i = 0; i < App.curOrder.Extra.Count; i++)
                    {
                        // Each ID is added after a space, so the text starts with one: IDs x and y
                        // give " x y".
                        tb_extra.Text = String.Format("{0} {1}", tb_extra.Text, App.curOrder.Extra[i].ID);
                    }
                }
            }
            tb_couponId.Text = App.curOrder.ID.ToString();
            // Shows the year, month and day, then 24-hour time to the minute.
            tb_time.Text = App.curOrder.date.ToString("yyyy-MM-dd HH:mm");

            tb_StatusMemo.Text = App.curOrder.StatusMemo;
        }
    }
}
