/*
 * Fetches the regions of a city from getregion and parses them as a list of Region.
 */
using System.Collections.Generic;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIRegionTask : NetworkService
    {
        public void getRegion(int cityId)
        {
            Post("getregion", typeof(List<Region>), "cityid", cityId);
        }
    }
}
