/*
 * Fetches the shops whose ids are in shopIds from getshoplist and parses them into a ShopList. The
 * second overload also sends the position and a sort.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIShopListTask : NetworkService
    {
        public void getShopList(string shopIds, int startIndex)
        {
            Post("getshoplist", typeof(ShopList), "shopids", shopIds, "start", startIndex);
        }

        /// <summary>
        /// A null sort is left out of the form, and the call then differs from the first overload
        /// only by lat and lng.
        /// </summary>
        public void getShopList(string shopIds, int startIndex, double lat, double lng, string sort)
        {
            Post("getshoplist", typeof(ShopList), "shopids", shopIds, "start", startIndex, "lat", lat, "lng", lng, "sort", sort);
        }
    }
}
