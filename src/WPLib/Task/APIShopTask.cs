/*
 * Fetches one shop by id, together with a promo id, from getshop and parses it into a Shop.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIShopTask : NetworkService
    {
        public void getShop(int shopId, int promoId)
        {
            Post("getshop", typeof(Shop), "shopid", shopId, "promoid", promoId);
        }
    }
}
