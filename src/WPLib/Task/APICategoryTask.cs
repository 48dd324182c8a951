/*
 * Fetches the categories of a city from getcategory and parses them as a list of Category.
 */
using System.Collections.Generic;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APICategoryTask : NetworkService
    {
        public void getCategory(int cityId)
        {
            Post("getcategory", typeof(List<Category>), "cityid", cityId);
        }
    }
}
