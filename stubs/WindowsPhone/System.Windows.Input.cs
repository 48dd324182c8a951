// Stand-in for the Windows Phone platform: System.Windows.Input, plus PhoneInput, the host's way to raise input.
//
// PhoneInput is the one mechanism a host or test uses to act as the user. Each method raises the
// element's events the way a touch / key would, inside Application.Guard (an exception goes to
// Application.UnhandledException and is rethrown to the host when not handled):
//   Tap(el)                 Tap (a text box also takes focus); on a ButtonBase also Click, after
//                           toggling a CheckBox / RadioButton / ToggleSwitch. Tap and Click return
//                           false and do nothing when the element (or an ancestor) is collapsed,
//                           not hit-test visible, or a disabled control.
//   Click(el)               ButtonBase / ApplicationBarIconButton / ApplicationBarMenuItem Click
//                           (toggle buttons and ToggleSwitch change IsChecked first)
//   SetChecked(el, bool)    IsChecked on a ToggleButton / ToggleSwitch (a ToggleSwitch raises Checked/Unchecked)
//   Type(el, text)          focuses a TextBox / PasswordBox and sets its text (TextChanged)
//   KeyDown(el, key)        KeyDown (e.g. Key.Enter on a search box)
//   Select(el, item)        SelectedItem on a Selector / ListPicker / Pivot / Panorama / LongListSelector;
//                           returns false and does nothing when the element can't be touched (as Tap)
//   ManipulationCompleted(el) on an element, e.g. a ListBox's template ScrollViewer (Control.TemplateRoot)
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace System.Windows.Input
{
    public sealed class GestureEventArgs : RoutedEventArgs
    {
    }

    public enum Key
    {
        Enter = 3
    }

    public sealed class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(Key key)
        {
            this.Key = key;
        }

        public Key Key { get; private set; }
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
    }

    public class MouseEventArgs : RoutedEventArgs
    {
    }

    public sealed class MouseButtonEventArgs : MouseEventArgs
    {
    }

    public sealed class InputScope : DependencyObject
    {
        private readonly System.Collections.Generic.List<object> names = new System.Collections.Generic.List<object>();

        public System.Collections.IList Names
        {
            get { return this.names; }
        }
    }

    public sealed class InputScopeName : DependencyObject
    {
        public InputScopeName()
        {
        }

        public InputScopeName(InputScopeNameValue nameValue)
        {
            this.NameValue = nameValue;
        }

        public InputScopeNameValue NameValue { get; set; }
    }

    public enum InputScopeNameValue
    {
        Number = 29,
        TelephoneNumber = 32,
        Search = 50
    }

    // The host's way to act as the user; see the comment at the top of this file.
    public static class PhoneInput
    {
        // Whether a touch can reach the element.
        public static bool CanTouch(UIElement element)
        {
            Control c = element as Control;
            if (c != null && !c.IsEnabled)
            {
                return false;
            }
            for (DependencyObject d = element; d != null; d = d is FrameworkElement ? ((FrameworkElement)d).Parent : null)
            {
                UIElement u = d as UIElement;
                if (u != null && (u.Visibility != Visibility.Visible || !u.IsHitTestVisible))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool Tap(UIElement element)
        {
            if (!CanTouch(element))
            {
                return false;
            }
            Application.Guard(delegate
            {
                Control c = element as Control;
                if (c != null && (c is TextBox || c is PasswordBox))
                {
                    c.Focus();
                }
                element.RaiseTap();
                Press(element);
            });
            return true;
        }

        public static bool Click(object element)
        {
            UIElement ue = element as UIElement;
            if (ue != null && !CanTouch(ue))
            {
                return false;
            }
            Application.Guard(delegate
            {
                if (Press(element))
                {
                    return;
                }
                // an application-bar icon button is a menu item too
                Microsoft.Phone.Shell.ApplicationBarMenuItem mi = element as Microsoft.Phone.Shell.ApplicationBarMenuItem;
                if (mi == null)
                {
                    throw new ArgumentException("not clickable: " + element);
                }
                mi.RaiseClick();
            });
            return true;
        }

        // A button's Click (a toggle button changes IsChecked first) or a ToggleSwitch's toggle;
        // false when the element is neither.
        private static bool Press(object element)
        {
            ButtonBase b = element as ButtonBase;
            if (b != null)
            {
                b.OnToggle();
                b.RaiseClick();
                return true;
            }
            Microsoft.Phone.Controls.ToggleSwitch ts = element as Microsoft.Phone.Controls.ToggleSwitch;
            if (ts != null)
            {
                ts.Toggle();
                return true;
            }
            return false;
        }

        public static void SetChecked(UIElement element, bool value)
        {
            Application.Guard(delegate
            {
                ToggleButton tb = element as ToggleButton;
                if (tb != null)
                {
                    tb.IsChecked = value;
                    tb.RaiseClick();
                    return;
                }
                Microsoft.Phone.Controls.ToggleSwitch ts = element as Microsoft.Phone.Controls.ToggleSwitch;
                if (ts != null)
                {
                    ts.IsChecked = value;
                    return;
                }
                throw new ArgumentException("not checkable: " + element);
            });
        }

        public static void Type(UIElement element, string text)
        {
            Application.Guard(delegate
            {
                Control c = element as Control;
                if (c != null)
                {
                    c.Focus();
                }
                TextBox tb = element as TextBox;
                if (tb != null)
                {
                    tb.Text = text;
                    return;
                }
                PasswordBox pb = element as PasswordBox;
                if (pb != null)
                {
                    pb.Password = text;
                    return;
                }
                throw new ArgumentException("not a text box: " + element);
            });
        }

        public static void KeyDown(UIElement element, Key key)
        {
            Application.Guard(delegate
            {
                element.RaiseKeyDown(key);
            });
        }

        public static bool Select(UIElement element, object item)
        {
            if (!CanTouch(element))
            {
                return false;
            }
            Application.Guard(delegate
            {
                // Selector, ListPicker, Pivot and Panorama
                SelectingItemsControl s = element as SelectingItemsControl;
                if (s != null)
                {
                    s.SelectedItem = item;
                    return;
                }
                Microsoft.Phone.Controls.LongListSelector lls = element as Microsoft.Phone.Controls.LongListSelector;
                if (lls != null)
                {
                    lls.SelectedItem = item;
                    return;
                }
                throw new ArgumentException("not selectable: " + element);
            });
            return true;
        }

        public static void ManipulationCompleted(UIElement element)
        {
            Application.Guard(delegate
            {
                element.RaiseManipulationCompleted();
            });
        }
    }
}
