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

    // A collection whose items get the owner as logical parent (a panel's Children, an ItemsControl's Items).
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
                this.AdoptChild(this.TemplateRoot);
            }
        }

        // The element tree built once from an inline ControlTemplate (e.g. a ListBox's ScrollViewer).
        public FrameworkElement TemplateRoot { get; private set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren()
        {
            if (this.TemplateRoot != null)
            {
                yield return this.TemplateRoot;
            }
            foreach (FrameworkElement fe in base.LogicalChildren())
            {
                yield return fe;
            }
        }

        /// <summary>
        /// Focus always returns true here, even for a disabled control, unlike Silverlight, where
        /// Focus returns false when the control cannot take focus, as when IsEnabled is false.
        /// </summary>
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
        public Type TargetType { get; set; }

        internal FrameworkElement Build(Control owner)
        {
            if (this.Xaml == null)
            {
                return null;
            }
            return System.Windows.Xaml.XamlLoader.BuildTemplate(this, owner);
        }
    }

    public class ContentControl : Control
    {
        public object Content
        {
            get { return this.OneChild; }
            set { this.OneChild = value; }
        }
    }

    public class UserControl : Control
    {
        public UIElement Content
        {
            get { return (UIElement)this.OneChild; }
            set { this.OneChild = value; }
        }
    }

    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        // protected internal: the frame calls them; the app overrides them as protected.
        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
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
        public static readonly DependencyProperty RowProperty = DependencyProperty.Register("Row", typeof(int), typeof(Grid), null);

        public static readonly DependencyProperty ColumnProperty = DependencyProperty.Register("Column", typeof(int), typeof(Grid), null);

        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.Register("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        private readonly Collection<RowDefinition> rowDefinitions = new Collection<RowDefinition>();
        private readonly Collection<ColumnDefinition> columnDefinitions = new Collection<ColumnDefinition>();

        public Collection<RowDefinition> RowDefinitions
        {
            get { return this.rowDefinitions; }
        }

        public Collection<ColumnDefinition> ColumnDefinitions
        {
            get { return this.columnDefinitions; }
        }

        public static void SetRow(FrameworkElement element, int value)
        {
            element.SetValue(RowProperty, value);
        }

        public static void SetColumn(FrameworkElement element, int value)
        {
            element.SetValue(ColumnProperty, value);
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

    public class Border : FrameworkElement
    {
        public Brush Background { get; set; }

        public UIElement Child
        {
            get { return (UIElement)this.OneChild; }
            set { this.OneChild = value; }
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

        public Brush Foreground { get; set; }

        public TextWrapping TextWrapping { get; set; }
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public class TextBox : Control
    {
        private string text = string.Empty;

        public event EventHandler<TextChangedEventArgs> TextChanged;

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
                    this.TextChanged(this, new TextChangedEventArgs());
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
        /// <summary>
        /// ImageOpened is never raised in this stub, unlike the platform Image, which raises it
        /// once its Source has been loaded.
        /// </summary>
        public event EventHandler<RoutedEventArgs> ImageOpened;

        public ImageSource Source { get; set; }

        public Stretch Stretch { get; set; }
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

    public class ProgressBar : Control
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
        // A change to the given item (null: to no selection).
        internal SelectionChangedEventArgs(object addedItem)
        {
            this.AddedItems = new List<object>();
            if (addedItem != null)
            {
                this.AddedItems.Add(addedItem);
            }
        }

        public IList AddedItems { get; private set; }
    }

    public sealed class ItemCollection : ParentedCollection<object>
    {
        private readonly ItemsControl owner;

        internal ItemCollection(ItemsControl owner)
            : base(owner)
        {
            this.owner = owner;
        }

        internal bool Refilling { get; set; }

        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            this.Changed();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            this.Changed();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            this.Changed();
        }

        protected override void SetItem(int index, object item)
        {
            base.SetItem(index, item);
            this.Changed();
        }

        private void Changed()
        {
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
            // Items stays writable here while ItemsSource is set, unlike Silverlight, which throws
            // InvalidOperationException when Items is changed while ItemsSource is in use.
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
        // No scrolling here.
        public void ScrollIntoView(object item)
        {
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
                this.Click(this, new RoutedEventArgs());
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

    // The selection shared by Selector, the toolkit ListPicker and Pivot / Panorama: setting
    // SelectedItem / SelectedIndex (from code or the host) raises SelectionChanged when the
    // selected item changes; the index follows the item when Items change.
    public abstract class SelectingItemsControl : ItemsControl
    {
        internal object selectedItem;
        internal int selectedIndex = -1;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public object SelectedItem
        {
            get
            {
                return this.selectedItem;
            }
            set
            {
                int idx = value == null ? -1 : this.Items.IndexOf(value);
                if (idx < 0 && value != null && this.RefusesInvalid)
                {
                    throw new InvalidOperationException("SelectedItem must always be set to a valid value.");
                }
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
                bool valid = value >= 0 && value < this.Items.Count;
                if (!valid && value != -1 && this.RefusesInvalid)
                {
                    throw new InvalidOperationException("SelectedIndex must always be set to a valid value.");
                }
                this.Select(valid ? this.Items[value] : null, valid ? value : -1);
            }
        }

        // True for a control that throws on a selection outside its items (the toolkit ListPicker).
        internal virtual bool RefusesInvalid
        {
            get { return false; }
        }

        internal void Select(object item, int index)
        {
            object old = this.selectedItem;
            this.selectedIndex = index;
            this.selectedItem = item;
            if (!object.Equals(old, item))
            {
                this.RaiseSelectionChanged(item);
            }
        }

        internal virtual void RaiseSelectionChanged(object addedItem)
        {
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(this, new SelectionChangedEventArgs(addedItem));
            }
        }

        internal override void ItemsChanged()
        {
            int idx = this.selectedItem != null ? this.Items.IndexOf(this.selectedItem) : -1;
            if (idx >= 0)
            {
                this.selectedIndex = idx;
            }
            else
            {
                this.SelectionLost();
            }
        }

        // The selected item is not (or no longer) among the items: a Selector selects nothing.
        internal virtual void SelectionLost()
        {
            if (this.selectedItem != null)
            {
                this.Select(null, -1);
            }
        }
    }

    public abstract class Selector : SelectingItemsControl
    {
    }
}
