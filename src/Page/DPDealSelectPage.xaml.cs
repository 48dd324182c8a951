/*
 * Lists the options of App.curDeal. Choosing an option stores it in App.curDealSelect and opens
 * the order page when that option's Status is 1.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.Control;
using Microsoft.Phone.Reactive;
using Microsoft.Phone.Tasks;
using System.Windows.Media.Media3D;


namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPDealSelectPage : DPPageBase
    {
        public DPDealSelectPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The list is rebuilt on every arrival, so coming back does not add duplicate rows.
            lb_DealSelect.Items.Clear();
            foreach (DealSelect ds in App.curDeal.DealSelectList)
            {
                // An option with Status 2 is labelled as sold out, and any other status shows no
                // label.
                DPDealSelectItem dpd = new DPDealSelectItem()
                {
                    Name = ds.Title,
                    Price = ds.Price.ToString(),
                    Status = ds.Status==2?"卖光了":null
                };
                lb_DealSelect.Items.Add(dpd);
            }
        }

        private void lb_DealSelect_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // The selected index maps straight into DealSelectList because the rows were added
                // in the list's order.
                App.curDealSelect = App.curDeal.DealSelectList[lb_DealSelect.SelectedIndex];
                // App.curDealSelect is set even when the status is not 1, in which case the page
                // stays put.
                if (App.curDealSelect.Status == 1)
                {
                    String url = String.Format("/Page/Tuan/DPSubmitOrderPage.xaml");
                    this.NavigationService.Navigate(new Uri(url, UriKind.Relative));
                }
            }
        }
    }
}
