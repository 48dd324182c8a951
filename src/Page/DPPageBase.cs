/*
 * Base page for the app's pages: each navigation to a derived page first checks App.IsPreserved
 * and, if it is set, sends the page to the home URL instead; otherwise it reports the page URI to
 * App.TrackUrl.
 */
using System;
using System.Windows.Navigation;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
 
    public abstract class DPPageBase : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        protected bool IsPageLoaded;
        protected int nextStartIndex;
        protected bool IsBusy;
        protected bool IsEnd;
     
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (App.IsPreserved)
            {
                URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                return;
            }
            try
            {
                // Any exception from tracking is swallowed so that it cannot stop the navigation.
                App.TrackUrl(e.Uri.OriginalString, 0, "200");
            }
            catch { }
        }
    }
}
