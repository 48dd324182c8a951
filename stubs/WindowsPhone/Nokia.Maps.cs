// Stand-in for the Windows Phone platform: the Nokia map control (data only, nothing drawn).
using System;
using System.Collections.ObjectModel;
using System.Device.Location;
using System.Windows;
using System.Windows.Controls;

namespace Nokia.Maps
{
    public class Map : Control
    {
        private readonly Collection<MapLayer> layers = new Collection<MapLayer>();

        public event EventHandler MapAuthenticationFailed;

        public GeoCoordinate Center { get; set; }

        public double ZoomLevel { get; set; }

        public Collection<MapLayer> Layers
        {
            get { return this.layers; }
        }
    }

    public class MapLayer : DependencyObject
    {
        private readonly Collection<MapIcon> children = new Collection<MapIcon>();

        public Collection<MapIcon> Children
        {
            get { return this.children; }
        }
    }

    public class MapIcon : DependencyObject
    {
        public GeoCoordinate Coordinate { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public Point PositionOrigin { get; set; }

        public Uri Source { get; set; }
    }
}

namespace Nokia.Maps.Services
{
    public static class Configuration
    {
        public static string ApplicationId { get; set; }

        public static string AuthenticationToken { get; set; }

        public static string PrimaryLanguage { get; set; }
    }
}
