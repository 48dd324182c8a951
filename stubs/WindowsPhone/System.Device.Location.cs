// Stand-in for the Windows Phone platform: System.Device.Location (the phone's position is a host setting).
//
// Host API: GeoCoordinateWatcher.DevicePosition is the phone's position (null = no fix: a started
// watcher reports Disabled). Start() reports Ready and the position through the dispatcher.
using System;
using System.Windows.Threading;

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        public GeoCoordinate(double latitude, double longitude)
        {
            // Neither coordinate is range-checked here, while the .NET GeoCoordinate throws
            // ArgumentOutOfRangeException for a latitude outside -90 to 90 or a longitude outside
            // -180 to 180.
            this.Latitude = latitude;
            this.Longitude = longitude;
            this.HorizontalAccuracy = double.NaN;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double HorizontalAccuracy { get; set; }

        public bool IsUnknown
        {
            get { return double.IsNaN(this.Latitude) || double.IsNaN(this.Longitude); }
        }
    }

    public class GeoPosition<T>
    {
        public GeoPosition(T position)
        {
            this.Location = position;
        }

        public T Location { get; set; }
    }

    public enum GeoPositionStatus
    {
        Ready = 0,
        NoData = 2,
        Disabled = 3
    }

    public enum GeoPositionAccuracy
    {
        Default = 0
    }

    public class GeoPositionChangedEventArgs<T> : EventArgs
    {
        public GeoPositionChangedEventArgs(GeoPosition<T> position)
        {
            this.Position = position;
        }

        public GeoPosition<T> Position { get; private set; }
    }

    public class GeoPositionStatusChangedEventArgs : EventArgs
    {
        public GeoPositionStatusChangedEventArgs(GeoPositionStatus status)
        {
            this.Status = status;
        }

        public GeoPositionStatus Status { get; private set; }
    }

    public class GeoCoordinateWatcher
    {
        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
            // desiredAccuracy is ignored in this stub, while the real watcher keeps it as
            // DesiredAccuracy.
            this.Status = GeoPositionStatus.NoData;
        }

        // The phone's position, set by the host (null = location service off / no fix).
        public static GeoCoordinate DevicePosition { get; set; }

        public GeoPositionStatus Status { get; private set; }

        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        // Reads DevicePosition now; the events follow through the dispatcher.
        public void Start()
        {
            GeoCoordinate dev = DevicePosition;
            if (dev == null)
            {
                this.SetStatus(GeoPositionStatus.Disabled);
                return;
            }
            GeoCoordinate c = new GeoCoordinate(dev.Latitude, dev.Longitude);
            c.HorizontalAccuracy = double.IsNaN(dev.HorizontalAccuracy) ? 30 : dev.HorizontalAccuracy;
            GeoPosition<GeoCoordinate> p = new GeoPosition<GeoCoordinate>(c);
            // Status goes straight from NoData to Ready here, while the real watcher passes
            // through Initializing (value 1, not declared in this enum) first.
            this.SetStatus(GeoPositionStatus.Ready);
            Dispatcher.Current.BeginInvoke(delegate
            {
                if (this.PositionChanged != null && this.Status == GeoPositionStatus.Ready)
                {
                    this.PositionChanged(this, new GeoPositionChangedEventArgs<GeoCoordinate>(p));
                }
            });
        }

        public void Stop()
        {
            this.SetStatus(GeoPositionStatus.Disabled);
        }

        private void SetStatus(GeoPositionStatus status)
        {
            if (this.Status == status)
            {
                return;
            }
            this.Status = status;
            Dispatcher.Current.BeginInvoke(delegate
            {
                if (this.StatusChanged != null)
                {
                    this.StatusChanged(this, new GeoPositionStatusChangedEventArgs(status));
                }
            });
        }
    }
}
