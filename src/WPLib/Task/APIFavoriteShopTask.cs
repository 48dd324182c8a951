/*
 * Fetches the favourite shops for the token from getfavoriteshop and parses them into a
 * FavoriteShopList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIFavoriteShopTask : NetworkService
    {
        public void getFavoriteShop(string token)
        {
            Post("getfavoriteshop", typeof(FavoriteShopList), "token", token);
        }
    }
}
