/*
 * getNotification fetches one page from getnotification, and unreadntfcount calls the method of
 * the same name. Both parse into a NotificationList, so one Completed handler type serves either
 * call.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APINotificationTask : NetworkService
    {
        public void getNotification(string token, int startIndex)
        {
            Post("getnotification", typeof(NotificationList), "token", token, "start", startIndex);
        }

        /// <summary>
        /// The unread count comes back as RecordCount.
        /// </summary>
        public void unreadntfcount(string token)
        {
            Post("unreadntfcount", typeof(NotificationList), "token", token);
        }
    }
}
