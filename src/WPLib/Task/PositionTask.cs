using System;
using System.Device.Location;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    /// <summary>
    /// Reads one fix from the phone's location service. Completed carries the
    /// GeoPosition&lt;GeoCoordinate&gt;; Failed means the service is off or has no data.
    /// </summary>
    public class PositionTask
    {
        public EventHandler<objEventArgs> Completed;

        public EventHandler<objEventArgs> Failed;

        private GeoCoordinateWatcher watcher;

        public void getLocation()
        {
            watcher = new GeoCoordinateWatcher(GeoPositionAccuracy.Default);
            watcher.StatusChanged += new EventHandler<GeoPositionStatusChangedEventArgs>(watcher_StatusChanged);
            watcher.PositionChanged += new EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>>(watcher_PositionChanged);
            watcher.Start();
        }

        /// <summary>
        /// Stops the watcher and drops its handlers, so nothing is raised afterwards.
        /// </summary>
        public void Cancle()
        {
            if (watcher != null)
            {
                watcher.StatusChanged -= watcher_StatusChanged;
                watcher.PositionChanged -= watcher_PositionChanged;
                watcher.Stop();
                watcher = null;
            }
        }

        private void watcher_StatusChanged(object sender, GeoPositionStatusChangedEventArgs e)
        {
            if (e.Status == GeoPositionStatus.Disabled || e.Status == GeoPositionStatus.NoData)
            {
                Cancle();
                if (Failed != null)
                {
                    Failed(this, new objEventArgs(null));
                }
            }
        }

        private void watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            if (e.Position.Location.IsUnknown)
            {
                return;
            }
            // One fix is enough: the watcher stops before Completed is raised.
            Cancle();
            if (Completed != null)
            {
                Completed(this, new objEventArgs(e.Position));
            }
        }
    }
}
