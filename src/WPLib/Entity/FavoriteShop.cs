using System;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// A favourite shop of the user. Equal when the shop ID is the same.
    /// </summary>
    public class FavoriteShop
    {
        public int ID { get; set; }

        public DateTime Time { get; set; }

        public override bool Equals(object obj)
        {
            FavoriteShop other = obj as FavoriteShop;
            return other != null && other.ID == this.ID;
        }

        public override int GetHashCode()
        {
            return this.ID;
        }
    }

    public class FavoriteShopList : ResultList<FavoriteShop>
    {
    }
}
