using System;
using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class CheckIn
    {
        public int Star { get; set; }

        public UserProfile User { get; set; }

        public string ShopName { get; set; }

        public int ShopID { get; set; }

        public DateTime Time { get; set; }

        public string Queuing { get; set; }

        public string Tips { get; set; }

        public string ThumbImage { get; set; }

        public int CommentCount { get; set; }

        public int Count { get; set; }
    }

    public class CheckInList : ResultList<CheckIn>
    {
    }

    /// <summary>
    /// Check-ins of one shop and its mayor (null when it has none).
    /// </summary>
    public class ShopCheckIn : ResultList<CheckIn>
    {
        public Mayor Mayor { get; set; }
    }

    /// <summary>
    /// A mayor title: in a user's list it names the Shop; for a shop it names the user.
    /// Time is when the title was gained.
    /// </summary>
    public class Mayor
    {
        public Shop Shop { get; set; }

        public DateTime Time { get; set; }

        public int UserID { get; set; }

        public string NickName { get; set; }

        public string Avatar { get; set; }
    }

    public class MayorList : ResultList<Mayor>
    {
    }
}
