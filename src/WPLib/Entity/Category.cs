/*
 * Category and region entries that DealList, PromoList and SearchShopResult carry as CategoryNavs
 * and RegionNavs filter lists.
 */
namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class Category
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public string FavIcon { get; set; }

        public int ParentID { get; set; }
    }

    public class Region
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public int ParentID { get; set; }
    }
}
