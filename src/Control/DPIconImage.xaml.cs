/*
 * Holds two image elements. DefaultSource and Source each take a relative or absolute URI string
 * and load it as a bitmap into img_default and img_real. The getters return the string form of the
 * current source.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Lantero.Mobile.WindowsPhone.WPLib;
namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPIconImage : UserControl
    {

        public string DefaultSource
        {
            get { return img_default.Source.ToString(); }
            set { img_default.Source = new BitmapImage(new Uri(value, UriKind.RelativeOrAbsolute)); }
        }
        public string Source
        {
            get { return img_real.Source.ToString(); }
            set { img_real.Source = new BitmapImage(new Uri(value, UriKind.RelativeOrAbsolute)); }
        }
        public DPIconImage()
        {
            InitializeComponent();
        }
    }
}
