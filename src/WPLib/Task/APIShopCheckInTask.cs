/*
 * Fetches one page of a shop's check-ins from getshopcheckin by start index and lastcid, and
 * parses it into a ShopCheckIn.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIShopCheckInTask : NetworkService
    {
        public void getShopCheckIn(int shopId, int startIndex, string token, int lastCid)
        {
            Post("getshopcheckin", typeof(ShopCheckIn), "shopid", shopId, "start", startIndex, "token", token, "lastcid", lastCid);
        }
    }
}
