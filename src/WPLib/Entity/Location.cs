namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// The phone's position. Lat/Lng is the raw fix sent in requests; the server adds the
    /// map-corrected OffsetLat/OffsetLng (0 = none), the city and a readable address.
    /// </summary>
    public class Location
    {
        public double Lat { get; set; }

        public double Lng { get; set; }

        /// <summary>
        /// Metres.
        /// </summary>
        public int Accuracy { get; set; }

        public double OffsetLat { get; set; }

        public double OffsetLng { get; set; }

        public City City { get; set; }

        public string Address { get; set; }
    }
}
