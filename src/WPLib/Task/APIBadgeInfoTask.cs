/*
 * Asks getbadgeinfo for one badge of a user, sending the wanted image width and height, and parses
 * the answer into a Badge.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIBadgeInfoTask : NetworkService
    {
        public void getBadgeInfo(int userId, int badgeId, int width, int height, string token, int type)
        {
            Post("getbadgeinfo", typeof(Badge), "userid", userId, "badgeid", badgeId, "width", width, "height", height, "token", token,
                "type", type);
        }
    }
}
