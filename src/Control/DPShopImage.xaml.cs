/*
 * Shows one shop photo: setting Photo stores the entity and loads its ThumbUrl thumbnail into
 * img_ShopPic.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPShopImage : UserControl
    {
        private ShopPhoto _photo;
        public ShopPhoto Photo
        {
            get { return _photo; }
            set
            {
                _photo = value;
                // ThumbUrl must be an absolute URI; a null or relative value throws here, after
                // _photo is already replaced.
                img_ShopPic.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(value.ThumbUrl, UriKind.Absolute));
            }
        }

        public DPShopImage()
        {
            InitializeComponent();
        }
    }
}
