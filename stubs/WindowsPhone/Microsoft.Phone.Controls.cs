// Stand-in for the Windows Phone platform: Microsoft.Phone.Controls (phone SDK and toolkit controls, plain objects).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        Portrait = 1
    }

    public enum SupportedPageOrientation
    {
        Portrait = 1
    }

    public class PhoneApplicationPage : Page
    {
        public IApplicationBar ApplicationBar { get; set; }

        public PageOrientation Orientation { get; set; }

        public SupportedPageOrientation SupportedOrientations { get; set; }

        // protected internal: the frame calls them; the app overrides them as protected.
        protected internal virtual void OnBackKeyPress(CancelEventArgs e)
        {
        }

        protected internal virtual void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
        }
    }

    public class PhoneApplicationFrame : Frame
    {
    }

    public class TransitionFrame : PhoneApplicationFrame
    {
    }

    // Pivot and Panorama.
    public abstract class PhoneSelectorBase : SelectingItemsControl
    {
        private bool raised;

        public object Title { get; set; }

        internal override void RaiseSelectionChanged(object addedItem)
        {
            this.raised = true;
            base.RaiseSelectionChanged(addedItem);
        }

        // The first item is selected (silently) as soon as there is one; removing the selected
        // item selects the item now at its place (or the last).
        internal override void SelectionLost()
        {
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
                this.RaiseSelectionChanged(this.selectedItem);
            }
        }
    }

    public class Pivot : PhoneSelectorBase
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

    public class Panorama : PhoneSelectorBase
    {
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
    }

    // Toolkit ListPicker: selects item 0 (raising SelectionChanged) when items arrive.
    public class ListPicker : SelectingItemsControl
    {
        public object Header { get; set; }

        internal override bool RefusesInvalid
        {
            get { return true; }
        }

        internal override void SelectionLost()
        {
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
        public bool Cancel { get; set; }

        public ItemsControl ItemsControl { get; private set; }

        public object SelectedGroup { get; private set; }
    }

    public class GroupViewOpenedEventArgs : EventArgs
    {
        public ItemsControl ItemsControl { get; private set; }
    }

    // Toolkit LongListSelector: grouped ItemsSource (each group an IEnumerable of items). The
    // group picker is never shown here.
    public class LongListSelector : Control
    {
        private object selectedItem;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public event EventHandler<GroupViewOpenedEventArgs> GroupViewOpened;

        public event EventHandler<GroupViewClosingEventArgs> GroupViewClosing;

        public IEnumerable ItemsSource { get; set; }

        public DataTemplate GroupItemTemplate { get; set; }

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
                    this.SelectionChanged(this, new SelectionChangedEventArgs(value));
                }
            }
        }

        /// <summary>
        /// Empty in this stub, whereas the toolkit's LongListSelector scrolls the list so the given
        /// group comes into view.
        /// </summary>
        public void ScrollToGroup(object group)
        {
        }

        /// <summary>
        /// Empty in this stub, whereas the toolkit closes the open group picker.
        /// </summary>
        public void CloseGroupView()
        {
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
                RoutedEventArgs e = new RoutedEventArgs();
                if (value == true)
                {
                    if (this.Checked != null)
                    {
                        this.Checked(this, e);
                    }
                }
                else if (this.Unchecked != null)
                {
                    // In this stub a null IsChecked also lands here and raises Unchecked, while
                    // the toolkit ToggleSwitch raises Indeterminate for null.
                    this.Unchecked(this, e);
                }
            }
        }

        internal void Toggle()
        {
            this.IsChecked = this.IsChecked != true;
        }
    }

    public class PerformanceProgressBar : ProgressBar
    {
    }

    public class TiltEffect : DependencyObject
    {
        /// <summary>
        /// Only ButtonBase is listed in this stub, while the toolkit's TiltEffect starts with both
        /// ButtonBase and ListBoxItem.
        /// </summary>
        private static readonly IList<Type> tiltableItems = new List<Type> { typeof(System.Windows.Controls.Primitives.ButtonBase) };

        public static IList<Type> TiltableItems
        {
            get { return tiltableItems; }
        }
    }

    public class WrapPanel : Panel
    {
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
