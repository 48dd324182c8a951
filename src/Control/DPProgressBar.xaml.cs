/*
 * Draws a progress bar by setting the inner element gd_child to a share of the control's own
 * Width, and Percent converts between that width and a whole-number percent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPProgressBar : UserControl
    {
        public int Percent
        {
            set
            {
                this.gd_child.Width = this.Width * value / 100;
            }
            get
            {
                // The cast drops the fraction: a child width of 59.9 on a bar 200 wide reads back
                // as 29.
                return (int)(this.gd_child.Width * 100 / this.Width);
            }
        }

        public DPProgressBar()
        {
            InitializeComponent();
        }
    }
}
