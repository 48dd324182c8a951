/*
 * Fetches one page of the token's orders with a given status from getorderlist and parses it into
 * an OrderList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIOrderListTask : NetworkService
    {
        public void getOrderList(string token, int startIndex, int status)
        {
            Post("getorderlist", typeof(OrderList), "token", token, "start", startIndex, "status", status);
        }
    }
}
