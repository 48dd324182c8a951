/*
 * Sends token and shopid to addfavoriteshop and expects a SimpleMsg answer.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIAddFavoriteShopTask : NetworkService
    {
        public void addFavoriteShop(string token, int shopId)
        {
            Post("addfavoriteshop", typeof(SimpleMsg), "token", token, "shopid", shopId);
        }
    }
}
