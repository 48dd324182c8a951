using System;
using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class Review
    {
        public int ID { get; set; }

        public int ShopID { get; set; }

        /// <summary>
        /// 0-50.
        /// </summary>
        public int Star { get; set; }

        public DateTime Time { get; set; }

        public string PriceText { get; set; }

        public string ReviewBody { get; set; }

        public UserProfile User { get; set; }
    }

    public class ReviewList : ResultList<Review>
    {
        /// <summary>
        /// The signed-in user's own review of the shop, or null.
        /// </summary>
        public Review OwnerReview { get; set; }

        /// <summary>
        /// Shops of the reviews in a user's review list, or null.
        /// </summary>
        public List<Shop> RelativeShop { get; set; }
    }

    public class ReviewForm
    {
        public List<FormItem> List { get; set; }
    }

    /// <summary>
    /// One field of the review form. Param is star, setag, score1..3, avgPrice or body.
    /// </summary>
    public class FormItem
    {
        public string Param { get; set; }

        public string Title { get; set; }

        public string Value { get; set; }

        public List<Pair> Item { get; set; }
    }
}
