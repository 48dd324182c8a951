/*
 * Sends feed and callback to thirdauth and parses the answer into a ThirdUserAuth.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIThirdAuthTask : NetworkService
    {
        public void thirdAuth(int feed, string callback)
        {
            Post("thirdauth", typeof(ThirdUserAuth), "feed", feed, "callback", callback);
        }
    }
}
