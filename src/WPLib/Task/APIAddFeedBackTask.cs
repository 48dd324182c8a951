/*
 * Sends feedback text to addfeedback, or with a shop id to addshopfeedback. Both expect a
 * SimpleMsg, and a null email is left out of the form.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIAddFeedBackTask : NetworkService
    {
        public void addFeedBack(string content, string email)
        {
            Post("addfeedback", typeof(SimpleMsg), "content", content, "email", email);
        }

        public void addShopFeedBack(int shopId, string content, string email)
        {
            Post("addshopfeedback", typeof(SimpleMsg), "shopid", shopId, "content", content, "email", email);
        }
    }
}
