/*
 * Fetches one page of a user's reviews from getuserreviewlist and parses it into the ReviewList
 * that getreview also uses.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIUserReviewTask : NetworkService
    {
        public void getUserReviewList(string token, int userId, int startIndex)
        {
            Post("getuserreviewlist", typeof(ReviewList), "token", token, "userid", userId, "start", startIndex);
        }
    }
}
