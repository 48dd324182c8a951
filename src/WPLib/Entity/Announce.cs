using System;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// Home page announcement. BeginTime and EndTime are Unix times in milliseconds (UTC).
    /// </summary>
    public class Announce
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public long BeginTime { get; set; }

        public long EndTime { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }

        /// <summary>
        /// True outside [BeginTime, EndTime], so an announcement not yet begun stays hidden too.
        /// </summary>
        public bool HasExpired()
        {
            long now = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
            return now < this.BeginTime || now > this.EndTime;
        }
    }
}
