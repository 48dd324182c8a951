/*
 * Shows one merchant's membership card from the navigation query: "title" fills the heading as
 * "<title>'s membership card", and "content" is followed by a line saying that points equal the
 * eligible spend times that merchant's points coefficient.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPCardInfoPage : DPPageBase
    {
        public DPCardInfoPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Indexing QueryString throws when a key is absent, so callers must pass both "title"
            // and "content".
            string title = NavigationContext.QueryString["title"];
            string content = NavigationContext.QueryString["content"];
            this.ApplicationTitle.Text = string.Format("{0}的会员卡", title);
            this.tb_content.Text = string.Format("{0}\n积分数=可积分消费金额×该商户的积分系数", content);
        }
    }
}
