/*
 * Sends a position and its accuracy to getlocation and parses the answer into a Location.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APILocationTask : NetworkService
    {
        public void getLocation(double lat, double lng, int accuracy)
        {
            Post("getlocation", typeof(Location), "lat", lat, "lng", lng, "accuracy", accuracy);
        }
    }
}
