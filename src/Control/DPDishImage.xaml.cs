/*
 * A user control that shows a dish picture with a caption. ImgUrl loads a bitmap from a relative
 * or absolute URI into DishImage, and ImgTitle reads and writes the DishName text directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.Page;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPDishImage : UserControl
    {
        public String ImgUrl
        {
            get
            {
                return DishImage.Source.ToString();
            }
            set
            {
                // A null or empty URL is ignored, so the image already shown stays in place.
                if (value == null || string.IsNullOrEmpty(value))
                {
                    return;
                }
                DishImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(value, UriKind.RelativeOrAbsolute));
            }
        }

        public String ImgTitle
        {
            get
            {
                return DishName.Text;
            }
            set
            {
                DishName.Text = value;
            }
        }
        
        public DPDishImage()
        {
            // 必需以初始化
            InitializeComponent();
        }
    }
}
