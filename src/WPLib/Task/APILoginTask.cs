/*
 * Posts user and password to login and parses the answer into a UserProfile.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APILoginTask : NetworkService
    {
        public void login(string user, string password)
        {
            Post("login", typeof(UserProfile), "user", user, "password", password);
        }
    }
}
