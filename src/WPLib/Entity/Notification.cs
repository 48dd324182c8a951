using System;
using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class Notification
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public DateTime Time { get; set; }

        public string Content { get; set; }

        public string Image { get; set; }

        /// <summary>
        /// Links of the notification (Name is the URI); at least one.
        /// </summary>
        public List<Pair> Actions { get; set; }
    }

    public class NotificationList : ResultList<Notification>
    {
    }
}
