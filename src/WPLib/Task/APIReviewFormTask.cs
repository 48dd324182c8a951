/*
 * Fetches the review form for a shop from getreviewform and parses it into a ReviewForm.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIReviewFormTask : NetworkService
    {
        public void getReviewForm(int shopId, string token)
        {
            Post("getreviewform", typeof(ReviewForm), "shopid", shopId, "token", token);
        }
    }
}
