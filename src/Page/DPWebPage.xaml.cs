/*
 * Hosts a WebBrowser that shows the page given by the "url" query value, under an optional "title"
 * heading, and turns links to the "lantero" host into app navigation through URLHelper.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPWebPage : DPPageBase
    {
        string title;
        string url;
        public DPWebPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Coming back to the page keeps the browser's current content instead of reloading the
            // original URL.
            if (e.NavigationMode == NavigationMode.Back)
            {
                return;
            }
            if (NavigationContext.QueryString.Keys.Contains("title"))
            {
                ApplicationTitle.Text = NavigationContext.QueryString["title"];
            }
            else
            {
                TitlePanel.Visibility = Visibility.Collapsed;
            }
            url = NavigationContext.QueryString["url"];
            // Absolute http or https URLs arrive escaped and are unescaped before loading;
            // anything else is treated as a path and appended to NetworkService.APIurl.
            if (url.StartsWith("http://") || url.StartsWith("https://"))
            {
                wb_content.Source = new Uri(Uri.UnescapeDataString(url));

            }
            else
            {
                wb_content.Source = new Uri(String.Format("{0}{1}", NetworkService.APIurl, url));
            }
        }

        private void wb_content_Navigated(object sender, NavigationEventArgs e)
        {
            PB_Initial.IsIndeterminate = false;
        }

        private void wb_content_Navigating(object sender, NavigatingEventArgs e)
        {
            if (e.Uri.Host == "lantero")
            {
                e.Cancel = true;
                URLHelper.Instance.HandleURL(new Uri(String.Format("lantero:/{0}{1}", e.Uri.AbsolutePath, e.Uri.Query)), this);
            }
        }

        private void wb_content_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Marked handled so the failure is not raised further; the user is told instead.
            e.Handled = true;
            PB_Initial.IsIndeterminate = false;
            MessageBox.Show("网络连接失败，请稍后再试");
        }
    }
}
