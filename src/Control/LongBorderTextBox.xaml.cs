/*
 * A bordered panel with a title, a content line and a tag image that works as a pressable item.
 * Pressing the left button on its border turns the border white and the content text black.
 * Leaving the border clears the background and restores white text, and releasing the button
 * raises Clicked with the panel as sender.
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

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class LongBorderTextBox : UserControl
    {
        public string TxtTitle
        {
            get
            {
                return tb_Title.Text;
            }
            set
            {
                tb_Title.Text = value;
            }
        }

        public string TxtContent
        {
            get
            {
                return tb_Content.Text;
            }
            set
            {
                tb_Content.Text = value;
            }
        }

        public string TagImage
        {
            get
            {
                return img_tag.Source.ToString();
            }
            set
            {
                // RelativeOrAbsolute accepts both package-relative paths and full URLs.
                img_tag.Source = new BitmapImage(new Uri(value,UriKind.RelativeOrAbsolute));
            }
        }

        private EventHandler _Click;
        /// <summary>
        /// Handlers are stored in _Click and invoked from the button-up handler below.
        /// </summary>
        public event EventHandler Clicked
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

        public LongBorderTextBox()
        {
            InitializeComponent();
        }

        private void bd_Promo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The cast assumes this handler is attached only to a Border.
            Border bd = (Border)sender;
            bd.Background = new SolidColorBrush(Colors.White);
            tb_Content.Foreground = new SolidColorBrush(Colors.Black);
        }

        private void bd_Promo_MouseLeave(object sender, MouseEventArgs e)
        {
            Border bd = (Border)sender;
            // Releasing the button does not reset the colours; only leaving the border does.
            bd.Background = null;
            tb_Content.Foreground = new SolidColorBrush(Colors.White);
        }

        private void bd_Promo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_Click != null)
            {
                _Click(this, e);
            }
        }
    }
}
