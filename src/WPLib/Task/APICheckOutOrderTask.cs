using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APICheckOutOrderTask : NetworkService
    {
        /// <summary>
        /// Checks out a new order built from the cart. The answer's Content is the pay page URL.
        /// </summary>
        public void CheckOutOrder(ShoppingCart cart, string token, int cityId, int discountId, string payment, decimal totalPrice, string callId)
        {
            // Without a delivery the address fields are null and so left out.
            Delivery d = cart.delivery ?? new Delivery();
            Post("checkoutorder", typeof(SimpleMsg), "token", token, "cityid", cityId, "discountid", discountId, "payment", payment,
                "totalprice", totalPrice, "callid", callId,
                "dealid", cart.deal.ID, "dealselectid", cart.dealSelect.ID, "count", cart.count, "extrainfo", cart.extraInfo,
                "timetype", cart.timeType == null ? null : cart.timeType.ID,
                "receiver", d.Receiver, "phoneno", d.PhoneNo, "province", d.Province, "city", d.City, "county", d.County,
                "address", d.Address, "postcode", d.PostCode);
        }

        /// <summary>
        /// Checks out an existing unpaid order.
        /// </summary>
        public void CheckOutOrder(int orderId, string payment, string token, decimal totalPrice, string callId)
        {
            Post("checkoutorder", typeof(SimpleMsg), "orderid", orderId, "payment", payment, "token", token, "totalprice", totalPrice, "callid", callId);
        }
    }
}
