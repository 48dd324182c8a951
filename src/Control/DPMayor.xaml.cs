/*
 * A user control with no state of its own, whose three string properties read and write named XAML
 * elements directly: one image and two text blocks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Imaging;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPMayor : UserControl
    {
        public DPMayor()
        {
            InitializeComponent();
        }
        public string ImgSource
        {
            get
            {
                return this.img_Mayor.Source.ToString();
            }
            set
            {
                // The string must be an absolute URI: new Uri with UriKind.Absolute throws for a
                // relative or malformed value, and then nothing is assigned.
                this.img_Mayor.Source = new BitmapImage(new Uri(value, UriKind.Absolute));
            }
        }
        public string Text
        {
            get
            {
                return this.tb_Mayor.Text;
            }
            set
            {
                this.tb_Mayor.Text = value;
            }
        }
        public string Time
        {
            get
            {
                return this.tb_Time.Text;
            }
            set
            {
                this.tb_Time.Text = value;
            }

        }
    }
}
