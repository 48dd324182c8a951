/*
 * Fetches one page from getmayor for a user id and start index, and parses it into a MayorList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIMayorTask : NetworkService
    {
        public void getMayor(string token, int userId, int startIndex)
        {
            Post("getmayor", typeof(MayorList), "token", token, "userid", userId, "start", startIndex);
        }
    }
}
