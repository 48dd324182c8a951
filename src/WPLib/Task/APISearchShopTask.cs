/*
 * Searches shops through searchshop by city, region, category and keyword, with a sort and
 * position. A null sort or keyword is dropped, and the answer is a SearchShopResult.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APISearchShopTask : NetworkService
    {
        public void SearchShop(int cityId, int startIndex, string sort, int region, int category, string keyword, double lat, double lng)
        {
            Post("searchshop", typeof(SearchShopResult), "cityid", cityId, "start", startIndex, "sort", sort, "region", region, "category", category, "keyword", keyword, "lat", lat, "lng", lng);
        }
    }
}
