namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// Server switches, filled from the config reply. Keys missing there keep these defaults.
    /// </summary>
    public class Config
    {
        public Config()
        {
            this.CheckInDistance = 1000;
        }

        /// <summary>
        /// Bit set of disabled share feeds: 1 Sina Weibo, 4 Tencent Weibo, 5 both.
        /// </summary>
        public int DisableFeed { get; set; }

        /// <summary>
        /// Metres within which a local check-in is allowed (plus the fix accuracy).
        /// </summary>
        public int CheckInDistance { get; set; }

        public bool CheckInServerVerify { get; set; }

        public bool DisableQueuingInfo { get; set; }
    }
}
