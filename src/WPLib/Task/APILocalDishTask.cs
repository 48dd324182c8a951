/*
 * Fetches one page of dishes from getlocaldish for a city, sending lat, lng, image width, image
 * height and page size. The answer is parsed into a LocalDishList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APILocalDishTask : NetworkService
    {
        public void getLocalDish(int cityId, double lat, double lng, int startIndex, int width, int height, int pageSize)
        {
            Post("getlocaldish", typeof(LocalDishList), "cityid", cityId, "lat", lat, "lng", lng, "start", startIndex, "width", width, "height", height, "pagesize", pageSize);
        }
    }
}
