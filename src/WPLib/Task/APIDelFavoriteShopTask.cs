/*
 * Sends token and shopid to delfavoriteshop, the counterpart of addfavoriteshop, and expects a
 * SimpleMsg back.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIDelFavoriteShopTask : NetworkService
    {
        public void delFavoriteShop(string token, int shopId)
        {
            Post("delfavoriteshop", typeof(SimpleMsg), "token", token, "shopid", shopId);
        }
    }
}
