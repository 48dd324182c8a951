/*
 * Fetches one deal by id for a city from getdeal and parses it into a Deal.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIDealTask : NetworkService
    {
        public void getDeal(int dealId, int cityId, string token)
        {
            Post("getdeal", typeof(Deal), "dealid", dealId, "cityid", cityId, "token", token);
        }
    }
}
