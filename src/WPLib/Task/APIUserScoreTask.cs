/*
 * Fetches a user's score from getuserscore with the token and parses it into a UserScore.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIUserScoreTask : NetworkService
    {
        public void getUserScore(int userId, string token)
        {
            Post("getuserscore", typeof(UserScore), "userid", userId, "token", token);
        }
    }
}
