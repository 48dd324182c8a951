/*
 * Edits one delivery address: a receiver, a phone number, a province, city and county chosen from
 * three cascading pickers, a street address and a postcode. On a fresh visit the page loads the
 * area tree if needed and fills the province picker. If App.curDelivery is set, it fills the form
 * from it. Province and city selection handlers fill the next picker with the selected node's
 * Children. The OK button validates the input, writes a new Delivery to App.curDelivery and goes
 * back, so the previous page reads the result from there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Newtonsoft.Json;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPEditAddressPage : DPPageBase
    {
        public DPEditAddressPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Only a New navigation fills the form; returning to the page by Back leaves the
            // user's edits and picker selections as they were.
            if (e.NavigationMode != NavigationMode.New)
            {
                return;
            }
            // 收货地区只读一次，之后从App.DeliveryArea取
            if (App.DeliveryArea == null)
            {
                using (Stream stream = typeof(App).Assembly.GetManifestResourceStream("Lantero.Mobile.WindowsPhone.DeliveryArea.json"))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        App.DeliveryArea = JsonConvert.DeserializeObject<PairNode>(reader.ReadToEnd());
                    }
                }
            }
            lp_Province.ItemsSource = App.DeliveryArea.Children;
            // 修改已有地址时带出原来的内容
            Delivery delivery = App.curDelivery;
            if (delivery != null)
            {
                ptb_Receiver.Text = delivery.Receiver;
                ptb_PhoneNo.Text = delivery.PhoneNo;
                // The order matters: the city and county are searched in the lists that the
                // province and city selection handlers fill, so each level is selected before the
                // next one is looked up.
                SelectByName(lp_Province, delivery.Province);
                SelectByName(lp_City, delivery.City);
                SelectByName(lp_County, delivery.County);
                ptb_Address.Text = delivery.Address;
                ptb_PostCode.Text = delivery.PostCode;
            }
        }

        private void SelectByName(ListPicker picker, string name)
        {
            // Linear search of the picker's items for the first node whose Name equals name; if
            // there is no match, or ItemsSource is not a List<PairNode>, the selection is left
            // unchanged.
            List<PairNode> nodes = picker.ItemsSource as List<PairNode>;
            for (int i = 0; nodes != null && i < nodes.Count; i++)
            {
                if (nodes[i].Name == name)
                {
                    picker.SelectedIndex = i;
                    return;
                }
            }
        }

        private void lp_Province_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PairNode province = lp_Province.SelectedItem as PairNode;
            // Each change replaces the next level's items, so a city from a different province
            // cannot stay selectable.
            lp_City.ItemsSource = province == null ? null : province.Children;
        }

        private void lp_City_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PairNode city = lp_City.SelectedItem as PairNode;
            lp_County.ItemsSource = city == null ? null : city.Children;
        }

        private void AppBar_OK_Click(object sender, EventArgs e)
        {
            string receiver = ptb_Receiver.Text.Trim();
            string phoneNo = ptb_PhoneNo.Text.Trim();
            string address = ptb_Address.Text.Trim();
            string postCode = ptb_PostCode.Text.Trim();
            if (receiver.Length < 1)
            {
                MessageBox.Show("请填写收货人姓名", "收货地址", MessageBoxButton.OK);
                return;
            }
            // 手机或带区号的固定电话都可以
            if (!App.IsValidCellNo(phoneNo) && !App.IsValidTeleNo(phoneNo))
            {
                MessageBox.Show("请正确填写联系电话", "收货地址", MessageBoxButton.OK);
                return;
            }
            // Checking only the county is enough: lp_County gets items only from a selected city,
            // which gets items only from a selected province, so the three casts below find
            // non-null nodes.
            if (lp_County.SelectedItem == null)
            {
                MessageBox.Show("请选择省份、城市和区县", "收货地址", MessageBoxButton.OK);
                return;
            }
            if (address.Length < 1)
            {
                MessageBox.Show("请填写详细地址", "收货地址", MessageBoxButton.OK);
                return;
            }
            if (!App.IsValidPostCode(postCode))
            {
                MessageBox.Show("请正确填写6位邮政编码", "收货地址", MessageBoxButton.OK);
                return;
            }
            // A new object replaces App.curDelivery instead of editing it, so the Delivery that
            // filled the form stays unchanged if the user backs out.
            App.curDelivery = new Delivery()
            {
                Receiver = receiver,
                PhoneNo = phoneNo,
                Province = (lp_Province.SelectedItem as PairNode).Name,
                City = (lp_City.SelectedItem as PairNode).Name,
                County = (lp_County.SelectedItem as PairNode).Name,
                Address = address,
                PostCode = postCode
            };
            // The previous page picks up the saved address from App.curDelivery.
            NavigationService.GoBack();
        }
    }
}
