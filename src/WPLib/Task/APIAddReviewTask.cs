/*
 * Posts a review to addreview with its star, three scores, body, average price, setag and the
 * position it was written from, and expects a SimpleMsg. Null strings such as avgPrice or setag
 * are dropped from the form.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIAddReviewTask : NetworkService
    {
        public void addReview(string token, int shopId, double lat, double lng, int accuracy, string callId, int star, int score1, int score2, int score3, string body, string avgPrice, string setag)
        {
            Post("addreview", typeof(SimpleMsg), "token", token, "shopid", shopId, "lat", lat, "lng", lng, "accuracy", accuracy, "callid", callId,
                "star", star, "score1", score1, "score2", score2, "score3", score3, "body", body, "avgprice", avgPrice, "setag", setag);
        }
    }
}
