/*
 * Shows the about text with the client version line prepended, and shows the debug button only
 * when App.IsDebug is set; the button hands the debug URI to URLHelper.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPAboutPage : DPPageBase
    {
        public DPAboutPage()
        {
            InitializeComponent();

        }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // IsPageLoaded keeps the version line from being prepended a second time when the page
            // is navigated to again.
            if (!this.IsPageLoaded)
            {
                tb_about.Text = string.Format("\n软件版本：{0}\n{1}", App.ClientVersion.ToString(), tb_about.Text);
                btn_debug.Visibility = App.IsDebug ? Visibility.Visible : Visibility.Collapsed;
                this.IsPageLoaded = true;
            }
        }

        private void Debug_Click(object sender, RoutedEventArgs e)
        {
            if (App.IsDebug)
                URLHelper.Instance.HandleURL(new Uri("lantero://debug"), this);
        }

    }
}
