/*
 * Posts promoid, phone, smstext, deviceid and callid to sendpromo and expects a SimpleMsg. Null
 * strings are left out of the form.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APISendPromoTask : NetworkService
    {
        public void SendPromo(int promoId, string phone, string smsText, string deviceId, string callId)
        {
            Post("sendpromo", typeof(SimpleMsg), "promoid", promoId, "phone", phone, "smstext", smsText, "deviceid", deviceId, "callid", callId);
        }
    }
}
