/*
 * Posts the token and a reward id, which is sent as text, to usebadgereward and expects a
 * SimpleMsg.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIUseBadgeRewardTask : NetworkService
    {
        public void useBadgeReward(string token, string rewardId)
        {
            Post("usebadgereward", typeof(SimpleMsg), "token", token, "rewardid", rewardId);
        }
    }
}
