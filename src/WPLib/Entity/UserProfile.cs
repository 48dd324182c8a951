using Newtonsoft.Json;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class UserProfile
    {
        public int UserID { get; set; }

        /// <summary>
        /// Session token sent with every authenticated request.
        /// </summary>
        public string Token { get; set; }

        public string NickName { get; set; }

        public string Avatar { get; set; }

        public int Level { get; set; }

        public int BadgeCount { get; set; }

        public int MayorCount { get; set; }

        public int Score { get; set; }

        /// <summary>
        /// Bit set of bound share accounts: 1 Sina Weibo, 2 KaiXin, 4 Tencent Weibo.
        /// </summary>
        public int FeedFlag { get; set; }

        public int UserPower { get; set; }

        public static UserProfile FromJson(string json)
        {
            return JsonConvert.DeserializeObject<UserProfile>(json);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Same account and session: a refreshed profile of the signed-in user is equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            UserProfile other = obj as UserProfile;
            if (other == null)
            {
                return false;
            }
            return this.UserID == other.UserID && this.Token == other.Token;
        }

        public override int GetHashCode()
        {
            return this.UserID;
        }
    }

    public class UserScore
    {
        public int Level { get; set; }

        public int ScoreStart { get; set; }

        public int ScoreEnd { get; set; }

        public int TotalScore { get; set; }

        public int TotalHoneyRank { get; set; }

        public int TotalCityRank { get; set; }

        public int WeeklyScore { get; set; }

        public int WeeklyHoneyRank { get; set; }

        public int WeeklyCityRank { get; set; }
    }

    /// <summary>
    /// Start of a third-party sign-in: Url is opened in the browser, Auth goes back with the
    /// verifier.
    /// </summary>
    public class ThirdUserAuth
    {
        public string Auth { get; set; }

        public string Url { get; set; }
    }
}
