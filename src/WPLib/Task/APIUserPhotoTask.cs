/*
 * Fetches one page of a user's photos from getuserphotolist with image width, image height, page
 * size and type. The answer is parsed into the same ShopPhotoList used for shop photos.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIUserPhotoTask : NetworkService
    {
        public void getUserPhotoList(string token, int userId, int startIndex, int width, int height, int pageSize, int type)
        {
            Post("getuserphotolist", typeof(ShopPhotoList), "token", token, "userid", userId, "start", startIndex, "width", width, "height", height,
                "pagesize", pageSize, "type", type);
        }
    }
}
