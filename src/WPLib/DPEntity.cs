namespace Lantero.Mobile.WindowsPhone.WPLib
{
    public static class DPEntity
    {
        /// <summary>
        /// Bits of UserProfile.FeedFlag and Config.DisableFeed. They are ints because both fields
        /// are ints and are masked with them.
        /// </summary>
        public static class DPFeedType
        {
            public const int Sina = 1;

            public const int TencentWeibo = 4;

            public const int All = Sina | TencentWeibo;
        }
    }
}
