using System;
using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// Group deal. DealType 1 e-coupon, 2 delivered goods, 3 lottery. Status 1 new, 2 sold out,
    /// 8 buying disabled, 16 not started (Time is then the start, else the end).
    /// </summary>
    public class Deal
    {
        public int ID { get; set; }

        public int DealID { get; set; }

        public string Title { get; set; }

        public string ShortTitle { get; set; }

        public string RegionName { get; set; }

        public decimal Price { get; set; }

        public decimal OriginalPrice { get; set; }

        public string Photo { get; set; }

        public string BigPhoto { get; set; }

        public int Count { get; set; }

        public int RemainCount { get; set; }

        public int Status { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public DateTime Time { get; set; }

        /// <summary>
        /// Comma-separated IDs of the shops of the deal.
        /// </summary>
        public string ShopIDs { get; set; }

        public int DealType { get; set; }

        public List<DealSelect> DealSelectList { get; set; }

        /// <summary>
        /// Type 1 title, 2 text, 3 image URL.
        /// </summary>
        public List<Pair> DetailInfo { get; set; }

        public List<Pair> Extra { get; set; }

        /// <summary>
        /// Metres from the point of the last CalculateDistance, -1 when unknown.
        /// </summary>
        public int Distance { get; private set; }

        public int CalculateDistance(Point curPoint)
        {
            if (curPoint == null || this.Latitude == 0 || this.Longitude == 0)
            {
                this.Distance = -1;
            }
            else
            {
                this.Distance = LocationHelper.CalculateDistance(new Point(this.Latitude, this.Longitude), curPoint);
            }
            return this.Distance;
        }
    }

    /// <summary>
    /// One option of a deal. Status 1 buyable, 2 sold out.
    /// </summary>
    public class DealSelect
    {
        public int ID { get; set; }

        public string Title { get; set; }

        public decimal Price { get; set; }

        public int Status { get; set; }

        public int DealType { get; set; }
    }

    public class DealList : ResultList<Deal>
    {
        public int Revision { get; set; }

        public List<Region> RegionNavs { get; set; }

        public List<Category> CategoryNavs { get; set; }

        public List<Pair> FilterNavs { get; set; }

        public void CalculateDistances(Point curPoint)
        {
            foreach (Deal deal in this.List)
            {
                deal.CalculateDistance(curPoint);
            }
        }
    }
}
