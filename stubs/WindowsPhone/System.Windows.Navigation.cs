// Stand-in for the Windows Phone platform: page navigation (Frame, NavigationService, journal).
//
// Frame.Navigate(uri) finds the page by its XAML path: the app assembly
// (Application.Current.GetType().Assembly) embeds each .xaml under the LogicalName "<path>" (the
// uri path without the leading '/'); the x:Class of that XAML's root is the page type, created
// anew. An unknown path raises NavigationFailed and Navigate returns false. Navigation runs
// synchronously; a Navigate / GoBack asked for while a navigation is running (e.g. from
// OnNavigatedTo) is queued and runs right after the current one completes, before the outer call
// returns. Page instances stay on the back stack; GoBack re-shows the same instance
// (NavigationMode.Back) and calls OnRemovedFromJournal on the page that leaves.
// Host API: PressBack() (hardware Back: OnBackKeyPress first, then GoBack; returns false when
// nothing is left, meaning the app exits), Source, CanGoBack; LeaveApp() / ReturnToApp() (the
// shown page's OnNavigatedFrom with app://external/ when the app goes to the background, its
// OnNavigatedTo (Back) when it comes back); Restore(journal) (a tombstoned app's journal, oldest
// first: the last page is created anew and shown (Back), the others are created when gone back to).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace System.Windows.Navigation
{
    public sealed class JournalEntry : DependencyObject
    {
        internal JournalEntry(Uri source, System.Windows.Controls.Page page)
        {
            this.Source = source;
            this.Page = page;
        }

        public Uri Source { get; set; }

        // The page instance kept for this entry (null for a restored entry not yet shown).
        public System.Windows.Controls.Page Page { get; internal set; }
    }

    public sealed class JournalEntryRemovedEventArgs : EventArgs
    {
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            this.QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    public enum NavigationMode
    {
        New = 0,
        Back = 1
    }

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(Uri uri, NavigationMode mode)
        {
            this.Uri = uri;
            this.NavigationMode = mode;
        }

        public Uri Uri { get; private set; }

        public NavigationMode NavigationMode { get; private set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public sealed class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public sealed class NavigationService
    {
        private readonly System.Windows.Controls.Frame frame;

        internal NavigationService(System.Windows.Controls.Frame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return this.frame.Navigate(source);
        }

        public void GoBack()
        {
            this.frame.GoBack();
        }

        public bool CanGoBack
        {
            get { return this.frame.CanGoBack; }
        }

        public IEnumerable<JournalEntry> BackStack
        {
            get { return this.frame.BackStack; }
        }

        public JournalEntry RemoveBackEntry()
        {
            return this.frame.RemoveBackEntry();
        }

        public Uri Source
        {
            get { return this.frame.Source; }
            set { this.frame.Navigate(value); }
        }
    }
}

namespace System.Windows.Controls
{
    public class Frame : ContentControl
    {
        private readonly List<JournalEntry> back = new List<JournalEntry>();
        private readonly Queue<Action> pending = new Queue<Action>();
        private readonly NavigationService service;
        private JournalEntry current;
        private bool busy;

        public Frame()
        {
            this.service = new NavigationService(this);
        }

        public event NavigatedEventHandler Navigated;

        public event NavigationFailedEventHandler NavigationFailed;

        public Uri Source
        {
            get { return this.current != null ? this.current.Source : null; }
            set { this.Navigate(value); }
        }

        // The page shown now.
        public Page CurrentPage
        {
            get { return this.current != null ? this.current.Page : null; }
        }

        public bool CanGoBack
        {
            get { return this.back.Count > 0; }
        }

        // Newest first.
        public IEnumerable<JournalEntry> BackStack
        {
            get
            {
                List<JournalEntry> l = new List<JournalEntry>(this.back);
                l.Reverse();
                return l;
            }
        }

        public bool Navigate(Uri source)
        {
            if (this.busy)
            {
                this.pending.Enqueue(delegate { this.DoNavigate(source); });
                return true;
            }
            return this.Run(delegate { return this.DoNavigate(source); });
        }

        public void GoBack()
        {
            if (this.busy)
            {
                this.pending.Enqueue(delegate { this.DoGoBack(); });
                return;
            }
            this.Run(delegate { this.DoGoBack(); return true; });
        }

        public JournalEntry RemoveBackEntry()
        {
            if (this.back.Count == 0)
            {
                return null;
            }
            JournalEntry e = this.back[this.back.Count - 1];
            this.back.RemoveAt(this.back.Count - 1);
            this.RemovedFromJournal(e);
            return e;
        }

        // Hardware Back: the page's OnBackKeyPress first; if not cancelled GoBack. Returns false
        // when there is nothing to go back to (the app exits; the host then raises Closing).
        public bool PressBack()
        {
            bool stays = true;
            Application.Guard(delegate
            {
                PhoneApplicationPage page = this.CurrentPage as PhoneApplicationPage;
                CancelEventArgs e = new CancelEventArgs();
                if (page != null)
                {
                    page.OnBackKeyPress(e);
                }
                if (e.Cancel)
                {
                    return;
                }
                if (this.CanGoBack)
                {
                    this.GoBack();
                }
                else
                {
                    stays = false;
                }
            });
            return stays;
        }

        private bool Run(Func<bool> nav)
        {
            this.busy = true;
            bool ok;
            try
            {
                ok = nav();
                while (this.pending.Count > 0)
                {
                    this.pending.Dequeue()();
                }
            }
            finally
            {
                this.pending.Clear();
                this.busy = false;
            }
            return ok;
        }

        private bool DoNavigate(Uri uri)
        {
            Page page = this.NewPage(uri);
            if (page == null)
            {
                return false;
            }
            JournalEntry old = this.current;
            JournalEntry entry = new JournalEntry(uri, page);
            if (old != null)
            {
                // As on the phone, the page that leaves is already on the back stack when its
                // OnNavigatedFrom runs (so it can remove itself with RemoveBackEntry).
                this.back.Add(old);
                old.Page.OnNavigatedFrom(new NavigationEventArgs(uri, NavigationMode.New));
            }
            this.Show(entry, NavigationMode.New, true);
            return true;
        }

        // The page for a uri with its navigation service and query string; null when there is
        // none (NavigationFailed raised).
        private Page NewPage(Uri uri)
        {
            Page page;
            try
            {
                page = CreatePage(uri);
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                if (!this.RaiseFailed(ex))
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
                }
                return null;
            }
            if (page == null)
            {
                this.RaiseFailed(new ArgumentException("No page for " + uri.OriginalString));
                return null;
            }
            page.NavigationService = this.service;
            page.NavigationContext = new NavigationContext(ParseQuery(uri));
            return page;
        }

        public void LeaveApp()
        {
            this.current.Page.OnNavigatedFrom(new NavigationEventArgs(new Uri("app://external/"), NavigationMode.New));
        }

        public void ReturnToApp()
        {
            this.Run(delegate { this.Show(this.current, NavigationMode.Back, false); return true; });
        }

        public void Restore(IList<Uri> journal)
        {
            foreach (Uri uri in journal)
            {
                this.back.Add(new JournalEntry(uri, null));
            }
            this.GoBack();
        }

        private void DoGoBack()
        {
            if (this.back.Count == 0)
            {
                throw new InvalidOperationException("Cannot go back: the back stack is empty.");
            }
            JournalEntry target = this.back[this.back.Count - 1];
            JournalEntry old = this.current;
            this.back.RemoveAt(this.back.Count - 1);
            bool created = target.Page == null;
            if (created)
            {
                target.Page = this.NewPage(target.Source);
            }
            if (old != null)
            {
                old.Page.OnNavigatedFrom(new NavigationEventArgs(target.Source, NavigationMode.Back));
                this.RemovedFromJournal(old);
            }
            this.Show(target, NavigationMode.Back, created);
        }

        // created: a new page instance (its Loaded is raised).
        private void Show(JournalEntry entry, NavigationMode mode, bool created)
        {
            this.current = entry;
            this.Content = entry.Page;
            NavigationEventArgs e = new NavigationEventArgs(entry.Source, mode);
            entry.Page.OnNavigatedTo(e);
            if (created)
            {
                RaiseLoadedTree(entry.Page);
            }
            if (this.Navigated != null)
            {
                this.Navigated(this, e);
            }
        }

        private void RemovedFromJournal(JournalEntry e)
        {
            PhoneApplicationPage p = e.Page as PhoneApplicationPage;
            if (p != null)
            {
                p.OnRemovedFromJournal(new JournalEntryRemovedEventArgs());
            }
        }

        private bool RaiseFailed(Exception ex)
        {
            NavigationFailedEventArgs e = new NavigationFailedEventArgs(ex);
            if (this.NavigationFailed != null)
            {
                this.NavigationFailed(this, e);
            }
            return e.Handled;
        }

        private static void RaiseLoadedTree(FrameworkElement fe)
        {
            fe.RaiseLoaded();
            foreach (FrameworkElement c in fe.LogicalChildren())
            {
                RaiseLoadedTree(c);
            }
        }

        // "/Page/Tuan/DPTuanInfoPage.xaml?id=3" -> "Page/Tuan/DPTuanInfoPage.xaml"
        internal static string PagePath(Uri uri)
        {
            string s = uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString;
            int q = s.IndexOfAny(new char[] { '?', '#' });
            if (q >= 0)
            {
                s = s.Substring(0, q);
            }
            return Uri.UnescapeDataString(s).TrimStart('/');
        }

        internal static Dictionary<string, string> ParseQuery(Uri uri)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            string s = uri.OriginalString;
            int q = s.IndexOf('?');
            if (q < 0)
            {
                return d;
            }
            s = s.Substring(q + 1);
            int hash = s.IndexOf('#');
            if (hash >= 0)
            {
                s = s.Substring(0, hash);
            }
            foreach (string part in s.Split('&'))
            {
                if (part.Length == 0)
                {
                    continue;
                }
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq);
                string v = eq < 0 ? string.Empty : part.Substring(eq + 1);
                d[Uri.UnescapeDataString(k)] = Uri.UnescapeDataString(v);
            }
            return d;
        }

        private static Page CreatePage(Uri uri)
        {
            string path = PagePath(uri);
            string xClass = System.Windows.Xaml.XamlLoader.ReadClassName(Application.Current != null ? Application.Current.GetType().Assembly : null, path);
            if (xClass == null)
            {
                return null;
            }
            Type t = System.Windows.Xaml.XamlLoader.FindType(xClass);
            if (t == null)
            {
                throw new InvalidOperationException("Page type " + xClass + " not found for " + path);
            }
            return (Page)Activator.CreateInstance(t, true);
        }
    }
}
