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
        public static readonly GeoCoordinate Unknown = new GeoCoordinate();

        public GeoCoordinate()
        {
            this.Latitude = double.NaN;
            this.Longitude = double.NaN;
            this.HorizontalAccuracy = double.NaN;
        }

        public GeoCoordinate(double latitude, double longitude)
            : this()
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double HorizontalAccuracy { get; set; }

        public bool IsUnknown
        {
            get { return double.IsNaN(this.Latitude) || double.IsNaN(this.Longitude); }
        }

        public override string ToString()
        {
            return this.IsUnknown ? "Unknown" : this.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + this.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class GeoPosition<T>
    {
        public GeoPosition()
        {
        }

        public GeoPosition(DateTimeOffset timestamp, T position)
        {
            this.Timestamp = timestamp;
            this.Location = position;
        }

        public T Location { get; set; }

        public DateTimeOffset Timestamp { get; set; }
    }

    public enum GeoPositionStatus
    {
        Ready = 0,
        Initializing = 1,
        NoData = 2,
        Disabled = 3
    }

    public enum GeoPositionAccuracy
    {
        Default = 0,
        High = 1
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

    public class GeoCoordinateWatcher : IDisposable
    {
        private GeoPosition<GeoCoordinate> position = new GeoPosition<GeoCoordinate>(DateTimeOffset.MinValue, GeoCoordinate.Unknown);

        public GeoCoordinateWatcher()
            : this(GeoPositionAccuracy.Default)
        {
        }

        public GeoCoordinateWatcher(GeoPositionAccuracy desiredAccuracy)
        {
            this.DesiredAccuracy = desiredAccuracy;
            this.Status = GeoPositionStatus.NoData;
        }

        // The phone's position, set by the host (null = location service off / no fix).
        public static GeoCoordinate DevicePosition { get; set; }

        public GeoPositionAccuracy DesiredAccuracy { get; private set; }

        public GeoPositionStatus Status { get; private set; }

        public GeoPosition<GeoCoordinate> Position
        {
            get { return this.position; }
        }

        public event EventHandler<GeoPositionChangedEventArgs<GeoCoordinate>> PositionChanged;

        public event EventHandler<GeoPositionStatusChangedEventArgs> StatusChanged;

        // Reads DevicePosition now; the events follow through the dispatcher.
        public void Start()
        {
            this.Start(false);
        }

        public void Start(bool suppressPermissionPrompt)
        {
            GeoCoordinate dev = DevicePosition;
            if (dev == null)
            {
                this.SetStatus(GeoPositionStatus.Disabled);
                return;
            }
            GeoCoordinate c = new GeoCoordinate(dev.Latitude, dev.Longitude);
            c.HorizontalAccuracy = double.IsNaN(dev.HorizontalAccuracy) ? 30 : dev.HorizontalAccuracy;
            this.position = new GeoPosition<GeoCoordinate>(DateTimeOffset.Now, c);
            this.SetStatus(GeoPositionStatus.Ready);
            GeoPosition<GeoCoordinate> p = this.position;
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

        public void Dispose()
        {
            this.Stop();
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
