/*
 * Fetches one page of a user's badges from getbadgelist, starting at startIndex with the given
 * image width and height, and parses it into a BadgeList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIBadgeTask : NetworkService
    {
        public void getBadgeList(int userId, int type, int startIndex, int width, int height, string token)
        {
            Post("getbadgelist", typeof(BadgeList), "userid", userId, "type", type, "start", startIndex, "width", width, "height", height,
                "token", token);
        }
    }
}
