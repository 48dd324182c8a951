/*
 * Registers through signup with email, nick, password, city, type and extra, and parses the answer
 * into a UserProfile, as login does.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APISignupTask : NetworkService
    {
        public void signup(string email, string nick, string password, int cityId, int type, string extra)
        {
            Post("signup", typeof(UserProfile), "email", email, "nick", nick, "password", password, "cityid", cityId, "type", type, "extra", extra);
        }
    }
}
