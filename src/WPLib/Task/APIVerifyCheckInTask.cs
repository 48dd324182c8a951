/*
 * Posts shopid, position, accuracy, cityid and token to verifycheckin and expects a SimpleMsg
 * back.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIVerifyCheckInTask : NetworkService
    {
        public void verifyCheckin(int shopId, double lat, double lng, int accuracy, int cityId, string token)
        {
            Post("verifycheckin", typeof(SimpleMsg), "shopid", shopId, "lat", lat, "lng", lng, "accuracy", accuracy, "cityid", cityId, "token", token);
        }
    }
}
