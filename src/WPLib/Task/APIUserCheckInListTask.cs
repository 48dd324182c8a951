/*
 * Fetches one page of a user's check-ins from getusercheckinlist by start index and lastcid, and
 * parses it into a CheckInList, as getcheckinlist does.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIUserCheckInListTask : NetworkService
    {
        public void getUserCheckInList(string token, int userId, int startIndex, int lastCid)
        {
            Post("getusercheckinlist", typeof(CheckInList), "token", token, "userid", userId, "start", startIndex, "lastcid", lastCid);
        }
    }
}
