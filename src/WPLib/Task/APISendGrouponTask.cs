/*
 * Posts couponid, token, phone and callid to sendgroupon and expects a SimpleMsg back; a null
 * callid is left out.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APISendGrouponTask : NetworkService
    {
        public void SendGroupon(int couponId, string token, string phone, string callId)
        {
            Post("sendgroupon", typeof(SimpleMsg), "couponid", couponId, "token", token, "phone", phone, "callid", callId);
        }
    }
}
