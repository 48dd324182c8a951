/*
 * A tappable check box drawn with two images. Each tap flips IsCheck, whose setter shows the
 * checked image and collapses the unchecked one, or the reverse.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Lantero.Mobile.WindowsPhone.WPLib;
using Microsoft.Phone.Controls;
using System.Windows.Media.Imaging;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPCheckImage : UserControl
    {
        private bool isCheck = false;
        /// <summary>
        /// Every assignment rewrites both images' visibility, even when the value does not change.
        /// </summary>
        public bool IsCheck { get { return isCheck; } set { isCheck = value; if (isCheck)
        { checkImage.Visibility = Visibility.Visible; uncheckImage.Visibility = Visibility.Collapsed; } else { checkImage.Visibility = Visibility.Collapsed; uncheckImage.Visibility = Visibility.Visible; } } }
        /// <summary>
        /// The getter returns null when the current source is not a BitmapImage.
        /// </summary>
        public BitmapImage CheckImage { get { return checkImage.Source as BitmapImage; } set { checkImage.Source = value; } }
        public BitmapImage UnCheckImage { get { return uncheckImage.Source as BitmapImage; } set { uncheckImage.Source = value; } }
        
        public DPCheckImage()
        {
            InitializeComponent();
        }

        private void UserControl_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            IsCheck = !IsCheck;
        }

    }
}
