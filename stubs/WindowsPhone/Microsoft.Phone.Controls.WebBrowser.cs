// Stand-in for the Windows Phone platform: the WebBrowser control, fetching pages over HTTP with no rendering.
//
// Navigate(uri) raises Navigating (cancellable) before each request and before following each
// redirect, then Navigated with the final Uri, or NavigationFailed. All events come through the
// dispatcher. A non-http target that is not cancelled fails the navigation. SaveToString() gives
// the page shown (its markup, as received).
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
    /// <summary>
    /// Each Navigate bumps a generation counter, so any step, result or failure still pending from
    /// an older navigation is dropped once it reaches the dispatcher. Each hop runs Step on the
    /// dispatcher, raising Navigating, then fetches on a worker. A redirect re-enters Step with one
    /// more hop, and more than 20 hops fails. One static HttpClient shares its cookies across every
    /// browser instance.
    /// </summary>
    public sealed class WebBrowser : Control
    {
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true });
        private int generation;
        private Uri source;
        private string page;

        public event EventHandler<NavigatingEventArgs> Navigating;

        public event EventHandler<NavigationEventArgs> Navigated;

        public event NavigationFailedEventHandler NavigationFailed;

        public Uri Source
        {
            get { return this.source; }
            set { this.Navigate(value); }
        }

        public string SaveToString()
        {
            return this.page;
        }

        public void Navigate(Uri uri)
        {
            int gen = Interlocked.Increment(ref this.generation);
            Dispatcher.Current.BeginInvoke(delegate { this.Step(uri, gen, 0); });
        }

        // On the UI thread: announce the request, then fetch on a worker.
        private void Step(Uri uri, int gen, int hops)
        {
            if (gen != this.generation)
            {
                return;
            }
            NavigatingEventArgs e = new NavigatingEventArgs(uri);
            if (this.Navigating != null)
            {
                this.Navigating(this, e);
            }
            if (e.Cancel)
            {
                return;
            }
            if (!uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || hops > 20)
            {
                this.Fail(gen, new WebException("Cannot navigate to " + uri.OriginalString));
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
                        string body = await resp.Content.ReadAsStringAsync();
                        Dispatcher.Current.BeginInvoke(delegate { this.Done(uri, gen, body); });
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.Current.BeginInvoke(delegate { this.Fail(gen, ex); });
                }
            });
        }

        private void Done(Uri uri, int gen, string body)
        {
            if (gen != this.generation)
            {
                return;
            }
            this.source = uri;
            this.page = body;
            NavigationEventArgs e = new NavigationEventArgs(uri, NavigationMode.New);
            if (this.Navigated != null)
            {
                this.Navigated(this, e);
            }
        }

        private void Fail(int gen, Exception ex)
        {
            if (gen != this.generation)
            {
                return;
            }
            if (this.NavigationFailed != null)
            {
                this.NavigationFailed(this, new NavigationFailedEventArgs(ex));
            }
        }
    }
}
