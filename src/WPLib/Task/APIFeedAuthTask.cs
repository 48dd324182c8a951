/*
 * Sends a share authorisation to feedauth, or binds a third-party account with its verifier
 * through bindthird. The result type of both is string, so the caller gets the raw answer text
 * unparsed.
 */
namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIFeedAuthTask : NetworkService
    {
        /// <summary>
        /// The share targets; the values are the FeedFlag bits.
        /// </summary>
        public enum FEED
        {
            sinaweibo = 1,
            tengxunweibo = 4
        }

        public void FeedAuth(int feed, string auth, string token)
        {
            Post("feedauth", typeof(string), "feed", feed, "auth", auth, "token", token);
        }

        public void BindThird(string auth, string verifier, int feed, string token)
        {
            Post("bindthird", typeof(string), "auth", auth, "verifier", verifier, "feed", feed, "token", token);
        }
    }
}
