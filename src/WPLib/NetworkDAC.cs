using System;
using System.IO.IsolatedStorage;
using System.Reflection;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    /// <summary>
    /// Settings every request of NetworkService uses, plus the debug page's switches.
    /// </summary>
    public static class NetworkDAC
    {
        private const string DeviceIDKey = "DeviceID";

        private static string _userAgent;

        private static string _deviceID;

        /// <summary>
        /// Built from the app's version on first read.
        /// </summary>
        public static string UserAgent
        {
            get
            {
                if (string.IsNullOrEmpty(_userAgent))
                {
                    Version version = new AssemblyName(typeof(NetworkDAC).Assembly.FullName).Version;
                    _userAgent = string.Format("Lantero-WP7/{0}", version);
                }
                return _userAgent;
            }
            set
            {
                _userAgent = value;
            }
        }

        /// <summary>
        /// Made once per installation and kept in the settings.
        /// </summary>
        public static string DeviceID
        {
            get
            {
                if (_deviceID == null)
                {
                    IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
                    if (settings.Contains(DeviceIDKey))
                    {
                        _deviceID = settings[DeviceIDKey] as string;
                    }
                    else
                    {
                        _deviceID = Guid.NewGuid().ToString("N");
                        settings[DeviceIDKey] = _deviceID;
                        settings.Save();
                    }
                }
                return _deviceID;
            }
        }

        /// <summary>
        /// Seconds each request waits before it is sent.
        /// </summary>
        public static int Delay { get; set; }

        /// <summary>
        /// Makes every request fail as if the network were down.
        /// </summary>
        public static bool isFakeError { get; set; }
    }
}
