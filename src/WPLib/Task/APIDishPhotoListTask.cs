/*
 * Fetches one page of photos of a shop's dish from getdishphotolist, by dish id and name, with
 * image and page size. The answer is parsed into a ShopPhotoList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIDishPhotoListTask : NetworkService
    {
        public void getDishPhotoList(int shopId, int dishId, string dishName, int startIndex, int width, int height, int pageSize)
        {
            Post("getdishphotolist", typeof(ShopPhotoList), "shopid", shopId, "dishid", dishId, "dishname", dishName, "start", startIndex, "width", width, "height", height, "pagesize", pageSize);
        }
    }
}
