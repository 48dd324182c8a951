/*
 * Shows the current shop on a map with a marker, plus a second marker for the user that follows
 * App.onLocationChanged once a corrected position is known. Both markers live in one custom layer
 * created with the page. The shop marker is added once, while the user marker is created on the
 * first location update and only moved afterwards. The page subscribes to location changes on
 * arrival and unsubscribes on leaving.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Device.Location;
using Nokia.Maps;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPMapPage : DPPageBase
    {
        /// <summary>
        /// User marker; null until the first ShowUserLocation action runs.
        /// </summary>
        MapIcon _myPosIcon;
        MapLayer _customLayer;
        /// <summary>
        /// True until the user marker has been created and added to the layer.
        /// </summary>
        bool isFirstShow = true;
        
        public DPMapPage()
        {
            InitializeComponent();

            //创建自定义Layer和图标
            _customLayer = new MapLayer();

            MapControl.Layers.Add(_customLayer);
            MapControl.MapAuthenticationFailed += MapControl_MapAuthenticationFailed;
            
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            //往地图上添加一个自定义icon
            MapIcon shopIcon = new MapIcon();
            shopIcon.Coordinate = new GeoCoordinate(App.curShop.Latitude, App.curShop.Longitude);
            // The anchor offset is computed from the icon's own Width and Height before its image
            // is set.
            shopIcon.PositionOrigin = new Point(-(shopIcon.Width / 2), -shopIcon.Height);
            shopIcon.Source = new Uri("Images/Location.png", UriKind.RelativeOrAbsolute);
            // On a return to this page the layer already holds the shop icon.
            if (this._customLayer.Children.Count == 0)
            {
                this._customLayer.Children.Add(shopIcon);
            }
            //设置中心位置
            MapControl.Center = shopIcon.Coordinate;
            // Centre and zoom 13 are reapplied on every arrival, so returning to the page
            // recentres on the shop.
            MapControl.ZoomLevel = 13;

            // Fires on every location change; ShowUserLocation marshals to the UI thread itself.
            // OnNavigatedFrom unsubscribes, so the static event does not keep this page alive.
            App.onLocationChanged += this.ShowUserLocation;

            // An OffsetLat of 0 or less is taken as no corrected position, so no user marker
            // appears until an update arrives.
            if (App.CurLocation != null && App.CurLocation.OffsetLat > 0)
            {
                ShowUserLocation(this, new objEventArgs(App.CurLocation));
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            App.onLocationChanged -= this.ShowUserLocation;
        }

        /// <summary>
        /// 在地图上显示用户当前位置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void ShowUserLocation(object sender, objEventArgs e)
        {
            Lantero.Mobile.WindowsPhone.WPLib.Entity.Location location = e.msg as Lantero.Mobile.WindowsPhone.WPLib.Entity.Location;
            // The coordinate is built before dispatching, so the UI-thread action uses the values
            // from this event.
            GeoCoordinate curOffset = new GeoCoordinate(location.OffsetLat, location.OffsetLng);
            this.Dispatcher.BeginInvoke(() =>
            {
                if (isFirstShow)
                {
                    _myPosIcon = new MapIcon();
                    _myPosIcon.Width = 32;
                    _myPosIcon.Height = 32;
                    // Fixed 32 by 32 size, with an origin offset of its full width and height.
                    _myPosIcon.PositionOrigin = new Point(-32, -32);
                    _myPosIcon.Source = new Uri("Images/MyLocation.png", UriKind.Relative);

                    _customLayer.Children.Add(_myPosIcon);
                }
                _myPosIcon.Coordinate = curOffset;
                // Later updates skip creation and only move the existing marker.
                isFirstShow = false;
            });

        }

        private void MapControl_MapAuthenticationFailed(object sender, EventArgs e)
        {
            MessageBox.Show("地图暂时不可用");
        }

        private void Go2UserLocation(object sender, RoutedEventArgs e)
        {
            //如果有纠偏文件，则使用纠偏文件
            if (App.CurLocation != null && App.CurLocation.OffsetLat>0)
            {
                // Does nothing when no corrected location is known yet.
                MapControl.Center = new GeoCoordinate(App.CurLocation.OffsetLat, App.CurLocation.OffsetLng);
            }
        }

    }
}
