/*
 * Binds two notification preferences to checkboxes: arrival copies App.IsShowAnnounce and
 * App.IsShowUpdate into the boxes, and each click writes that box straight back, so no separate
 * save step exists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using Coding4Fun.Phone.Controls;
using Coding4Fun.Phone.Controls.Data;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPPushSettingPage : DPPageBase
    {
        public DPPushSettingPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            cb_announce.IsChecked = App.IsShowAnnounce;
            cb_update.IsChecked = App.IsShowUpdate;
        }

        private void cb_announce_Clicked(object sender, RoutedEventArgs e)
        {
            // The cast to bool assumes a two-state checkbox, because a null IsChecked would throw
            // here.
            App.IsShowAnnounce = (bool)cb_announce.IsChecked;
        }

        private void cb_update_Clicked(object sender, RoutedEventArgs e)
        {
            App.IsShowUpdate = (bool)cb_update.IsChecked;
        }
    }
}
