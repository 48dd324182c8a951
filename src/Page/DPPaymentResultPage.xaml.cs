/*
 * Shows a payment outcome from the "type", "title" and "msg" query values: the success image
 * appears only for "succ", and a matching analytics event is logged. It then trims the back stack
 * so the OK button's GoBack returns to the group-buy info or list page.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;


namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPPaymentResultPage : DPPageBase
    {
       

        public DPPaymentResultPage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            string type = NavigationContext.QueryString["type"];
            if (type == "succ")
            {
                img_fail.Visibility = Visibility.Collapsed;
                App.TrackEvent("Groupon", "Groupon_backsucceed", null, 0);
            }
            else
            {
                img_succ.Visibility = Visibility.Collapsed;
                App.TrackEvent("Groupon", "Groupon_backfail", null, 0);
            }
            tb_title.Text = NavigationContext.QueryString["title"];
            tb_content.Text = NavigationContext.QueryString["msg"];

            // The back stack is copied first because entries are removed during the loop. Entries
            // are removed newest first until a DPTuanInfoPage or DPTuanListPage entry is reached,
            // or all of them if none is found.
            var toDel = NavigationService.BackStack.ToList();
            foreach (JournalEntry rec in toDel)
            {
                if (rec.Source.OriginalString.StartsWith("/Page/Tuan/DPTuanInfoPage.xaml") || rec.Source.OriginalString.StartsWith("/Page/Tuan/DPTuanListPage.xaml"))
                {
                    break;
                }
                NavigationService.RemoveBackEntry();
            }
        }
        private void SureBtnClicked(object sender, System.EventArgs e)
        {
            NavigationService.GoBack();
        }
    }
}
