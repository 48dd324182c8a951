// Stand-in for the Windows Phone platform: Coding4Fun.Phone.Controls (ToastPrompt records and prints).
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace Coding4Fun.Phone.Controls
{
    public class ToastPrompt : Control
    {
        private static readonly List<string> log = new List<string>();

        // Every toast shown, as "<title>: <message>".
        public static List<string> Log
        {
            get { return log; }
        }

        public string Title { get; set; }

        public string Message { get; set; }

        public void Show()
        {
            string text = this.Title + ": " + this.Message;
            lock (log)
            {
                log.Add(text);
            }
            Console.WriteLine("Toast: " + text);
        }
    }
}
