/*
 * Fetches the city list from getcitylist. No fields are passed, so the request body is empty.
 */
using System.Collections.Generic;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APICityTask : NetworkService
    {
        public void getCityList()
        {
            Post("getcitylist", typeof(List<City>));
        }
    }
}
