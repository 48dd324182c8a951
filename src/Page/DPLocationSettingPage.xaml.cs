/*
 * Settings page whose toggle mirrors App.IsGPSAvailable. Switching it on or off stores the flag
 * and starts or stops location updates through App.Instance.
 */
using System.Windows;
using System.Windows.Navigation;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPLocationSettingPage : DPPageBase
    {
        public DPLocationSettingPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The state is read again on every navigation, so the toggle shows any change made
            // elsewhere.
            ts_location.IsChecked = App.IsGPSAvailable;
        }

        private void ts_location_Checked(object sender, RoutedEventArgs e)
        {
            App.IsGPSAvailable = true;
            App.Instance.StartLocating();
        }

        private void ts_location_Unchecked(object sender, RoutedEventArgs e)
        {
            App.IsGPSAvailable = false;
            App.Instance.StopLocating();
        }
    }
}
