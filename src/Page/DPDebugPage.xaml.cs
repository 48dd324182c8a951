/*
 * Debug settings page that reads the fake-error flag, request delay and API server from NetworkDAC
 * and NetworkService into its controls, then writes the user's changes back to those static
 * settings. OnNavigatedTo fills the pickers and sets IsPageLoaded last. The selection handlers
 * return early until that flag is set, so setting SelectedIndex during setup does not write
 * anything back. Picking a different server also calls App.OnNetworkChange.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPDebugPage : DPPageBase
    {
        /// <summary>
        /// Picker labels; index i stands for a delay of 0, 1, 2, 5 or 10 seconds, as mapped in both
        /// switches below.
        /// </summary>
        static readonly string[] delayList = { "无", "1秒", "2秒", "5秒", "10秒" };
        static readonly string[] apiList = { "m.api.lantero.com", 
                                            "m.api.staging.example", 
                                            "192.168.31.133:8080/api",
                                            "alpha.api.staging.example",
                                            "192.168.8.70:8080/api",
                                            "10.1.6.46", "10.1.1.171"};
        public DPDebugPage()
        {
            InitializeComponent();
            lp_delay.ItemsSource = delayList;
            lp_server.ItemsSource = apiList;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Outside debug mode the page hands the home URI to URLHelper.
            if (!App.IsDebug)
                URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);

            if (e.NavigationMode == NavigationMode.New)
            {
                ts_fakeErr.IsChecked = NetworkDAC.isFakeError;
                // Maps a delay in seconds to its picker index: 5 gives 3 and 10 gives 4, and any
                // value other than 0, 1, 2, 5 or 10 shows index 0.
                switch (NetworkDAC.Delay)
                {
                    case 0: case 1: case 2:
                        lp_delay.SelectedIndex = NetworkDAC.Delay;
                        break;
                    case 5:
                        lp_delay.SelectedIndex = 3;
                        break;
                    case 10:
                        lp_delay.SelectedIndex = 4;
                        break;
                    default:
                        lp_delay.SelectedIndex = 0;
                        break;
                }

                // Selects the server whose formatted URL equals APIurl exactly; if none matches,
                // the picker keeps its current selection.
                for (int i = 0; i < apiList.Length; i++)
                {
                    if (string.Format("http://{0}/", apiList[i]) == NetworkService.APIurl)
                    {
                        lp_server.SelectedIndex = i;
                        break;
                    }
                }

                txt_info.Text = string.Format("{0}\nClientVersion：{1}\nUserAgent：{2}\nDeviceID：{3}\nSessionID：{4}\nNetwork：{5}\nHostIP：{6}\nTrackURL：{7}", txt_info.Text,
                    App.ClientVersion, NetworkDAC.UserAgent, NetworkDAC.DeviceID, App.SessionID, App.NetworkType, App.HostIP, "http://stat.api.lantero.com/utm.js?v=WinPhone");

                this.IsPageLoaded = true;
            }
        }

        private void lp_delay_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsPageLoaded)
                return;
            // Inverse of the mapping in OnNavigatedTo: indexes 0 to 2 store themselves as seconds,
            // index 3 stores 5 and index 4 stores 10.
            switch (lp_delay.SelectedIndex)
            {
                case 0: case 1: case 2:
                    NetworkDAC.Delay = lp_delay.SelectedIndex;
                    break;
                case 3:
                    NetworkDAC.Delay = 5;
                    break;
                case 4:
                    NetworkDAC.Delay = 10;
                    break;
                default:
                    NetworkDAC.Delay = 0;
                    break;
            }
        }

        private void lp_server_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!IsPageLoaded)
                return;
            string api = string.Format("http://{0}/", lp_server.SelectedItem);
            // Only a real change updates APIurl and raises App.OnNetworkChange, so reselecting the
            // current server does nothing.
            if (api != NetworkService.APIurl)
            {
                NetworkService.APIurl = api;
                App.OnNetworkChange(this, null);
            }
        }

        private void ts_fakeErr_Checked(object sender, RoutedEventArgs e)
        {
            NetworkDAC.isFakeError = true;
        }

        private void ts_fakeErr_Unchecked(object sender, RoutedEventArgs e)
        {
            NetworkDAC.isFakeError = false;
        }
    }
}
