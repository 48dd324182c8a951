/*
 * Shows the current shop's Extra entries as plain text under a title built from the shop name, and
 * goes back at once when there is nothing to show.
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
using System.Text;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPShopDetailInfoPage : DPPageBase
    {
        public DPShopDetailInfoPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // A missing shop, missing Extra or empty Extra list all leave the page right away.
            if (App.curShop == null || App.curShop.Extra == null || App.curShop.Extra.Count == 0)
            {
                this.NavigationService.GoBack();
                return;
            }

            ApplicationTitle.Text = String.Format("{0}的详细信息", App.curShop.Name);

            StringBuilder sb = new StringBuilder();
            App.curShop.Extra.ForEach(p =>
            {
                // Each entry adds a newline before its ID and Name, so consecutive entries are
                // separated by a blank line.
                sb.AppendFormat("\n{0}\n{1}\n", p.ID, p.Name);
            });

            tb_content.Text = sb.ToString();
        }
    }
}
