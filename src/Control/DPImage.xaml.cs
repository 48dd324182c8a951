/*
 * Image control with a progress bar. Image loads a relative or absolute URI into pic. The bar runs
 * indeterminate from the moment pic is loaded until its bitmap has opened.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPImage : UserControl
    {
        public string Image
        {
            get { return pic.Source.ToString(); }
            set { pic.Source = new BitmapImage(new Uri(value, UriKind.RelativeOrAbsolute)); }
        }

        public DPImage()
        {
            InitializeComponent();
        }

        private void pic_Loaded(object sender, RoutedEventArgs e)
        {
            pgb.IsIndeterminate = true;
        }

        private void pic_ImageOpened(object sender, RoutedEventArgs e)
        {
            pgb.IsIndeterminate = false;
        }
    }
}
