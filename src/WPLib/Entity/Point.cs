/*
 * Latitude/longitude pair; Deal.CalculateDistance builds one from the deal's coordinates and
 * measures the distance to another.
 */
namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class Point
    {
        public Point()
        {
        }

        public Point(double lat, double lng)
        {
            this.Lat = lat;
            this.Lng = lng;
        }

        public double Lat { get; set; }

        public double Lng { get; set; }
    }
}
