/*
 * A shop promotion, and one page of them. PromoList adds CategoryNavs filters beside the inherited
 * list and paging fields. Shop.Promo links a shop to one promotion.
 */
using System;
using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class Promo
    {
        public int ID { get; set; }

        public int ShopID { get; set; }

        public string ShopName { get; set; }

        public string PromoTitle { get; set; }

        public string PromoPhoto { get; set; }

        public int DownloadCount { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public string SMSText { get; set; }

        /// <summary>
        /// These are DateTime values, unlike Announce's millisecond longs.
        /// </summary>
        public DateTime BeginTime { get; set; }

        public DateTime EndTime { get; set; }

        public string DownloadPhoto { get; set; }
    }

    public class PromoList : ResultList<Promo>
    {
        public List<Category> CategoryNavs { get; set; }
    }
}
