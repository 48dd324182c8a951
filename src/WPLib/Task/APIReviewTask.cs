/*
 * Fetches one page of a shop's reviews from getreview, starting at startIndex, and parses it into
 * a ReviewList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIReviewTask : NetworkService
    {
        public void getReview(int shopId, int startIndex, string token)
        {
            Post("getreview", typeof(ReviewList), "shopid", shopId, "start", startIndex, "token", token);
        }
    }
}
