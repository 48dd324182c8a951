/*
 * Posts a code with dealid, dealselectid, cityid and count to verifycouponcode and parses the
 * answer into a Discount; a null code is dropped.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIVerifyCouponCodeTask : NetworkService
    {
        public void VerifyCouponCode(string token, int dealId, int dealSelectId, int cityId, int count, string code)
        {
            Post("verifycouponcode", typeof(Discount), "token", token, "dealid", dealId, "dealselectid", dealSelectId, "cityid", cityId, "count", count, "code", code);
        }
    }
}
