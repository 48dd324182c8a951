// Stand-in for the phone itself: starts the app the way the phone does (App, Launching, the start
// page of Properties/WMAppManifest.xml), runs its one UI thread and acts as the user through typed
// commands. Tests drive the app through the same commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

namespace Phone
{
    public class PhoneHost
    {
        public const string Help =
            "print                      the page: named elements, their text, values, visibility, list items, app bar\n" +
            "tap NAME [INDEX]           tap an element (a button clicks, a check box toggles) or item INDEX of a list\n" +
            "type NAME TEXT...          type into a text box (replaces its text)\n" +
            "enter NAME                 press Enter in a text box\n" +
            "select NAME INDEX          select item INDEX of a list, picker, pivot or panorama\n" +
            "check NAME on|off          set a check box or switch\n" +
            "appbar TEXT                press the application-bar button or menu item with that text\n" +
            "scroll NAME                scroll a list to its end (loads the next page)\n" +
            "back                       the hardware Back key\n" +
            "go URI                     open a page URI (/DPShopInfoPage.xaml?id=1) or a lantero:// link\n" +
            "answer ok|cancel           the answer to the next message box\n" +
            "wait SECONDS               let time pass (timers, tracking)\n" +
            "leave                      the Start key: the app goes to the background (Deactivated)\n" +
            "return [tombstoned]        back to the app (Activated): kept in memory, its page shows again;\n" +
            "                           tombstoned, it was ended meanwhile and its last page is created anew\n" +
            "quit                       leave the app (Deactivated, Closing)\n";

        // What a command can do while the app is in the background.
        private static readonly string[] BackgroundCommands = { "print", "return", "answer", "wait", "quit" };

        private static int inFlight;

        private static bool listening;

        /// <summary>
        /// Pool threads the host itself keeps busy (a test runner's), counted before the app starts.
        /// </summary>
        private static int baseBusy;

        public App App { get; private set; }

        public bool Exited { get; private set; }

        public bool InBackground { get; private set; }

        /// <summary>
        /// The pages of a tombstoned app, oldest first (null while it runs): the phone brings it
        /// back from them in a new process.
        /// </summary>
        public IList<string> Journal { get; private set; }

        public PhoneApplicationFrame Frame
        {
            get { return this.App.RootFrame; }
        }

        public PhoneApplicationPage Page
        {
            get { return this.Frame.Content as PhoneApplicationPage; }
        }

        /// <summary>
        /// Starts the app as the phone does. position is "lat,lng" or null (no fix).
        /// </summary>
        public static PhoneHost Start(string api, string storage, string position)
        {
            return Start(api, storage, position, null, null);
        }

        /// <summary>
        /// Starts the app from a pinned tile (tile: its navigation URI; null: the app's own tile,
        /// the manifest's start page), or brings a tombstoned app back from its journal (oldest
        /// page first): Activated instead of Launching, and its last page created anew.
        /// </summary>
        public static PhoneHost Start(string api, string storage, string position, string tile, IList<string> journal)
        {
            ListenToHttp();
            baseBusy = BusyWorkers();
            Directory.CreateDirectory(storage);
            System.IO.IsolatedStorage.IsolatedStorageSettings.StorageFolder = storage;
            if (tile != null && !ShellTile.ActiveTiles.Any(t => t.NavigationUri.OriginalString == tile))
            {
                throw new ArgumentException("no tile pinned for " + tile);
            }
            SetPosition(position);
            PhoneHost phone = new PhoneHost();
            phone.Do(delegate
            {
                // The app's own server setting, as its debug page sets it.
                NetworkService.APIurl = api.EndsWith("/") ? api : api + "/";
                phone.App = new App();
                if (journal != null)
                {
                    PhoneApplicationService.Current.RaiseActivated(false);
                    phone.Frame.Restore(journal.Select(u => new Uri(u, UriKind.Relative)).ToList());
                    return;
                }
                PhoneApplicationService.Current.RaiseLaunching();
                phone.Frame.Navigate(new Uri(tile ?? "/" + StartPage(), UriKind.Relative));
            });
            return phone;
        }

        public static void SetPosition(string position)
        {
            if (string.IsNullOrEmpty(position))
            {
                System.Device.Location.GeoCoordinateWatcher.DevicePosition = null;
                return;
            }
            string[] p = position.Split(',');
            System.Device.Location.GeoCoordinateWatcher.DevicePosition = new System.Device.Location.GeoCoordinate(
                double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture));
        }

        private static string StartPage()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "Properties", "WMAppManifest.xml");
            XDocument doc = XDocument.Load(path);
            XElement task = doc.Descendants().First(e => e.Name.LocalName == "DefaultTask");
            return (string)task.Attribute("NavigationPage");
        }

        /// <summary>
        /// Counts HTTP requests in flight (the app's API calls and the browser's), so that a
        /// command waits for their answers.
        /// </summary>
        private static void ListenToHttp()
        {
            if (listening)
            {
                return;
            }
            listening = true;
            DiagnosticListener.AllListeners.Subscribe(new Observer<DiagnosticListener>(delegate(DiagnosticListener l)
            {
                if (l.Name == "HttpHandlerDiagnosticListener")
                {
                    l.Subscribe(new Observer<KeyValuePair<string, object>>(delegate(KeyValuePair<string, object> e)
                    {
                        if (e.Key == "System.Net.Http.HttpRequestOut.Start")
                        {
                            Interlocked.Increment(ref inFlight);
                        }
                        else if (e.Key == "System.Net.Http.HttpRequestOut.Stop")
                        {
                            Interlocked.Decrement(ref inFlight);
                        }
                    }));
                }
            }));
        }

        private class Observer<T> : IObserver<T>
        {
            private readonly Action<T> next;

            public Observer(Action<T> next)
            {
                this.next = next;
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            public void OnNext(T value)
            {
                this.next(value);
            }
        }

        #region Running app code

        /// <summary>
        /// Runs an action on the UI thread as the phone does, then pumps the dispatcher until it
        /// is idle and pending HTTP answers have arrived. An exception that the app does not
        /// handle ends the app.
        /// </summary>
        public void Do(Action action)
        {
            if (this.Exited)
            {
                throw new InvalidOperationException("the app has exited");
            }
            try
            {
                action();
                this.Settle();
            }
            catch (Exception ex)
            {
                this.Exited = true;
                Console.WriteLine("app terminated: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void Settle()
        {
            Dispatcher d = Dispatcher.Current;
            DateTime limit = DateTime.UtcNow.AddSeconds(60);
            int quiet = 0;
            while (DateTime.UtcNow < limit && quiet < 3)
            {
                if (d.Pump() > 0 || !IsIdle())
                {
                    quiet = 0;
                    d.WaitForWork(20);
                    continue;
                }
                // Work on other threads (a request being sent, an answer being parsed) reaches
                // the dispatcher a little later: idle means idle several times in a row.
                quiet = d.WaitForWork(30) ? 0 : quiet + 1;
            }
        }

        /// <summary>
        /// No HTTP request in flight and no work on the thread pool but the host's own.
        /// </summary>
        private static bool IsIdle()
        {
            return Volatile.Read(ref inFlight) == 0 && ThreadPool.PendingWorkItemCount == 0 && BusyWorkers() <= baseBusy;
        }

        private static int BusyWorkers()
        {
            int workers, ports, maxWorkers, maxPorts;
            ThreadPool.GetAvailableThreads(out workers, out ports);
            ThreadPool.GetMaxThreads(out maxWorkers, out maxPorts);
            return maxWorkers - workers - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0);
        }

        /// <summary>
        /// Lets time pass: due timers fire and work from other threads runs.
        /// </summary>
        public void Wait(double seconds)
        {
            this.Do(delegate
            {
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < end)
                {
                    Dispatcher.Current.Pump();
                    Dispatcher.Current.WaitForWork(50);
                }
            });
        }

        #endregion

        #region Commands

        /// <summary>
        /// Runs one typed command and returns what the phone prints for it. A command the phone
        /// can't carry out (no such element or item, a word it doesn't know) is the phone's own
        /// mistake: it says so and the app goes on.
        /// </summary>
        public string Run(string line)
        {
            string[] words = line.Trim().Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return string.Empty;
            }
            string name = words.Length > 1 ? words[1] : null;
            string rest = words.Length > 2 ? words[2] : null;
            if (this.InBackground && Array.IndexOf(BackgroundCommands, words[0]) < 0)
            {
                return "the phone can't do that: the app is in the background (return to it first)\n";
            }
            try
            {
                switch (words[0])
                {
                    case "print":
                        return this.Print();
                    case "tap":
                        this.Tap(name, rest);
                        break;
                    case "type":
                        UIElement box = this.Element(name, typeof(TextBox), typeof(PasswordBox));
                        this.Do(delegate { PhoneInput.Type(box, rest ?? string.Empty); });
                        break;
                    case "enter":
                        UIElement field = this.Element(name);
                        this.Do(delegate { PhoneInput.KeyDown(field, Key.Enter); });
                        break;
                    case "select":
                        UIElement list = this.Element(name, typeof(SelectingItemsControl), typeof(LongListSelector));
                        object item = ItemAt(list, name, rest);
                        this.Do(delegate { PhoneInput.Select(list, item); });
                        break;
                    case "check":
                        UIElement toggle = this.Element(name, typeof(ToggleButton), typeof(ToggleSwitch));
                        this.Do(delegate { PhoneInput.SetChecked(toggle, rest == "on"); });
                        break;
                    case "appbar":
                        object button = this.AppBarItem(line.Trim().Substring(6).Trim());
                        this.Do(delegate { PhoneInput.Click(button); });
                        break;
                    case "scroll":
                        this.Scroll(name);
                        break;
                    case "back":
                        this.Back();
                        break;
                    case "go":
                        this.Go(name);
                        break;
                    case "answer":
                        MessageBox.Answers.Enqueue(name == "cancel" ? MessageBoxResult.Cancel : MessageBoxResult.OK);
                        break;
                    case "wait":
                        this.Wait(double.Parse(name, CultureInfo.InvariantCulture));
                        break;
                    case "leave":
                        this.Leave();
                        break;
                    case "return":
                        this.Return(name == "tombstoned");
                        break;
                    case "quit":
                        this.Quit();
                        break;
                    default:
                        return "unknown command; commands:\n" + Help;
                }
            }
            catch (Exception ex)
            {
                if (!(ex is ArgumentException || ex is FormatException || ex is InvalidOperationException))
                {
                    throw;
                }
                return "the phone can't do that: " + ex.Message + "\n";
            }
            if (this.Journal != null)
            {
                return "(the app was tombstoned in the background; the phone brings it back as a new process)\n";
            }
            return this.Exited ? "(the app has exited)\n" : string.Empty;
        }

        public void Tap(string name, string index)
        {
            UIElement element = this.Element(name);
            if (index == null)
            {
                this.Do(delegate { PhoneInput.Tap(element); });
                return;
            }
            object item = ItemAt(element, name, index);
            this.Do(delegate
            {
                if (item is UIElement)
                {
                    // A control put straight into a ListBox is also selected by the tap, when it can be touched.
                    if (PhoneInput.Tap((UIElement)item) && element is Selector)
                    {
                        PhoneInput.Select(element, item);
                    }
                }
                else
                {
                    PhoneInput.Select(element, item);
                }
            });
        }

        private static object ItemAt(UIElement list, string name, string index)
        {
            IList items = Items(list);
            int i;
            if (!int.TryParse(index, out i) || i < 0 || i >= items.Count)
            {
                throw new ArgumentException("no item " + index + " in " + name + " (" + items.Count + " items)");
            }
            return items[i];
        }

        public void Scroll(string name)
        {
            ScrollViewer sv = this.ScrollerOf(name);
            this.Do(delegate { ScrollToEnd(sv); });
        }

        /// <summary>
        /// The ScrollViewer that scrolls the named element: itself, one inside it, or the one it sits in.
        /// </summary>
        public ScrollViewer ScrollerOf(string name)
        {
            UIElement list = this.Element(name);
            ScrollViewer sv = list as ScrollViewer ?? Descendants(list).OfType<ScrollViewer>().FirstOrDefault();
            // A panel inside a page's ScrollViewer (DPPhotoListPage's wp_pic) scrolls with it.
            for (DependencyObject d = list; sv == null && d is FrameworkElement; d = ((FrameworkElement)d).Parent)
            {
                sv = d as ScrollViewer;
            }
            if (sv == null)
            {
                throw new ArgumentException(name + " does not scroll");
            }
            return sv;
        }

        /// <summary>
        /// A flick to the end: the viewer ends up at its bottom and raises what the app's paging
        /// listens to. Nothing is waited for, so a step that follows runs while the next page is on its way.
        /// </summary>
        public static void ScrollToEnd(ScrollViewer sv)
        {
            // Both values are set to a fixed 1000 whatever the content's height. The viewer
            // therefore reports a scrollable height of 1000 with its offset at the bottom. On the
            // phone, a flick stops at the viewer's own scrollable height, which follows the
            // content.
            sv.ScrollableHeight = 1000;
            sv.VerticalOffset = 1000;
            PhoneInput.ManipulationCompleted(sv);
        }

        public void Back()
        {
            bool stays = true;
            this.Do(delegate { stays = this.Frame.PressBack(); });
            if (!stays && !this.Exited)
            {
                this.Quit();
            }
        }

        public void Go(string uri)
        {
            if (uri != null && uri.StartsWith("lantero:"))
            {
                Uri link = new Uri(uri);
                this.Do(delegate { URLHelper.Instance.HandleURL(link, this.Page as Lantero.Mobile.WindowsPhone.Page.DPPageBase); });
                return;
            }
            Uri page = new Uri(uri, UriKind.Relative);
            this.Do(delegate { this.Frame.Navigate(page); });
        }

        /// <summary>
        /// The Start key: the page is left for the outside (app://external/) and the app deactivated.
        /// </summary>
        public void Leave()
        {
            this.Do(delegate
            {
                this.Frame.LeaveApp();
                PhoneApplicationService.Current.RaiseDeactivated();
            });
            this.InBackground = true;
        }

        /// <summary>
        /// Back to the app from the background. Kept in memory, it is activated and its page shown
        /// again; tombstoned, its process has ended and the phone keeps only its journal.
        /// </summary>
        public void Return(bool tombstoned)
        {
            if (!this.InBackground)
            {
                throw new ArgumentException("the app is not in the background");
            }
            // On the phone, returning to a tombstoned app starts a new process, raises Activated
            // with the instance not preserved and creates the last page anew. Here the return only
            // records the journal and marks this app exited. The app comes back only when Start is
            // called again with that Journal.
            if (tombstoned)
            {
                List<string> journal = this.Frame.BackStack.Reverse().Select(e => e.Source.OriginalString).ToList();
                journal.Add(this.Frame.Source.OriginalString);
                this.Journal = journal;
                this.Exited = true;
                return;
            }
            this.InBackground = false;
            this.Do(delegate
            {
                PhoneApplicationService.Current.RaiseActivated(true);
                this.Frame.ReturnToApp();
            });
        }

        public void Quit()
        {
            if (this.Exited)
            {
                return;
            }
            if (this.InBackground)
            {
                // An app in the background is ended without Closing.
                this.Exited = true;
                return;
            }
            this.Do(delegate
            {
                // Deactivated and Closing are raised one after the other here, and Back ends up
                // here once the back stack is empty. On Windows Phone, backing out past the first
                // page raises Closing without Deactivated.
                PhoneApplicationService.Current.RaiseDeactivated();
                PhoneApplicationService.Current.RaiseClosing();
            });
            this.Exited = true;
        }

        #endregion

        #region Finding and showing elements

        /// <summary>
        /// A named element of the current page (its x:Name field), or of an element inside it.
        /// </summary>
        public UIElement Element(string name)
        {
            object found = this.Page.FindName(name);
            if (found == null)
            {
                FieldInfo f = this.Page.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                found = f != null ? f.GetValue(this.Page) : null;
            }
            if (found == null)
            {
                found = Descendants(this.Page).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name);
            }
            if (found == null)
            {
                // An element the view leaves unnamed (DPSearchPage's Pivot) by its type name.
                found = Descendants(this.Page).OfType<FrameworkElement>().FirstOrDefault(e => e.GetType().Name == name);
            }
            if (found == null)
            {
                throw new ArgumentException("no element named " + name + " on " + this.Page.GetType().Name);
            }
            return (UIElement)found;
        }

        /// <summary>
        /// A named element that is one of the given kinds.
        /// </summary>
        private UIElement Element(string name, params Type[] kinds)
        {
            UIElement found = this.Element(name);
            if (!kinds.Any(k => k.IsInstanceOfType(found)))
            {
                throw new ArgumentException(name + " is a " + found.GetType().Name + ", not a " + string.Join(" or ", kinds.Select(k => k.Name)));
            }
            return found;
        }

        public T Get<T>(string name) where T : class
        {
            return this.Element(name) as T;
        }

        private object AppBarItem(string text)
        {
            IApplicationBar bar = this.Page.ApplicationBar;
            if (bar == null)
            {
                throw new ArgumentException("the page has no application bar");
            }
            foreach (object b in bar.Buttons)
            {
                if (((IApplicationBarIconButton)b).Text == text)
                {
                    return b;
                }
            }
            foreach (object m in bar.MenuItems)
            {
                if (((IApplicationBarMenuItem)m).Text == text)
                {
                    return m;
                }
            }
            throw new ArgumentException("no application-bar item " + text);
        }

        public static IList Items(UIElement element)
        {
            ItemsControl ic = element as ItemsControl;
            if (ic != null)
            {
                return ic.ItemsSource != null ? ic.ItemsSource.Cast<object>().ToList() : ic.Items.Cast<object>().ToList();
            }
            ListPicker lp = element as ListPicker;
            if (lp != null)
            {
                return lp.ItemsSource != null ? lp.ItemsSource.Cast<object>().ToList() : lp.Items.Cast<object>().ToList();
            }
            LongListSelector lls = element as LongListSelector;
            if (lls != null)
            {
                List<object> all = new List<object>();
                foreach (object g in lls.ItemsSource ?? new object[0])
                {
                    IEnumerable group = g as IEnumerable;
                    if (group != null && !(g is string))
                    {
                        all.AddRange(group.Cast<object>());
                    }
                    else
                    {
                        all.Add(g);
                    }
                }
                return all;
            }
            Panel panel = element as Panel;
            if (panel != null)
            {
                return panel.Children.Cast<object>().ToList();
            }
            // A user control of a row of parts (DPStarLevel's stars): its panel's children.
            UserControl uc = element as UserControl;
            if (uc != null && uc.Content is Panel)
            {
                return Items((UIElement)uc.Content);
            }
            throw new ArgumentException("not a list: " + element.GetType().Name);
        }

        public static IEnumerable<UIElement> Descendants(object root)
        {
            foreach (object child in Children(root))
            {
                UIElement e = child as UIElement;
                if (e == null)
                {
                    continue;
                }
                yield return e;
                foreach (UIElement d in Descendants(e))
                {
                    yield return d;
                }
            }
        }

        private static IEnumerable<object> Children(object e)
        {
            Control c = e as Control;
            if (c != null && c.TemplateRoot != null)
            {
                yield return c.TemplateRoot;
            }
            Panel p = e as Panel;
            if (p != null)
            {
                foreach (UIElement child in p.Children)
                {
                    yield return child;
                }
            }
            ContentControl cc = e as ContentControl;
            if (cc != null && cc.Content is UIElement)
            {
                yield return cc.Content;
            }
            UserControl uc = e as UserControl;
            if (uc != null && uc.Content != null)
            {
                yield return uc.Content;
            }
            Border b = e as Border;
            if (b != null && b.Child != null)
            {
                yield return b.Child;
            }
            ItemsControl ic = e as ItemsControl;
            if (ic != null && ic.ItemsSource == null)
            {
                foreach (object item in ic.Items)
                {
                    if (item is UIElement)
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// The page as the phone shows it: each named element with its text or value, hidden
        /// ones marked, list items, and the application bar.
        /// </summary>
        public string Print()
        {
            StringBuilder sb = new StringBuilder();
            if (this.Exited)
            {
                return "(the app has exited)\n";
            }
            if (this.InBackground)
            {
                return "(the app is in the background)\n";
            }
            sb.AppendLine("== " + this.Frame.Source + "  (" + this.Page.GetType().Name + ")");
            foreach (FieldInfo f in this.Page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                UIElement e = f.GetValue(this.Page) as UIElement;
                if (e == null || !IsShown(e))
                {
                    continue;
                }
                string text = Describe(e);
                if (text != null)
                {
                    sb.AppendLine(f.Name + " [" + e.GetType().Name + "] " + text);
                }
            }
            IApplicationBar bar = this.Page.ApplicationBar;
            if (bar != null && bar.IsVisible)
            {
                foreach (object b in bar.Buttons)
                {
                    sb.AppendLine("appbar button: " + ((IApplicationBarIconButton)b).Text + (((IApplicationBarIconButton)b).IsEnabled ? string.Empty : " (disabled)"));
                }
                foreach (object m in bar.MenuItems)
                {
                    sb.AppendLine("appbar menu: " + ((IApplicationBarMenuItem)m).Text);
                }
            }
            return sb.ToString();
        }

        private bool IsShown(UIElement e)
        {
            for (object o = e; o is FrameworkElement; o = ((FrameworkElement)o).Parent)
            {
                if (((UIElement)o).Visibility == Visibility.Collapsed)
                {
                    return false;
                }
                if (o == this.Page)
                {
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// What a person sees of one element; null for plain containers.
        /// </summary>
        public static string Describe(UIElement e)
        {
            TextBlock tb = e as TextBlock;
            if (tb != null)
            {
                return Quote(TextOf(tb));
            }
            PasswordBox pb = e as PasswordBox;
            if (pb != null)
            {
                return Quote(new string('*', (pb.Password ?? string.Empty).Length));
            }
            TextBox tx = e as TextBox;
            if (tx != null)
            {
                return Quote(tx.Text);
            }
            ToggleSwitch ts = e as ToggleSwitch;
            if (ts != null)
            {
                return ts.IsChecked == true ? "on" : "off";
            }
            ToggleButton tg = e as ToggleButton;
            if (tg != null)
            {
                return Quote(ContentText(tg.Content)) + (tg.IsChecked == true ? " checked" : " unchecked");
            }
            Image img = e as Image;
            if (img != null)
            {
                BitmapImage bi = img.Source as BitmapImage;
                return bi != null && bi.UriSource != null ? "image " + bi.UriSource.OriginalString : null;
            }
            if (e is ItemsControl || e is ListPicker || e is LongListSelector)
            {
                IList items = Items(e);
                StringBuilder sb = new StringBuilder();
                sb.Append(items.Count + " items");
                LongListSelector lls = e as LongListSelector;
                if (lls != null && lls.ItemsSource != null)
                {
                    // Groups show their title above their items; the index counts items only.
                    int n = 0;
                    foreach (object g in lls.ItemsSource)
                    {
                        sb.Append("\n  " + ItemText(g));
                        foreach (object item in (IEnumerable)g)
                        {
                            sb.Append("\n    " + n++ + ": " + ItemText(item));
                        }
                    }
                    return sb.ToString();
                }
                Selector s = e as Selector;
                if (s != null && s.SelectedIndex >= 0)
                {
                    sb.Append(", selected " + s.SelectedIndex);
                }
                ListPicker lp = e as ListPicker;
                if (lp != null && lp.SelectedIndex >= 0)
                {
                    sb.Append(", selected " + lp.SelectedIndex);
                }
                for (int i = 0; i < items.Count; i++)
                {
                    sb.Append("\n    " + i + ": " + ItemText(items[i]));
                }
                return sb.ToString();
            }
            ContentControl cc = e as ContentControl;
            if (cc != null && !(cc.Content is UIElement) && cc.Content != null)
            {
                return Quote(ContentText(cc.Content));
            }
            WrapPanel wp = e as WrapPanel;
            if (wp != null)
            {
                // Tiles the page adds in code (dishes, photos, badges) show as list items.
                StringBuilder sb = new StringBuilder(wp.Children.Count + " items");
                for (int i = 0; i < wp.Children.Count; i++)
                {
                    sb.Append("\n    " + i + ": " + ItemText(wp.Children[i]));
                }
                return sb.ToString();
            }
            if (e is UserControl)
            {
                string inner = string.Join(" | ", Descendants(e).Select(d => d is ItemsControl ? null : Describe(d)).Where(t => t != null && t != "\"\""));
                // A control that draws its value (DPProgressBar's fill) shows it by its own properties.
                return inner.Length > 0 ? inner : NullIfEmpty(ValuesOf(e, BindingFlags.DeclaredOnly));
            }
            WebBrowser wb = e as WebBrowser;
            if (wb != null)
            {
                return wb.Source == null ? null : "page " + wb.Source + "\n    " + PageText(wb.SaveToString());
            }
            Nokia.Maps.Map map = e as Nokia.Maps.Map;
            if (map != null)
            {
                StringBuilder sb = new StringBuilder("centre " + Coordinate(map.Center) + ", zoom " + map.ZoomLevel);
                foreach (Nokia.Maps.MapLayer layer in map.Layers)
                {
                    foreach (Nokia.Maps.MapIcon icon in layer.Children)
                    {
                        sb.Append("\n    icon " + (icon.Source == null ? string.Empty : icon.Source.OriginalString) + " at " + Coordinate(icon.Coordinate));
                    }
                }
                return sb.ToString();
            }
            return null;
        }

        private static string Coordinate(System.Device.Location.GeoCoordinate c)
        {
            return c == null ? "-" : c.Latitude.ToString(CultureInfo.InvariantCulture) + "," + c.Longitude.ToString(CultureInfo.InvariantCulture);
        }

        private static string TextOf(TextBlock tb)
        {
            if (tb.Inlines != null && tb.Inlines.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (Inline i in tb.Inlines)
                {
                    Run r = i as Run;
                    sb.Append(r != null ? r.Text : "\n");
                }
                return sb.ToString();
            }
            return tb.Text;
        }

        private static string ContentText(object content)
        {
            return content == null ? string.Empty : content.ToString();
        }

        private static string Quote(string s)
        {
            return "\"" + (s ?? string.Empty).Replace("\n", "\\n") + "\"";
        }

        /// <summary>
        /// A list item: an element as it is described, a data object by its filled-in text
        /// members.
        /// </summary>
        public static string ItemText(object item)
        {
            if (item == null)
            {
                return "(null)";
            }
            HeaderedItem header = HeaderedItem.Of(item);
            if (header != null)
            {
                return "[" + header.Header + "]";
            }
            if (item is UIElement)
            {
                UIElement ue = (UIElement)item;
                string own = Describe(ue);
                if (own != null)
                {
                    return own;
                }
                return string.Join(" | ", Descendants(ue).Select(d => d is ItemsControl ? null : Describe(d)).Where(t => t != null && t != "\"\""));
            }
            if (item is string || item.GetType().IsPrimitive)
            {
                return item.ToString();
            }
            IEnumerable group = item as IEnumerable;
            if (group != null)
            {
                PropertyInfo title = item.GetType().GetProperty("GroupTitle");
                return "[" + (title != null ? title.GetValue(item) : item.GetType().Name) + "]";
            }
            return ValuesOf(item, BindingFlags.Default);
        }

        /// <summary>
        /// An object's filled-in public text and number properties ("Name=..., Price=...").
        /// </summary>
        private static string ValuesOf(object item, BindingFlags only)
        {
            List<string> parts = new List<string>();
            foreach (PropertyInfo p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | only))
            {
                if (p.GetIndexParameters().Length > 0 || !p.CanRead || (p.PropertyType != typeof(string) && !p.PropertyType.IsPrimitive && p.PropertyType != typeof(decimal)))
                {
                    continue;
                }
                object v = p.GetValue(item);
                if (v == null || v is bool || (v is string && ((string)v).Length == 0) || v.ToString() == "0")
                {
                    continue;
                }
                string s = v.ToString();
                parts.Add(p.Name + "=" + (s.Length > 40 ? s.Substring(0, 40) + "…" : s));
            }
            return string.Join(", ", parts);
        }

        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// The words of a web page as the browser shows them: scripts, styles and markup left out.
        /// </summary>
        private static string PageText(string html)
        {
            string text = System.Text.RegularExpressions.Regex.Replace(html ?? string.Empty, @"<(script|style)\b.*?</\1\s*>|<[^>]*>", " ", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return System.Text.RegularExpressions.Regex.Replace(WebUtility.HtmlDecode(text), @"\s+", " ").Trim();
        }

        /// <summary>
        /// A pivot or panorama item shows as its header.
        /// </summary>
        private class HeaderedItem
        {
            public object Header;

            public static HeaderedItem Of(object item)
            {
                if (item is PivotItem)
                {
                    return new HeaderedItem { Header = ((PivotItem)item).Header };
                }
                if (item is PanoramaItem)
                {
                    return new HeaderedItem { Header = ((PanoramaItem)item).Header };
                }
                return null;
            }
        }

        #endregion
    }
}
