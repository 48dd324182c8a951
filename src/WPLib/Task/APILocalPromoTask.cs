/*
 * Fetches one page of promos for a city from getlocalpromo, sending the position, range and
 * category. The answer is parsed into a PromoList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APILocalPromoTask : NetworkService
    {
        public void getLocalPromo(int cityId, double lat, double lng, int range, int startIndex, int category)
        {
            Post("getlocalpromo", typeof(PromoList), "cityid", cityId, "lat", lat, "lng", lng, "range", range, "start", startIndex, "category", category);
        }
    }
}
