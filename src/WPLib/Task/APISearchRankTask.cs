/*
 * Fetches one page of shops for a rank type from searchrank and parses it into a ShopList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APISearchRankTask : NetworkService
    {
        public void SearchRank(string rankType, int startIndex)
        {
            Post("searchrank", typeof(ShopList), "ranktype", rankType, "start", startIndex);
        }
    }
}
