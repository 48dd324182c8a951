/*
 * Searches promos for cityKey and keyword through searchpromo, one page from startIndex, and
 * parses the answer into a PromoList.
 */
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APISearchPromoTask : NetworkService
    {
        public void SearchPromo(string cityKey, int startIndex, string keyword)
        {
            Post("searchpromo", typeof(PromoList), "citykey", cityKey, "start", startIndex, "keyword", keyword);
        }
    }
}
