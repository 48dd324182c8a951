using System;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib
{
    public static class LocationHelper
    {
        private const double EarthRadius = 6378137;

        /// <summary>
        /// Great-circle distance between two points, in metres.
        /// </summary>
        public static int CalculateDistance(Point a, Point b)
        {
            double lat1 = ToRadian(a.Lat);
            double lat2 = ToRadian(b.Lat);
            double dLat = lat2 - lat1;
            double dLng = ToRadian(b.Lng) - ToRadian(a.Lng);
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            return (int)Math.Round(2 * EarthRadius * Math.Asin(Math.Min(1, Math.Sqrt(h))));
        }

        /// <summary>
        /// Text for a distance in a list row: "850m" below 1 km, "1.2km" from there on.
        /// </summary>
        public static string ProcessDistance(int distance)
        {
            if (distance < 1000)
            {
                return string.Format("{0}m", distance);
            }
            return string.Format("{0:0.0}km", distance / 1000.0);
        }

        private static double ToRadian(double degree)
        {
            return degree * Math.PI / 180;
        }
    }
}
