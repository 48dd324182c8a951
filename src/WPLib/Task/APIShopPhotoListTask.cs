/*
 * Fetches one page of a shop's photos from getshopphotolist with image width, image height and
 * page size, and parses it into a ShopPhotoList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIShopPhotoListTask : NetworkService
    {
        public void getShopPhotoList(int shopId, int startIndex, int width, int height, int pageSize)
        {
            Post("getshopphotolist", typeof(ShopPhotoList), "shopid", shopId, "start", startIndex, "width", width, "height", height, "pagesize", pageSize);
        }
    }
}
