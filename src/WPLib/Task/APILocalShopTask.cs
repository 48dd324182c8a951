/*
 * Fetches one page of shops from getlocalshop with the sort, range, category, position and
 * keyword. A null sort or keyword is left out of the form.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APILocalShopTask : NetworkService
    {
        public void getLocalShop(int cityId, int startIndex, string sort, int range, int category, double lat, double lng, string keyword)
        {
            Post("getlocalshop", typeof(SearchShopResult), "cityid", cityId, "start", startIndex, "sort", sort, "range", range, "category", category, "lat", lat, "lng", lng, "keyword", keyword);
        }
    }
}
