/*
 * Sends phone, code, token and callid to bindphone and expects a SimpleMsg back, with null strings
 * left out.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIBindPhoneTask : NetworkService
    {
        public void BindPhone(string token, string phone, string code, string callId)
        {
            Post("bindphone", typeof(SimpleMsg), "token", token, "phone", phone, "code", code, "callid", callId);
        }
    }
}
