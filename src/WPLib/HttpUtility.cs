using System;

namespace Lantero.Mobile.WindowsPhone.WPLib
{
    public static class HttpUtility
    {
        /// <summary>
        /// Form encoding: as Uri.EscapeDataString, with a space as "+".
        /// </summary>
        public static string UrlEncode(string str)
        {
            if (str == null)
            {
                return null;
            }
            return Uri.EscapeDataString(str).Replace("%20", "+");
        }
    }
}
