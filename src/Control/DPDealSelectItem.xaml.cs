/*
 * Displays one group-buy entry as a user control whose name, price and status are set through
 * write-only properties that push values straight into its text blocks; a non-null status turns
 * the entry into an inactive one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPDealSelectItem : UserControl
    {
        public DPDealSelectItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 团购物名称
        /// </summary>
        public string Name
        {
            set
            {
                this.tb_Name.Text = value;
            }
        }
        /// <summary>
        /// 团购物当前价格
        /// </summary>
        public string Price
        {
            set
            {
                // The yuan sign is prepended, so "25" shows as "¥25".
                this.tb_Price.Text = "¥" + value;
            }
        }

        /// <summary>
        /// 当不为空时,为无效状态,显示状态信息文字
        /// </summary>
        public string Status
        {
            set
            {
                // A null status only collapses the status text and leaves price visibility and the
                // enabled state as they were.
                if (value != null)
                {
                    this.tb_Status.Text = value;
                    this.tb_Status.Visibility = Visibility.Visible;
                    this.tb_Price.Visibility = Visibility.Collapsed;
                    this.IsEnabled = false;
                    LayoutRoot.SetValue(IsHitTestVisibleProperty, false);
                }
                else
                {
                    this.tb_Status.Visibility = Visibility.Collapsed;
                }
            }
        }
    }
}
