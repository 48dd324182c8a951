/*
 * Posts token, phone and callid to sendverifycode and expects a SimpleMsg back, with null strings
 * left out.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APISendVerifyCodeTask : NetworkService
    {
        public void SendVerifyCode(string token, string phone, string callId)
        {
            Post("sendverifycode", typeof(SimpleMsg), "token", token, "phone", phone, "callid", callId);
        }
    }
}
