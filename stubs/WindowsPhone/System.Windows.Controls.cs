// Stand-in for the Windows Phone platform: System.Windows.Controls and .Primitives (plain objects, no layout or drawing).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace System.Windows.Controls
{
    public enum Orientation
    {
        Vertical = 0,
        Horizontal = 1
    }

    // A collection whose items get the owner as logical parent.
    public class ParentedCollection<T> : Collection<T>
    {
        private readonly FrameworkElement owner;

        internal ParentedCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            if (this.owner != null)
            {
                this.owner.AdoptChild(item);
            }
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            if (this.owner != null)
            {
                this.owner.AdoptChild(item);
            }
        }
    }

    public sealed class UIElementCollection : ParentedCollection<UIElement>
    {
        internal UIElementCollection(FrameworkElement owner)
            : base(owner)
        {
        }
    }

    public class Control : FrameworkElement
    {
        private static Control focused;
        private ControlTemplate template;

        public Control()
        {
            this.IsEnabled = true;
                this.FontSize = 20;
        }

        public Brush Background { get; set; }

        public Thickness BorderThickness { get; set; }

        public FontFamily FontFamily { get; set; }

        public double FontSize { get; set; }

        public Brush Foreground { get; set; }

        public Thickness Padding { get; set; }

        public HorizontalAlignment HorizontalContentAlignment { get; set; }

        public bool IsEnabled { get; set; }

        // The control that has focus (moved by Focus()).
        public static Control FocusedControl
        {
            get { return focused; }
        }

        public ControlTemplate Template
        {
            get
            {
                return this.template;
            }
            set
            {
                this.template = value;
                this.TemplateRoot = value != null ? value.Build(this) : null;
                if (this.TemplateRoot != null)
                {
                    this.TemplateRoot.Parent = this;
                    this.TemplateRoot.OnDataContextChanged();
                }
            }
        }

        // The element tree built once from an inline ControlTemplate (e.g. a ListBox's ScrollViewer).
        public FrameworkElement TemplateRoot { get; private set; }

        // Finds a named element inside the built template.
        public object FindTemplateChild(string name)
        {
            return this.Template != null ? this.Template.FindName(name) : null;
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            if (this.TemplateRoot != null)
            {
                yield return this.TemplateRoot;
            }
        }

        public bool Focus()
        {
            if (focused == this)
            {
                return true;
            }
            Control old = focused;
            focused = this;
            if (old != null)
            {
                old.RaiseLostFocus();
            }
            this.RaiseGotFocus();
            return true;
        }
    }

    public sealed class ControlTemplate : FrameworkTemplate
    {
        internal Dictionary<string, object> names;

        public Type TargetType { get; set; }

        internal FrameworkElement Build(Control owner)
        {
            if (this.Xaml == null)
            {
                return null;
            }
            return System.Windows.Xaml.XamlLoader.BuildTemplate(this, owner);
        }

        internal object FindName(string name)
        {
            object o;
            return this.names != null && this.names.TryGetValue(name, out o) ? o : null;
        }
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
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

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            foreach (FrameworkElement fe in base.LogicalChildren())
            {
                yield return fe;
            }
            if (this.content is FrameworkElement)
            {
                yield return (FrameworkElement)this.content;
            }
        }
    }

    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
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

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            if (this.content is FrameworkElement)
            {
                yield return (FrameworkElement)this.content;
            }
        }
    }

    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        public string Title { get; set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }

        internal void CallNavigatedTo(NavigationEventArgs e)
        {
            this.OnNavigatedTo(e);
        }

        internal void CallNavigatedFrom(NavigationEventArgs e)
        {
            this.OnNavigatedFrom(e);
        }

        internal void CallNavigatingFrom(NavigatingCancelEventArgs e)
        {
            this.OnNavigatingFrom(e);
        }
    }

    public class Panel : FrameworkElement
    {
        private readonly UIElementCollection children;

        public Panel()
        {
            this.children = new UIElementCollection(this);
        }

        public Brush Background { get; set; }

        public UIElementCollection Children
        {
            get { return this.children; }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            foreach (UIElement e in this.children)
            {
                if (e is FrameworkElement)
                {
                    yield return (FrameworkElement)e;
                }
            }
        }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);

        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);

        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        private readonly RowDefinitionCollection rowDefinitions = new RowDefinitionCollection();
        private readonly ColumnDefinitionCollection columnDefinitions = new ColumnDefinitionCollection();

        public RowDefinitionCollection RowDefinitions
        {
            get { return this.rowDefinitions; }
        }

        public ColumnDefinitionCollection ColumnDefinitions
        {
            get { return this.columnDefinitions; }
        }

        public static int GetRow(FrameworkElement element)
        {
            return (int)element.GetValue(RowProperty);
        }

        public static void SetRow(FrameworkElement element, int value)
        {
            element.SetValue(RowProperty, value);
        }

        public static int GetColumn(FrameworkElement element)
        {
            return (int)element.GetValue(ColumnProperty);
        }

        public static void SetColumn(FrameworkElement element, int value)
        {
            element.SetValue(ColumnProperty, value);
        }

        public static void SetRowSpan(FrameworkElement element, int value)
        {
            element.SetValue(RowSpanProperty, value);
        }

        public static void SetColumnSpan(FrameworkElement element, int value)
        {
            element.SetValue(ColumnSpanProperty, value);
        }
    }

    public class RowDefinition : DependencyObject
    {
        public RowDefinition()
        {
            this.Height = new GridLength(1, GridUnitType.Star);
        }

        public GridLength Height { get; set; }
    }

    public class ColumnDefinition : DependencyObject
    {
        public ColumnDefinition()
        {
            this.Width = new GridLength(1, GridUnitType.Star);
        }

        public GridLength Width { get; set; }
    }

    public sealed class RowDefinitionCollection : Collection<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : Collection<ColumnDefinition>
    {
    }

    public class Border : FrameworkElement
    {
        private UIElement child;

        public Brush Background { get; set; }

        public Brush BorderBrush { get; set; }

        public Thickness BorderThickness { get; set; }

        public CornerRadius CornerRadius { get; set; }

        public Thickness Padding { get; set; }

        public UIElement Child
        {
            get
            {
                return this.child;
            }
            set
            {
                this.child = value;
                this.AdoptChild(value);
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            if (this.child is FrameworkElement)
            {
                yield return (FrameworkElement)this.child;
            }
        }
    }

    public class TextBlock : FrameworkElement
    {
        private readonly InlineCollection inlines = new InlineCollection();

        public TextBlock()
        {
            this.FontSize = 20;
        }

        // As on the phone, Text is the inlines' text: setting it replaces them with one Run.
        public string Text
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (Inline i in this.inlines)
                {
                    if (i is Run)
                    {
                        sb.Append(((Run)i).Text);
                    }
                    else if (i is LineBreak)
                    {
                        sb.Append('\n');
                    }
                }
                return sb.ToString();
            }
            set
            {
                this.inlines.Clear();
                if (!string.IsNullOrEmpty(value))
                {
                    this.inlines.Add(new Run { Text = value });
                }
            }
        }

        public InlineCollection Inlines
        {
            get { return this.inlines; }
        }

        public double FontSize { get; set; }

        public FontFamily FontFamily { get; set; }

        public Brush Foreground { get; set; }

        public TextWrapping TextWrapping { get; set; }

        public Thickness Padding { get; set; }

        public double LineHeight { get; set; }
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        private string text = string.Empty;

        public event TextChangedEventHandler TextChanged;

        // Setting Text (from code or from the host) raises TextChanged when it changes.
        public string Text
        {
            get
            {
                return this.text;
            }
            set
            {
                string v = value ?? string.Empty;
                if (v == this.text)
                {
                    return;
                }
                this.text = v;
                if (this.TextChanged != null)
                {
                    this.TextChanged(this, new TextChangedEventArgs { OriginalSource = this });
                }
            }
        }

        public bool AcceptsReturn { get; set; }

        public bool IsReadOnly { get; set; }

        public TextWrapping TextWrapping { get; set; }

        public InputScope InputScope { get; set; }
    }

    public sealed class PasswordBox : Control
    {
        private string password = string.Empty;

        public string Password
        {
            get
            {
                return this.password;
            }
            set
            {
                this.password = value ?? string.Empty;
            }
        }
    }

    public sealed class Image : FrameworkElement
    {
        public event EventHandler<RoutedEventArgs> ImageOpened;

        public ImageSource Source { get; set; }

        public Stretch Stretch { get; set; }

        // For the host: raises ImageOpened (no image is ever decoded here).
        public void RaiseImageOpened()
        {
            if (this.ImageOpened != null)
            {
                this.ImageOpened(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
    }

    public class CheckBox : ToggleButton
    {
    }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        // Checking a radio button unchecks the others of its group: under the same parent, or,
        // with a GroupName, anywhere under the same root (the page).
        internal override void OnToggle()
        {
            if (this.IsChecked == true)
            {
                return;
            }
            this.IsChecked = true;
        }

        internal override void OnCheckedChanged()
        {
            if (this.IsChecked != true)
            {
                return;
            }
            FrameworkElement scope = this.Parent as Panel;
            if (scope == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(this.GroupName))
            {
                while (scope.Parent is FrameworkElement)
                {
                    scope = (FrameworkElement)scope.Parent;
                }
            }
            this.UncheckGroup(scope, scope != this.Parent);
        }

        private void UncheckGroup(FrameworkElement parent, bool deep)
        {
            foreach (FrameworkElement e in parent.LogicalChildren())
            {
                RadioButton rb = e as RadioButton;
                if (rb != null && rb != this && rb.GroupName == this.GroupName && rb.IsChecked == true)
                {
                    rb.IsChecked = false;
                }
                if (deep)
                {
                    this.UncheckGroup(e, true);
                }
            }
        }
    }

    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public class ScrollViewer : ContentControl
    {
        public double VerticalOffset { get; set; }

        public double ScrollableHeight { get; set; }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            this.RemovedItems = removedItems ?? new List<object>();
            this.AddedItems = addedItems ?? new List<object>();
        }

        public IList AddedItems { get; private set; }

        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public sealed class ItemCollection : Collection<object>
    {
        private readonly ItemsControl owner;

        internal ItemCollection(ItemsControl owner)
        {
            this.owner = owner;
        }

        internal bool Refilling { get; set; }

        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            this.owner.AdoptChild(item);
            if (!this.Refilling)
            {
                this.owner.ItemsChanged();
            }
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            if (!this.Refilling)
            {
                this.owner.ItemsChanged();
            }
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            if (!this.Refilling)
            {
                this.owner.ItemsChanged();
            }
        }

        protected override void SetItem(int index, object item)
        {
            base.SetItem(index, item);
            this.owner.AdoptChild(item);
            if (!this.Refilling)
            {
                this.owner.ItemsChanged();
            }
        }
    }

    public sealed class ItemContainerGenerator
    {
        private readonly ItemsControl owner;

        internal ItemContainerGenerator(ItemsControl owner)
        {
            this.owner = owner;
        }

        // Item containers are not generated: an element item is its own container, data gets none.
        public DependencyObject ContainerFromItem(object item)
        {
            return this.owner.Items.Contains(item) ? item as UIElement : null;
        }

        public DependencyObject ContainerFromIndex(int index)
        {
            return index >= 0 && index < this.owner.Items.Count ? this.owner.Items[index] as UIElement : null;
        }
    }

    public class ItemsControl : Control
    {
        private readonly ItemCollection items;
        private IEnumerable itemsSource;

        public ItemsControl()
        {
            this.items = new ItemCollection(this);
            this.ItemContainerGenerator = new ItemContainerGenerator(this);
        }

        // Items: the elements or data items shown; with ItemsSource set they mirror it
        // (ObservableCollection changes included). DataTemplates are not expanded.
        public ItemCollection Items
        {
            get { return this.items; }
        }

        public IEnumerable ItemsSource
        {
            get
            {
                return this.itemsSource;
            }
            set
            {
                INotifyCollectionChanged old = this.itemsSource as INotifyCollectionChanged;
                if (old != null)
                {
                    old.CollectionChanged -= this.SourceCollectionChanged;
                }
                this.itemsSource = value;
                INotifyCollectionChanged ncc = value as INotifyCollectionChanged;
                if (ncc != null)
                {
                    ncc.CollectionChanged += this.SourceCollectionChanged;
                }
                this.Refill();
            }
        }

        public DataTemplate ItemTemplate { get; set; }

        public string DisplayMemberPath { get; set; }

        public ItemContainerGenerator ItemContainerGenerator { get; private set; }

        private void SourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.Refill();
        }

        private void Refill()
        {
            this.items.Refilling = true;
            try
            {
                this.items.Clear();
                if (this.itemsSource != null)
                {
                    foreach (object o in this.itemsSource)
                    {
                        this.items.Add(o);
                    }
                }
            }
            finally
            {
                this.items.Refilling = false;
            }
            this.ItemsChanged();
        }

        internal virtual void ItemsChanged()
        {
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            foreach (FrameworkElement fe in base.LogicalChildren())
            {
                yield return fe;
            }
            foreach (object o in this.items)
            {
                if (o is FrameworkElement)
                {
                    yield return (FrameworkElement)o;
                }
            }
        }
    }

    public sealed class ItemsPresenter : FrameworkElement
    {
    }

    public class ListBox : Selector
    {
        // The last item passed to ScrollIntoView.
        public object ScrolledIntoViewItem { get; private set; }

        public void ScrollIntoView(object item)
        {
            this.ScrolledIntoViewItem = item;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        protected ButtonBase()
        {
            // the theme gives every button its own brush, which pages cast and change
            this.Background = new SolidColorBrush(Colors.Transparent);
        }

        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            if (this.Click != null)
            {
                this.Click(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        // What a tap on the button does before Click (toggle buttons change IsChecked).
        internal virtual void OnToggle()
        {
        }
    }

    public class ToggleButton : ButtonBase
    {
        private bool? isChecked = false;

        public event RoutedEventHandler Checked;

        public event RoutedEventHandler Unchecked;

        public event RoutedEventHandler Indeterminate;

        // Setting IsChecked raises Checked / Unchecked when the value changes.
        public bool? IsChecked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                if (this.isChecked == value)
                {
                    return;
                }
                this.isChecked = value;
                this.OnCheckedChanged();
                RoutedEventArgs e = new RoutedEventArgs { OriginalSource = this };
                if (value == true)
                {
                    if (this.Checked != null)
                    {
                        this.Checked(this, e);
                    }
                }
                else if (value == false)
                {
                    if (this.Unchecked != null)
                    {
                        this.Unchecked(this, e);
                    }
                }
                else if (this.Indeterminate != null)
                {
                    this.Indeterminate(this, e);
                }
            }
        }

        internal virtual void OnCheckedChanged()
        {
        }

        internal override void OnToggle()
        {
            this.IsChecked = this.IsChecked != true;
        }
    }

    public abstract class RangeBase : Control
    {
    }

    public abstract class Selector : ItemsControl
    {
        private object selectedItem;
        private int selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        // Setting SelectedItem / SelectedIndex (from code or the host) raises SelectionChanged.
        public object SelectedItem
        {
            get
            {
                return this.selectedItem;
            }
            set
            {
                int idx = value == null ? -1 : this.Items.IndexOf(value);
                this.Select(idx < 0 ? null : value, idx);
            }
        }

        public int SelectedIndex
        {
            get
            {
                return this.selectedIndex;
            }
            set
            {
                if (value < 0 || value >= this.Items.Count)
                {
                    this.Select(null, -1);
                }
                else
                {
                    this.Select(this.Items[value], value);
                }
            }
        }

        private void Select(object item, int index)
        {
            object old = this.selectedItem;
            this.selectedIndex = index;
            if (object.Equals(old, item))
            {
                this.selectedItem = item;
                return;
            }
            this.selectedItem = item;
            List<object> removed = new List<object>();
            List<object> added = new List<object>();
            if (old != null)
            {
                removed.Add(old);
            }
            if (item != null)
            {
                added.Add(item);
            }
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(this, new SelectionChangedEventArgs(removed, added) { OriginalSource = this });
            }
        }

        internal override void ItemsChanged()
        {
            if (this.selectedItem != null)
            {
                int idx = this.Items.IndexOf(this.selectedItem);
                if (idx < 0)
                {
                    this.Select(null, -1);
                }
                else
                {
                    this.selectedIndex = idx;
                }
            }
        }
    }
}
