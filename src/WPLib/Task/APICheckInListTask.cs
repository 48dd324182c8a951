/*
 * Fetches one page of check-ins from getcheckinlist by user id, start index and lastcid, and
 * parses it into a CheckInList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APICheckInListTask : NetworkService
    {
        public void getCheckInList(string token, int userId, int startIndex, int lastCid)
        {
            Post("getcheckinlist", typeof(CheckInList), "token", token, "userid", userId, "start", startIndex, "lastcid", lastCid);
        }
    }
}
