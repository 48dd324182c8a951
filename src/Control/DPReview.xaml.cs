/*
 * Review control whose code only loads its XAML layout and holds no state or logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPReview : UserControl
    {
        public DPReview()
        {
            InitializeComponent();
        }
    }
}
