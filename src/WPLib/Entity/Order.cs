using System;
using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// Status 1 unpaid, 2 paid. Price is the discount taken off.
    /// </summary>
    public class Order
    {
        public int ID { get; set; }

        public string Title { get; set; }

        public string Photo { get; set; }

        public decimal TotalPrice { get; set; }

        public decimal UnitPrice { get; set; }

        public int Count { get; set; }

        public decimal Price { get; set; }

        public Discount Discount { get; set; }

        public int DealType { get; set; }

        public Pair DeliveryType { get; set; }

        public List<Pair> Extra { get; set; }

        public string ExtraTitle { get; set; }

        public DateTime date { get; set; }

        public string StatusMemo { get; set; }

        public int Status { get; set; }
    }

    public class OrderList : ResultList<Order>
    {
    }

    /// <summary>
    /// Discount usable on an order; ID 0 with Price 0 stands for none.
    /// </summary>
    public class Discount
    {
        public int ID { get; set; }

        public string Title { get; set; }

        public decimal Price { get; set; }

        public DateTime Date { get; set; }
    }

    public class Delivery
    {
        public string Receiver { get; set; }

        public string Address { get; set; }

        public string City { get; set; }

        public string County { get; set; }

        public string Province { get; set; }

        public string PostCode { get; set; }

        public string PhoneNo { get; set; }

        /// <summary>
        /// One-line summary for labels.
        /// </summary>
        public string DeliveryInfo()
        {
            return string.Format("{0} {1} {2}{3}{4}{5} {6}", this.Receiver, this.PhoneNo, this.Province, this.City, this.County, this.Address, this.PostCode).Trim();
        }
    }

    /// <summary>
    /// Purchase terms of a deal for the user: bound phone, saved addresses, delivery-time
    /// options and buy limit (0 none).
    /// </summary>
    public class SaleInfo
    {
        public SaleInfo()
        {
            this.DeliveryList = new List<Delivery>();
            this.DeliveryType = new List<Pair>();
        }

        public string Phone { get; set; }

        public List<Delivery> DeliveryList { get; set; }

        public List<Pair> DeliveryType { get; set; }

        public int BuyLimit { get; set; }
    }

    public class PaymentInfo
    {
        public decimal Balance { get; set; }

        public List<Pair> PaymentType { get; set; }

        public List<Discount> DiscountList { get; set; }
    }

    /// <summary>
    /// The order being placed. Never sent as JSON; the checkout task sends its fields.
    /// </summary>
    public class ShoppingCart
    {
        public Deal deal { get; set; }

        public DealSelect dealSelect { get; set; }

        public Delivery delivery { get; set; }

        public Pair timeType { get; set; }

        public int count { get; set; }

        public string extraInfo { get; set; }
    }
}
