/*
 * Posts token, dealid, dealselectid, count and cityid to submitorder and parses the answer into a
 * PaymentInfo, the same type verifyorder returns.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APISubmitOrderTask : NetworkService
    {
        public void SubmitOrder(string token, int dealId, int dealSelectId, int count, int cityId)
        {
            Post("submitorder", typeof(PaymentInfo), "token", token, "dealid", dealId, "dealselectid", dealSelectId, "count", count, "cityid", cityId);
        }
    }
}
