using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIUserTask : NetworkService
    {
        /// <summary>
        /// userId 0 asks for the user of the token.
        /// </summary>
        public void getUser(int userId, string token)
        {
            Post("getuser", typeof(UserProfile), "userid", userId, "token", token);
        }
    }
}
