using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class Badge
    {
        public int ID { get; set; }

        public string Title { get; set; }

        public string ThumbImage { get; set; }

        public string Image { get; set; }

        public string Text { get; set; }

        public string Memo { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Type 0 an unused reward, 1 a used one (Name then holds when, ID the serial).
        /// </summary>
        public List<Pair> Rewards { get; set; }

        public bool RewardsExpired { get; set; }
    }

    public class BadgeList : ResultList<Badge>
    {
    }
}
