/*
 * Photo of a shop, also used as the default picture of a dish. A page of photos may carry
 * RelativeShop, the shops the photos belong to.
 */
using System;
using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class ShopPhoto
    {
        public int ID { get; set; }

        public string Url { get; set; }

        public string ThumbUrl { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Price and Star are plain ints here, not the decimal prices of deals.
        /// </summary>
        public int Price { get; set; }

        public int Star { get; set; }

        public DateTime Time { get; set; }

        public int ShopID { get; set; }

        /// <summary>
        /// 0 none, 1 dish, 2 environment, 3 recommended dish, 10 other.
        /// </summary>
        public int Tag { get; set; }

        public UserProfile User { get; set; }
    }

    public class ShopPhotoList : ResultList<ShopPhoto>
    {
        public List<Shop> RelativeShop { get; set; }
    }
}
