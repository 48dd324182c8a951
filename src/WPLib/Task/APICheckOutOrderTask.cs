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
            Delivery d = cart.delivery;
            Post("checkoutorder", typeof(SimpleMsg), "token", token, "cityid", cityId, "discountid", discountId, "payment", payment,
                "totalprice", totalPrice, "callid", callId,
                "dealid", cart.deal.ID, "dealselectid", cart.dealSelect.ID, "count", cart.count, "extrainfo", cart.extraInfo,
                "timetype", cart.timeType == null ? null : cart.timeType.ID,
                "receiver", d == null ? null : d.Receiver, "phoneno", d == null ? null : d.PhoneNo,
                "province", d == null ? null : d.Province, "city", d == null ? null : d.City, "county", d == null ? null : d.County,
                "address", d == null ? null : d.Address, "postcode", d == null ? null : d.PostCode);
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
