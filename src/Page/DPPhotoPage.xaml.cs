/*
 * Shows the image list held in App.ImageList, reassigned on each navigation to the page.
 */
using System.Windows.Navigation;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPPhotoPage : DPPageBase
    {
        public DPPhotoPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            lb_Photo.ItemsSource = App.ImageList;
        }
    }
}
