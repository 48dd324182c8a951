/*
 * Fetches one page of a shop's dishes from getshopdish with image width and height, and parses it
 * into a DishList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIShopDishTask : NetworkService
    {
        public void getShopDish(int shopId, int startIndex, int width, int height)
        {
            Post("getshopdish", typeof(DishList), "shopid", shopId, "start", startIndex, "width", width, "height", height);
        }
    }
}
