/*
 * Fetches the categories of a city from getlocalcategory and parses them into a list of Category,
 * as getcategory does.
 */
using System.Collections.Generic;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APILocalCategoryTask : NetworkService
    {
        public void getLocalCategory(int cityId)
        {
            Post("getlocalcategory", typeof(List<Category>), "cityid", cityId);
        }
    }
}
