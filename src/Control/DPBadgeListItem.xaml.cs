/*
 * Shows one badge as a list entry: the constructor hands the Badge to BadgeInfo, whose setter
 * keeps it and pushes its thumbnail and title into the image and text controls.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.Windows.Media.Imaging;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPBadgeListItem : UserControl
    {
        Badge _badgeInfo;
        public DPBadgeListItem(Badge b)
        {
            InitializeComponent();
            BadgeInfo = b;
        }
        protected string ImgUrl
        {
            set
            {
                // The string may be relative or absolute, and the image loads from that Uri.
                this.img_badge.Source = new BitmapImage(new Uri(value, UriKind.RelativeOrAbsolute));
            }
        }
        protected string Title
        {
            set
            {
                // A title of Gold shows as [Gold].
                this.tb_title.Text = string.Format("[{0}]", value);
            }
        }
        public Badge BadgeInfo
        {
            set
            {
                // Stored first, so the getter returns the same Badge the display was built from.
                _badgeInfo = value;
                this.ImgUrl = value.ThumbImage;
                this.Title = value.Title;
            }
            get
            {
                return _badgeInfo;
            }
        }

    }
}
