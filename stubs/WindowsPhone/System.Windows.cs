// Stand-in for the Windows Phone platform: System.Windows core types (plain objects, no layout or drawing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Xaml;

namespace System.Windows
{
    public class DependencyProperty
    {
        private static readonly Dictionary<string, DependencyProperty> byOwner = new Dictionary<string, DependencyProperty>();

        public string Name { get; private set; }

        public Type PropertyType { get; private set; }

        public Type OwnerType { get; private set; }

        public object DefaultValue { get; private set; }

        // true for stand-in properties whose value lives in the CLR property of the same name
        internal bool ClrBacked { get; private set; }

        private DependencyProperty(string name, Type propertyType, Type ownerType, object defaultValue, bool clrBacked)
        {
            this.Name = name;
            this.PropertyType = propertyType;
            this.OwnerType = ownerType;
            this.DefaultValue = defaultValue;
            this.ClrBacked = clrBacked;
        }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            object def = typeMetadata != null ? typeMetadata.DefaultValue : null;
            if (def == null && propertyType.IsValueType)
            {
                def = Activator.CreateInstance(propertyType);
            }
            return new DependencyProperty(name, propertyType, ownerType, def, false);
        }

        internal static DependencyProperty Clr(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty(name, propertyType, ownerType, null, true);
        }

        // The property a Setter names (e.g. "Padding" on a Button style): backed by the CLR property.
        internal static DependencyProperty FromName(Type ownerType, string name)
        {
            PropertyInfo pi = XamlLoader.FindProperty(ownerType ?? typeof(FrameworkElement), name);
            if (pi == null)
            {
                return null;
            }
            string key = pi.DeclaringType.FullName + "." + name;
            lock (byOwner)
            {
                DependencyProperty dp;
                if (!byOwner.TryGetValue(key, out dp))
                {
                    dp = new DependencyProperty(name, pi.PropertyType, pi.DeclaringType, null, true);
                    byOwner[key] = dp;
                }
                return dp;
            }
        }
    }

    /// <summary>
    /// This stub holds only a default value, so no change callback is ever run. The platform's
    /// PropertyMetadata can also carry a PropertyChangedCallback.
    /// </summary>
    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue)
        {
            this.DefaultValue = defaultValue;
        }

        public object DefaultValue { get; private set; }
    }

    public sealed class PropertyPath : DependencyObject
    {
        public PropertyPath(object parameter)
        {
            this.Parameter = parameter;
        }

        public object Parameter { get; private set; }
    }

    public class DependencyObject
    {
        private Dictionary<DependencyProperty, object> values;

        // One UI dispatcher for the whole app.
        public Dispatcher Dispatcher
        {
            get { return Dispatcher.Current; }
        }

        public object GetValue(DependencyProperty dp)
        {
            if (dp.ClrBacked && dp.OwnerType.IsInstanceOfType(this))
            {
                PropertyInfo pi = XamlLoader.FindProperty(this.GetType(), dp.Name);
                if (pi != null && pi.CanRead)
                {
                    return pi.GetValue(this, null);
                }
            }
            object v;
            if (this.values != null && this.values.TryGetValue(dp, out v))
            {
                return v;
            }
            return dp.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            if (dp.ClrBacked && dp.OwnerType.IsInstanceOfType(this))
            {
                PropertyInfo pi = XamlLoader.FindProperty(this.GetType(), dp.Name);
                if (pi != null && pi.CanWrite)
                {
                    object v = XamlLoader.ConvertValue(value, pi.PropertyType);
                    if (v == XamlLoader.Fail)
                    {
                        throw new ArgumentException("Value does not fit " + dp.Name);
                    }
                    pi.SetValue(this, v, null);
                    return;
                }
            }
            // A registered (not CLR-backed) property keeps whatever value is passed, with no type
            // check and no change notification. The platform throws when the value is not of the
            // property's type.
            if (this.values == null)
            {
                this.values = new Dictionary<DependencyProperty, object>();
            }
            this.values[dp] = value;
        }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    /// <summary>
    /// In this stub it has no OriginalSource. The platform's RoutedEventArgs carries the element
    /// that raised the event.
    /// </summary>
    public class RoutedEventArgs : EventArgs
    {
    }

    public enum Visibility
    {
        Visible = 0,
        Collapsed = 1
    }

    public enum HorizontalAlignment
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    public enum VerticalAlignment
    {
        Top = 0,
        Center = 1,
        Bottom = 2
    }

    /// <summary>
    /// Only Wrap exists. The platform also has NoWrap (1), which is the default for a TextBlock.
    /// </summary>
    public enum TextWrapping
    {
        Wrap = 2
    }

    public struct Thickness
    {
        public Thickness(double uniformLength)
            : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }
    }

    public enum GridUnitType
    {
        Auto = 0,
        Pixel = 1,
        Star = 2
    }

    public struct GridLength
    {
        public GridLength(double pixels)
            : this(pixels, GridUnitType.Pixel)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            this.Value = value;
            this.GridUnitType = type;
        }

        public double Value { get; private set; }

        public GridUnitType GridUnitType { get; private set; }

        public static GridLength Auto
        {
            get { return new GridLength(1, GridUnitType.Auto); }
        }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty IsHitTestVisibleProperty = DependencyProperty.Clr("IsHitTestVisible", typeof(bool), typeof(UIElement));

        public UIElement()
        {
            this.IsHitTestVisible = true;
            }

        public Visibility Visibility { get; set; }

        public bool IsHitTestVisible { get; set; }

        public Projection Projection { get; set; }

        public event EventHandler<System.Windows.Input.GestureEventArgs> Tap;

        public event EventHandler<System.Windows.Input.KeyEventArgs> KeyDown;

        public event RoutedEventHandler GotFocus;

        public event RoutedEventHandler LostFocus;

        public event EventHandler<System.Windows.Input.ManipulationCompletedEventArgs> ManipulationCompleted;

        public event EventHandler<System.Windows.Input.MouseEventArgs> MouseEnter;

        public event EventHandler<System.Windows.Input.MouseEventArgs> MouseLeave;

        public event EventHandler<System.Windows.Input.MouseButtonEventArgs> MouseLeftButtonDown;

        public event EventHandler<System.Windows.Input.MouseButtonEventArgs> MouseLeftButtonUp;

        #region raise helpers (used by System.Windows.Input.PhoneInput)

        /// <summary>
        /// These helpers call only this element's own handlers. On the platform, Tap, KeyDown,
        /// GotFocus, LostFocus and the mouse button events are routed and bubble up to parent
        /// elements, which never happens here. MouseEnter, MouseLeave and the mouse button events
        /// have no raise helper, so nothing in this stub raises them.
        /// </summary>
        internal void RaiseTap()
        {
            if (this.Tap != null)
            {
                this.Tap(this, new System.Windows.Input.GestureEventArgs());
            }
        }

        internal void RaiseKeyDown(System.Windows.Input.Key key)
        {
            if (this.KeyDown != null)
            {
                this.KeyDown(this, new System.Windows.Input.KeyEventArgs(key));
            }
        }

        internal void RaiseGotFocus()
        {
            if (this.GotFocus != null)
            {
                this.GotFocus(this, new RoutedEventArgs());
            }
        }

        internal void RaiseLostFocus()
        {
            if (this.LostFocus != null)
            {
                this.LostFocus(this, new RoutedEventArgs());
            }
        }

        internal void RaiseManipulationCompleted()
        {
            if (this.ManipulationCompleted != null)
            {
                this.ManipulationCompleted(this, new System.Windows.Input.ManipulationCompletedEventArgs());
            }
        }

        #endregion
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool dataContextSet;
        private object content;
        private Style style;
        internal Dictionary<string, object> nameScope;
        internal List<XamlBinding> bindings;

        public FrameworkElement()
        {
            this.Width = double.NaN;
            this.Height = double.NaN;
                }

        public event RoutedEventHandler Loaded;

        public string Name { get; set; }

        public object Tag { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double MinHeight { get; set; }

        public Thickness Margin { get; set; }

        /// <summary>
        /// This defaults to Left (0), because this stub's enum has no Stretch. The platform's
        /// default is Stretch. VerticalAlignment likewise defaults to Top here rather than Stretch.
        /// </summary>
        public HorizontalAlignment HorizontalAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        // The logical parent: set when the element is added to a panel, content, items, border or template.
        public DependencyObject Parent { get; internal set; }

        private ResourceDictionary resources;

        public ResourceDictionary Resources
        {
            get
            {
                if (this.resources == null)
                {
                    this.resources = new ResourceDictionary();
                }
                return this.resources;
            }
        }

        internal bool HasResources
        {
            get { return this.resources != null; }
        }

        public Style Style
        {
            get
            {
                return this.style;
            }
            set
            {
                this.style = value;
                if (value != null)
                {
                    value.ApplyTo(this);
                }
            }
        }

        public object DataContext
        {
            get
            {
                if (this.dataContextSet)
                {
                    return this.dataContext;
                }
                FrameworkElement p = this.Parent as FrameworkElement;
                return p != null ? p.DataContext : null;
            }
            set
            {
                this.dataContext = value;
                this.dataContextSet = true;
                this.OnDataContextChanged();
            }
        }

        // Re-applies the {Binding}s of this element and of its logical descendants.
        internal void OnDataContextChanged()
        {
            if (this.bindings != null)
            {
                foreach (XamlBinding b in this.bindings.ToArray())
                {
                    b.Apply();
                }
            }
            foreach (FrameworkElement child in this.LogicalChildren())
            {
                if (child != null && !child.dataContextSet)
                {
                    child.OnDataContextChanged();
                }
            }
        }

        // The one child of an element that holds one (a UserControl's or ContentControl's Content, a Border's Child).
        internal object OneChild
        {
            get
            {
                return this.content;
            }
            set
            {
                this.content = value;
                this.AdoptChild(value);
            }
        }

        internal virtual IEnumerable<FrameworkElement> LogicalChildren()
        {
            if (this.content is FrameworkElement)
            {
                yield return (FrameworkElement)this.content;
            }
        }

        internal void AdoptChild(object child)
        {
            FrameworkElement fe = child as FrameworkElement;
            if (fe != null)
            {
                fe.Parent = this;
                fe.OnDataContextChanged();
            }
        }

        public object FindName(string name)
        {
            DependencyObject cur = this;
            while (cur != null)
            {
                FrameworkElement fe = cur as FrameworkElement;
                if (fe == null)
                {
                    break;
                }
                if (fe.nameScope != null)
                {
                    object found;
                    return fe.nameScope.TryGetValue(name, out found) ? found : null;
                }
                cur = fe.Parent;
            }
            return null;
        }

        internal virtual void OnLoadedCore()
        {
        }

        internal void RaiseLoaded()
        {
            this.OnLoadedCore();
            if (this.Loaded != null)
            {
                this.Loaded(this, new RoutedEventArgs());
            }
        }
    }

    public class ResourceDictionary : DependencyObject, IEnumerable
    {
        private readonly Dictionary<object, object> items = new Dictionary<object, object>();

        public object this[object key]
        {
            get
            {
                object v;
                return this.items.TryGetValue(key, out v) ? v : null;
            }
            set
            {
                this.items[key] = value;
            }
        }

        internal bool TryGet(object key, out object value)
        {
            return this.items.TryGetValue(key, out value);
        }

        public IEnumerator GetEnumerator()
        {
            return this.items.GetEnumerator();
        }
    }

    public sealed class Setter : DependencyObject
    {
        public Setter(DependencyProperty property, object value)
        {
            this.Property = property;
            this.Value = value;
        }

        public DependencyProperty Property { get; set; }

        public object Value { get; set; }
    }

    public sealed class Style : DependencyObject
    {
        private readonly List<Setter> setters = new List<Setter>();

        public Style()
        {
        }

        public Style(Type targetType)
        {
            this.TargetType = targetType;
        }

        public Type TargetType { get; set; }

        internal List<Setter> Setters
        {
            get { return this.setters; }
        }

        /// <summary>
        /// TargetType is never checked. A setter is skipped without a word when its property is
        /// missing or read-only, or when its value converts to null for a value-type property. The
        /// platform throws when a style's TargetType does not match the element.
        /// </summary>
        internal void ApplyTo(FrameworkElement element)
        {
            foreach (Setter s in this.setters)
            {
                PropertyInfo pi = XamlLoader.FindProperty(element.GetType(), s.Property.Name);
                if (pi == null || !pi.CanWrite)
                {
                    continue;
                }
                object v = XamlLoader.ConvertValue(s.Value, pi.PropertyType);
                if (v != null || !pi.PropertyType.IsValueType)
                {
                    try
                    {
                        pi.SetValue(element, v, null);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
        }
    }

    public abstract class FrameworkTemplate : DependencyObject
    {
        // The XAML of the template, kept by the loader. DataTemplates are never expanded.
        internal System.Xml.Linq.XElement Xaml { get; set; }

        internal XamlContext Context { get; set; }
    }

    public class DataTemplate : FrameworkTemplate
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            this.ExceptionObject = ex;
            this.Handled = handled;
        }

        public Exception ExceptionObject { get; set; }

        public bool Handled { get; set; }
    }

    public class Application
    {
        private static Application current;
        private readonly ResourceDictionary resources = new ResourceDictionary();
        private readonly List<object> lifetimeObjects = new List<object>();
        private readonly SilverlightHost host = new SilverlightHost();

        public Application()
        {
            current = this;
        }

        public static Application Current
        {
            get { return current; }
        }

        public ResourceDictionary Resources
        {
            get { return this.resources; }
        }

        public IList ApplicationLifetimeObjects
        {
            get { return this.lifetimeObjects; }
        }

        public SilverlightHost Host
        {
            get { return this.host; }
        }

        public UIElement RootVisual { get; set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }

        // Runs an action the way the phone runs app code: an exception goes to
        // Application.UnhandledException; when no handler sets Handled the exception is rethrown
        // to the caller (the host), which then treats the app as terminated.
        public static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Application app = current;
                ApplicationUnhandledExceptionEventArgs e = new ApplicationUnhandledExceptionEventArgs(ex, false);
                if (app != null && app.UnhandledException != null)
                {
                    try
                    {
                        app.UnhandledException(app, e);
                    }
                    catch (Exception inner)
                    {
                        Console.Error.WriteLine("UnhandledException handler threw: " + inner.Message);
                    }
                }
                if (!e.Handled)
                {
                    ExceptionDispatchInfo.Capture(ex).Throw();
                }
            }
        }
    }

    public class Deployment : DependencyObject
    {
        private static readonly Deployment current = new Deployment();

        public static Deployment Current
        {
            get { return current; }
        }
    }

    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1
    }

    public enum MessageBoxResult
    {
        OK = 1,
        Cancel = 2
    }

    // MessageBox: prints "MessageBox: <caption>: <text>" and answers from the queue the host fills
    // (MessageBox.Answers; OK when empty). Every text shown is kept in MessageBox.Log.
    public static class MessageBox
    {
        private static readonly Queue<MessageBoxResult> answers = new Queue<MessageBoxResult>();
        private static readonly List<string> log = new List<string>();

        public static Queue<MessageBoxResult> Answers
        {
            get { return answers; }
        }

        public static List<string> Log
        {
            get { return log; }
        }

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            MessageBoxResult result = MessageBoxResult.OK;
            lock (answers)
            {
                log.Add(messageBoxText);
                // an OK-only box can only answer OK, so it leaves the queued answers alone
                if (button != MessageBoxButton.OK && answers.Count > 0)
                {
                    result = answers.Dequeue();
                }
            }
            Console.WriteLine("MessageBox: " + caption + ": " + messageBoxText);
            return result;
        }
    }
}
