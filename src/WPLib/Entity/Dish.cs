using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// Dish of one shop. DefaultPic is null when the dish has no photo yet.
    /// </summary>
    public class Dish
    {
        public string Name { get; set; }

        public ShopPhoto DefaultPic { get; set; }
    }

    public class DishList : ResultList<Dish>
    {
    }

    /// <summary>
    /// Dish near the user, with the shop serving it.
    /// </summary>
    public class LocalDish
    {
        public int ShopID { get; set; }

        public string Name { get; set; }

        public string ShopName { get; set; }

        public ShopPhoto DefaultPic { get; set; }
    }

    public class LocalDishList : ResultList<LocalDish>
    {
    }
}
