/*
 * Shop as sent by the server, with its check-in campaign and the list types for shop results.
 * ShopList is a plain page of shops. SearchShopResult adds the range, region, category and filter
 * navigation lists used to narrow a search. A shop can embed its promotion and a DealList of its
 * group deals.
 */
using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class Shop
    {
        public Shop()
        {
            // Extra starts as an empty list, so a shop built without JSON for that key has no null
            // Extra.
            this.Extra = new List<Pair>();
        }

        public int ID { get; set; }

        public string Name { get; set; }

        public string BranchName { get; set; }

        /// <summary>
        /// Star level 0-50.
        /// </summary>
        public int ShopPower { get; set; }

        public string DefaultPic { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public string CategoryName { get; set; }

        public string RegionName { get; set; }

        public string PriceText { get; set; }

        public string ScoreText { get; set; }

        public string Address { get; set; }

        public string PhoneNo { get; set; }

        public string Card { get; set; }

        public Promo Promo { get; set; }

        public Campaign Campaign { get; set; }

        /// <summary>
        /// A DealList, so its List is never null even when the server sends null, and
        /// CalculateDistances can run over it.
        /// </summary>
        public DealList Deals { get; set; }

        /// <summary>
        /// 0 normal, 1 and 4 reviews suspended, 2 not open yet, 3 closed for now.
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// 10 is a restaurant.
        /// </summary>
        public int ShopType { get; set; }

        public List<Pair> Extra { get; set; }

        /// <summary>
        /// Entries "name,count" separated by '|'.
        /// </summary>
        public string DishTags { get; set; }

        public string WriteUp { get; set; }

        public int CityID { get; set; }
    }

    /// <summary>
    /// Check-in campaign of a shop.
    /// </summary>
    public class Campaign
    {
        public string Title { get; set; }

        public string Url { get; set; }
    }

    public class ShopList : ResultList<Shop>
    {
    }

    public class SearchShopResult : ResultList<Shop>
    {
        public List<Pair> RangeNavs { get; set; }

        public List<Region> RegionNavs { get; set; }

        public List<Category> CategoryNavs { get; set; }

        public List<Pair> FilterNavs { get; set; }
    }
}
