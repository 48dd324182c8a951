namespace Lantero.Mobile.WindowsPhone.WPLib
{
    /// <summary>
    /// Credentials of the map service. These are placeholders, not issued keys.
    /// </summary>
    public static class NokiaMapHelper
    {
        public const string NOKIAMAP_APPID = "lantero-map-appid";

        public const string NOKIAMAP_TOKEN = "lantero-map-token";
    }
}
