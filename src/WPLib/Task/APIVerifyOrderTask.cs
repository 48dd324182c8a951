/*
 * Posts token and orderid to verifyorder and parses the answer into a PaymentInfo.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIVerifyOrderTask : NetworkService
    {
        public void VerifyOrder(string token, int orderId)
        {
            Post("verifyorder", typeof(PaymentInfo), "token", token, "orderid", orderId);
        }
    }
}
