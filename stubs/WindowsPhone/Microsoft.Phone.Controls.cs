// Stand-in for the Windows Phone platform: Microsoft.Phone.Controls (phone SDK and toolkit controls, plain objects).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }

    public enum SupportedPageOrientation
    {
        Portrait = 1,
        Landscape = 2,
        PortraitOrLandscape = 3
    }

    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }

        public PageOrientation Orientation { get; set; }

        public SupportedPageOrientation SupportedOrientations { get; set; }

        protected virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        protected virtual void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
        }

        internal void CallBackKeyPress(CancelEventArgs e)
        {
            this.OnBackKeyPress(e);
        }

        internal void CallRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            this.OnRemovedFromJournal(e);
        }
    }

    public class PhoneApplicationFrame : Frame
    {
        public PageOrientation Orientation { get; set; }
    }

    public class TransitionFrame : PhoneApplicationFrame
    {
    }

    public class TemplatedItemsControl<T> : ItemsControl where T : FrameworkElement, new()
    {
    }

    // Shared selection logic of Pivot and Panorama (EventHandler<SelectionChangedEventArgs>).
    public abstract class PhoneSelectorBase<T> : TemplatedItemsControl<T> where T : FrameworkElement, new()
    {
        private object selectedItem;
        private int selectedIndex = -1;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public object Title { get; set; }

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

        private bool raised;

        private void Select(object item, int index)
        {
            object old = this.selectedItem;
            this.selectedIndex = index;
            this.selectedItem = item;
            if (object.Equals(old, item))
            {
                return;
            }
            this.raised = true;
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(this, new SelectionChangedEventArgs(old != null ? new List<object> { old } : null, item != null ? new List<object> { item } : null) { OriginalSource = this });
            }
        }

        // The first item is selected (silently) as soon as there is one; removing the selected
        // item selects the item now at its place (or the last).
        internal override void ItemsChanged()
        {
            if (this.selectedItem != null && this.Items.Contains(this.selectedItem))
            {
                this.selectedIndex = this.Items.IndexOf(this.selectedItem);
                return;
            }
            if (this.Items.Count == 0)
            {
                this.selectedItem = null;
                this.selectedIndex = -1;
                return;
            }
            int idx = Math.Min(Math.Max(this.selectedIndex, 0), this.Items.Count - 1);
            if (this.selectedItem == null)
            {
                this.selectedItem = this.Items[idx];
                this.selectedIndex = idx;
                return;
            }
            this.Select(this.Items[idx], idx);
        }

        // As on the phone, the initial selection is announced once the page is shown (Loaded).
        internal override void OnLoadedCore()
        {
            if (!this.raised && this.selectedItem != null)
            {
                this.raised = true;
                if (this.SelectionChanged != null)
                {
                    this.SelectionChanged(this, new SelectionChangedEventArgs(null, new List<object> { this.selectedItem }) { OriginalSource = this });
                }
            }
        }
    }

    public class Pivot : PhoneSelectorBase<PivotItem>
    {
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class LockablePivot : Pivot
    {
        public bool IsLocked { get; set; }
    }

    public class Panorama : PhoneSelectorBase<PanoramaItem>
    {
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
    }

    // Toolkit ListPicker: selects item 0 (raising SelectionChanged) when items arrive.
    public class ListPicker : ItemsControl
    {
        private object selectedItem;
        private int selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        public object Header { get; set; }

        public object SelectedItem
        {
            get
            {
                return this.selectedItem;
            }
            set
            {
                int idx = value == null ? -1 : this.Items.IndexOf(value);
                if (idx < 0 && value != null)
                {
                    throw new InvalidOperationException("SelectedItem must always be set to a valid value.");
                }
                this.Select(value, idx);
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
                if (value < -1 || value >= this.Items.Count)
                {
                    throw new InvalidOperationException("SelectedIndex must always be set to a valid value.");
                }
                this.Select(value < 0 ? null : this.Items[value], value);
            }
        }

        private void Select(object item, int index)
        {
            object old = this.selectedItem;
            this.selectedIndex = index;
            this.selectedItem = item;
            if (object.Equals(old, item))
            {
                return;
            }
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(this, new SelectionChangedEventArgs(old != null ? new List<object> { old } : null, item != null ? new List<object> { item } : null) { OriginalSource = this });
            }
        }

        internal override void ItemsChanged()
        {
            if (this.selectedItem != null && this.Items.Contains(this.selectedItem))
            {
                this.selectedIndex = this.Items.IndexOf(this.selectedItem);
                return;
            }
            if (this.Items.Count > 0)
            {
                this.Select(this.Items[0], 0);
            }
            else
            {
                this.Select(null, -1);
            }
        }
    }

    public class GroupViewClosingEventArgs : EventArgs
    {
        public GroupViewClosingEventArgs(ItemsControl itemsControl, object selectedGroup)
        {
            this.ItemsControl = itemsControl;
            this.SelectedGroup = selectedGroup;
        }

        public bool Cancel { get; set; }

        public ItemsControl ItemsControl { get; private set; }

        public object SelectedGroup { get; private set; }
    }

    public class GroupViewOpenedEventArgs : EventArgs
    {
        public GroupViewOpenedEventArgs(ItemsControl itemsControl)
        {
            this.ItemsControl = itemsControl;
        }

        public ItemsControl ItemsControl { get; private set; }
    }

    // Toolkit LongListSelector: grouped ItemsSource (each group an IEnumerable of items).
    // Host API: OpenGroupView() shows the group picker (GroupViewOpened), PickGroup(group) picks
    // one (GroupViewClosing; unless cancelled, the view closes and scrolls to the group).
    public class LongListSelector : Control
    {
        private object selectedItem;
        private ItemsControl groupView;

        public event SelectionChangedEventHandler SelectionChanged;

        public event EventHandler<GroupViewOpenedEventArgs> GroupViewOpened;

        public event EventHandler<GroupViewClosingEventArgs> GroupViewClosing;

        public IEnumerable ItemsSource { get; set; }

        public DataTemplate ItemTemplate { get; set; }

        public DataTemplate GroupItemTemplate { get; set; }

        // True while the group picker is shown.
        public bool IsGroupViewOpen
        {
            get { return this.groupView != null; }
        }

        // The group last scrolled to.
        public object ScrolledToGroup { get; private set; }

        public object SelectedItem
        {
            get
            {
                return this.selectedItem;
            }
            set
            {
                object old = this.selectedItem;
                this.selectedItem = value;
                if (object.Equals(old, value))
                {
                    return;
                }
                if (this.SelectionChanged != null)
                {
                    this.SelectionChanged(this, new SelectionChangedEventArgs(old != null ? new List<object> { old } : null, value != null ? new List<object> { value } : null) { OriginalSource = this });
                }
            }
        }

        public void ScrollToGroup(object group)
        {
            this.ScrolledToGroup = group;
        }

        public void CloseGroupView()
        {
            this.groupView = null;
        }

        public void OpenGroupView()
        {
            Application.Guard(delegate
            {
                ListBox lb = new ListBox();
                lb.ItemsSource = this.ItemsSource;
                this.groupView = lb;
                if (this.GroupViewOpened != null)
                {
                    this.GroupViewOpened(this, new GroupViewOpenedEventArgs(lb));
                }
            });
        }

        public void PickGroup(object group)
        {
            Application.Guard(delegate
            {
                ItemsControl ic = this.groupView ?? new ListBox();
                GroupViewClosingEventArgs e = new GroupViewClosingEventArgs(ic, group);
                if (this.GroupViewClosing != null)
                {
                    this.GroupViewClosing(this, e);
                }
                if (!e.Cancel)
                {
                    this.groupView = null;
                    this.ScrollToGroup(group);
                }
            });
        }
    }

    public class PhoneTextBox : TextBox
    {
        public string Hint { get; set; }
    }

    public class ToggleSwitch : ContentControl
    {
        private bool? isChecked = false;

        public event EventHandler<RoutedEventArgs> Checked;

        public event EventHandler<RoutedEventArgs> Unchecked;

        public event EventHandler<RoutedEventArgs> Click;

        public object Header { get; set; }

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
                RoutedEventArgs e = new RoutedEventArgs { OriginalSource = this };
                if (value == true)
                {
                    if (this.Checked != null)
                    {
                        this.Checked(this, e);
                    }
                }
                else if (this.Unchecked != null)
                {
                    this.Unchecked(this, e);
                }
            }
        }

        internal void Toggle()
        {
            this.IsChecked = this.IsChecked != true;
            if (this.Click != null)
            {
                this.Click(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }

    public class PerformanceProgressBar : ProgressBar
    {
        public new bool IsIndeterminate
        {
            get { return base.IsIndeterminate; }
            set { base.IsIndeterminate = value; }
        }
    }

    public class TiltEffect : DependencyObject
    {
        private static readonly IList<Type> tiltableItems = new List<Type> { typeof(System.Windows.Controls.Primitives.ButtonBase) };

        public static IList<Type> TiltableItems
        {
            get { return tiltableItems; }
        }
    }

    public class WrapPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class NavigatingEventArgs : CancelEventArgs
    {
        public NavigatingEventArgs(Uri uri)
        {
            this.Uri = uri;
        }

        public Uri Uri { get; private set; }
    }
}
