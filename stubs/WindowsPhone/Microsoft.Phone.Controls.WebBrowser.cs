// Stand-in for the Windows Phone platform: the WebBrowser control, fetching pages over HTTP with no rendering.
//
// Navigate(uri) raises Navigating (cancellable) before each request and before following each
// redirect, then Navigated with the final Uri (the HTML is kept in Html / SaveToString()), or
// NavigationFailed. All events come through the dispatcher. WebBrowser.ActiveNavigations counts
// fetches still running (for a host waiting for answers). A non-http target that is not cancelled
// fails the navigation.
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace Microsoft.Phone.Controls
{
    public sealed class WebBrowser : Control
    {
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true });
        private static int active;
        private int generation;
        private Uri source;

        public event EventHandler<NavigatingEventArgs> Navigating;

        public event EventHandler<NavigationEventArgs> Navigated;

        public event NavigationFailedEventHandler NavigationFailed;

        public static int ActiveNavigations
        {
            get { return Volatile.Read(ref active); }
        }

        // The HTML of the page shown.
        public string Html { get; private set; }

        public Uri Source
        {
            get { return this.source; }
            set { this.Navigate(value); }
        }

        public string SaveToString()
        {
            return this.Html;
        }

        public void Navigate(Uri uri)
        {
            int gen = Interlocked.Increment(ref this.generation);
            Interlocked.Increment(ref active);
            Dispatcher.Current.BeginInvoke(delegate { this.Step(uri, gen, 0); });
        }

        // On the UI thread: announce the request, then fetch on a worker.
        private void Step(Uri uri, int gen, int hops)
        {
            if (gen != this.generation)
            {
                Interlocked.Decrement(ref active);
                return;
            }
            NavigatingEventArgs e = new NavigatingEventArgs(uri);
            try
            {
                if (this.Navigating != null)
                {
                    this.Navigating(this, e);
                }
            }
            catch
            {
                Interlocked.Decrement(ref active);
                throw;
            }
            if (e.Cancel)
            {
                Interlocked.Decrement(ref active);
                return;
            }
            if (!uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || hops > 20)
            {
                this.Fail(uri, gen, new WebException("Cannot navigate to " + uri.OriginalString));
                return;
            }
            Task.Run(async delegate
            {
                try
                {
                    using (HttpResponseMessage resp = await client.GetAsync(uri))
                    {
                        int code = (int)resp.StatusCode;
                        if (code >= 300 && code < 400 && resp.Headers.Location != null)
                        {
                            Uri next = resp.Headers.Location.IsAbsoluteUri ? resp.Headers.Location : new Uri(uri, resp.Headers.Location);
                            Dispatcher.Current.BeginInvoke(delegate { this.Step(next, gen, hops + 1); });
                            return;
                        }
                        string html = await resp.Content.ReadAsStringAsync();
                        Dispatcher.Current.BeginInvoke(delegate { this.Done(uri, gen, html); });
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.Current.BeginInvoke(delegate { this.Fail(uri, gen, ex); });
                }
            });
        }

        private void Done(Uri uri, int gen, string html)
        {
            Interlocked.Decrement(ref active);
            if (gen != this.generation)
            {
                return;
            }
            this.source = uri;
            this.Html = html;
            NavigationEventArgs e = new NavigationEventArgs(null, uri);
            if (this.Navigated != null)
            {
                this.Navigated(this, e);
            }
        }

        private void Fail(Uri uri, int gen, Exception ex)
        {
            Interlocked.Decrement(ref active);
            if (gen != this.generation)
            {
                return;
            }
            if (this.NavigationFailed != null)
            {
                this.NavigationFailed(this, new NavigationFailedEventArgs(uri, ex));
            }
        }
    }
}
