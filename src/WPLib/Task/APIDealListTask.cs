/*
 * Fetches one page of deals for a city from getpagedeallist, sending the sort, position,
 * parentregionid, regionid and categoryid. lat and lng are written with a dot whatever the phone's
 * culture.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIDealListTask : NetworkService
    {
        public void getPageDealList(int cityId, int sort, double lat, double lng, int startIndex, int parentRegionId, int regionId, int categoryId)
        {
            Post("getpagedeallist", typeof(DealList), "cityid", cityId, "sort", sort, "lat", lat, "lng", lng, "start", startIndex,
                "parentregionid", parentRegionId, "regionid", regionId, "categoryid", categoryId);
        }
    }
}
