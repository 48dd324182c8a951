// Stand-in for the Windows Phone platform: System.Windows.Interop (the host: a 480 x 800 screen).
using System;

namespace System.Windows.Interop
{
    public sealed class SilverlightHost
    {
        private readonly Content content = new Content();
        private readonly Settings settings = new Settings();

        public Content Content
        {
            get { return this.content; }
        }

        public Settings Settings
        {
            get { return this.settings; }
        }
    }

    public sealed class Content
    {
        public Content()
        {
            this.ActualWidth = 480;
            this.ActualHeight = 800;
        }

        /// <summary>
        /// Both sizes are settable here, unlike the platform's Content, where they are read-only.
        /// </summary>
        public double ActualWidth { get; set; }

        public double ActualHeight { get; set; }
    }

    public sealed class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}
