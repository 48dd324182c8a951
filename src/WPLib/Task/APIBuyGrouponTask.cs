/*
 * Posts dealid, dealselectid and token to buygroupon and parses the answer into a SaleInfo.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIBuyGrouponTask : NetworkService
    {
        public void BuyGroupon(int dealId, int dealSelectId, string token)
        {
            Post("buygroupon", typeof(SaleInfo), "dealid", dealId, "dealselectid", dealSelectId, "token", token);
        }
    }
}
