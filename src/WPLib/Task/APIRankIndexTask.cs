/*
 * Fetches the rank index of a city from getrankindex and parses it as a list of Pair.
 */
using System.Collections.Generic;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIRankIndexTask : NetworkService
    {
        public void getRankIndex(int cityId)
        {
            Post("getrankindex", typeof(List<Pair>), "cityid", cityId);
        }
    }
}
