/*
 * Posts token, dealid, dealselectid, cityid and callid to submitlottery and expects a SimpleMsg; a
 * null callid is left out.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APISubmitLotteryTask : NetworkService
    {
        public void SubmitLottery(string token, int dealId, int dealSelectId, int cityId, string callId)
        {
            Post("submitlottery", typeof(SimpleMsg), "token", token, "dealid", dealId, "dealselectid", dealSelectId, "cityid", cityId, "callid", callId);
        }
    }
}
