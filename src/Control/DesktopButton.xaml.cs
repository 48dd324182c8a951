/*
 * A tile-style button that shows an icon image, a caption and a numeric badge. A left-button
 * release anywhere on its root grid is re-raised as the control's own Click event, with the
 * control as sender. While the pointer is over it, its content border is highlighted orange, and
 * the highlight is cleared when the pointer leaves.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

using System.Windows.Media.Imaging;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DesktopButton : UserControl
    {
        public string Icon 
        {
            get
            {
                return imgIcon.Source.ToString();
            }
            set
            {
                // The path is parsed as relative only, so an absolute URI string makes the Uri
                // constructor throw.
                imgIcon.Source = new BitmapImage(new Uri(value,UriKind.Relative));
            }
        }
        public string Text
        {
            get
            {
                return txtName.Text;
            }
            set
            {
                txtName.Text=value;
            }
        }

        public int Notification
        {
            get
            {
                string curValue = alertNum.Text;
                int baseValue;
                // Any badge text that is not an integer, including empty text, reads back as 0.
                if (!int.TryParse(curValue, out baseValue))
                {
                    return 0;
                }
                return baseValue;
            }
            set
            {
                // Zero or negative values leave the previous badge text in place, so a later read
                // still returns the old count.
                if (value > 0)
                {
                    alertNum.Text = value.ToString();
                }
                
            }
        }

        public int cID
        { get; set; }

        private EventHandler _Click;

        /// <summary>
        /// Handlers are stored in _Click so the release handler can invoke them; subscribers
        /// receive the control, not the grid, as sender.
        /// </summary>
        public event EventHandler Click
        {
            add
            {
                _Click += value;
            }
            remove
            {
                _Click -= value;
            }
        }

        public DesktopButton()
        {
            InitializeComponent();

            this.HorizontalAlignment = HorizontalAlignment.Left;
            this.VerticalAlignment = VerticalAlignment.Top;

            // Fixed 195 by 195 size, pinned to the top-left of its parent.
            this.Height = 195;
            this.Width = 195;
        }

        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            bd_content.Background = new SolidColorBrush(Colors.Orange);
        }

        private void grid_MouseLeave(object sender, MouseEventArgs e)
        {
            bd_content.Background = null;
        }

        private void LayoutRoot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            
            if (_Click != null)
            {
                _Click(this,e);
            }
        }
    }
}
