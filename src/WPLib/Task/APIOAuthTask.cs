/*
 * getrequesttoken takes a url, and getaccesstoken takes the token key, token secret, verifier and
 * url. Both return the raw answer text, since their result type is string.
 */
namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIOAuthTask : NetworkService
    {
        public void GetRequestToken(string url)
        {
            Post("getrequesttoken", typeof(string), "url", url);
        }

        public void GetAccessToken(string tokenKey, string tokenSecret, string verifier, string url)
        {
            Post("getaccesstoken", typeof(string), "tokenkey", tokenKey, "tokensecret", tokenSecret, "verifier", verifier, "url", url);
        }
    }
}
