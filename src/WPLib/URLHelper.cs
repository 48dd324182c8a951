using System;
using System.Collections.Generic;
using System.Text;
using Lantero.Mobile.WindowsPhone.Page;

namespace Lantero.Mobile.WindowsPhone.WPLib
{
    /// <summary>
    /// Opens lantero:// links and relative page URIs on the given page.
    /// </summary>
    public class URLHelper
    {
        private const string Scheme = "lantero";

        private static URLHelper _instance = new URLHelper();

        /// <summary>
        /// Host of a lantero:// link -> page it opens. The link's query is handed on to the page.
        /// </summary>
        private Dictionary<string, string> routes;

        public static URLHelper Instance
        {
            get
            {
                return _instance;
            }
        }

        private URLHelper()
        {
            routes = new Dictionary<string, string>();
            routes.Add("home", "/DPMainPage.xaml");
            routes.Add("debug", "/DPDebugPage.xaml");
            routes.Add("shopinfo", "/DPShopInfoPage.xaml");
            routes.Add("badgeinfo", "/DPBadgeInfoPage.xaml");
            routes.Add("paymsg", "/Page/Tuan/DPPaymentResultPage.xaml");
        }

        /// <summary>
        /// Returns false when the URI names nothing this app can open.
        /// </summary>
        public bool HandleURL(Uri url, DPPageBase page)
        {
            Uri target = null;
            if (!url.IsAbsoluteUri)
            {
                target = url;
            }
            else if (url.Scheme == Scheme)
            {
                string path;
                if (routes.TryGetValue(url.Host, out path))
                {
                    target = new Uri(path + ProcessQuery(url.Query), UriKind.Relative);
                }
            }

            if (target == null)
            {
                return false;
            }

            // Callers are often inside OnNavigatedTo, so the navigation waits for it to finish.
            page.Dispatcher.BeginInvoke(() =>
            {
                page.NavigationService.Navigate(target);
            });
            return true;
        }

        // The query arrives escaped by Uri ("?title=%E5%8F%82..."). Each value is unescaped and
        // escaped again for the page URI, so it reaches the page escaped exactly once.
        private string ProcessQuery(string query)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int index = pair.IndexOf('=');
                string key = index < 0 ? pair : pair.Substring(0, index);
                string value = index < 0 ? string.Empty : pair.Substring(index + 1);
                sb.Append(sb.Length == 0 ? '?' : '&');
                sb.Append(Uri.EscapeDataString(Uri.UnescapeDataString(key)));
                sb.Append('=');
                sb.Append(Uri.EscapeDataString(Uri.UnescapeDataString(value)));
            }
            return sb.ToString();
        }
    }
}
