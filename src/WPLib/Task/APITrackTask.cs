namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APITrackTask : NetworkService
    {
        /// <summary>
        /// rawText is the stored tracking records joined with "\r\n".
        /// </summary>
        public void sendTrackData(string rawText)
        {
            Post("sendtrackdata", typeof(string), "rawtext", rawText);
        }
    }
}
