namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIConfigTask : NetworkService
    {
        /// <summary>
        /// The answer is the raw config JSON (the caller parses it itself).
        /// </summary>
        public void getConfig(int cityId, string version, int type)
        {
            Post("getconfig", typeof(string), "cityid", cityId, "version", version, "type", type);
        }
    }
}
