/*
 * Fetches one page of coupons with the given status from getcouponlist and parses it into a
 * CouponList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APICouponListTask : NetworkService
    {
        public void getCouponList(string token, int status, int startIndex)
        {
            Post("getcouponlist", typeof(CouponList), "token", token, "status", status, "start", startIndex);
        }
    }
}
