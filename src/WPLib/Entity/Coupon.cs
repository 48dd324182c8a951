using System;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// Bought group deal coupon. Date is the expiry date, or the use date once used. Code.Name
    /// is the coupon number.
    /// </summary>
    public class Coupon
    {
        public int ID { get; set; }

        public string Title { get; set; }

        public string RegionName { get; set; }

        public DateTime Date { get; set; }

        public bool IsExpired { get; set; }

        public bool IsUsed { get; set; }

        public Pair Code { get; set; }

        public Deal RelativeDeal { get; set; }
    }

    public class CouponList : ResultList<Coupon>
    {
    }
}
