/*
 * Holds notification rows for data binding and maps NotificationList entities into
 * VMNotificationItem entries. LoadData(NotificationList) appends one item per entity, in list
 * order, to App.NotificationListView.Items and then sets IsDataLoaded; ClearData empties Items and
 * clears the flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMNotificationList : INotifyPropertyChanged
    {
        public VMNotificationList()
        {
            this.Items = new ObservableCollection<VMNotificationItem>();
        }

        /// <summary>
        /// A collection for ItemViewModel objects.
        /// </summary>
        public ObservableCollection<VMNotificationItem> Items { get; private set; }

        public bool IsDataLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// Marks the list as loaded without adding any item.
        /// </summary>
        public void LoadData()
        {
            this.IsDataLoaded = true;
        }

        public void LoadData(NotificationList dataList)
        {
            // Each notification must carry at least one action, since only the first action's Name
            // is read; the date is shown with a two-digit year, such as "24-03-05".
            dataList.List.ForEach(s => App.NotificationListView.Items.Add(new VMNotificationItem()
            {
                ID = s.ID,
                Name = s.Name,
                Time = s.Time.ToString("yy-MM-dd"),
                Content = s.Content,
                Image = s.Image,
                Action = s.Actions[0].Name,
            }));
            this.IsDataLoaded = true;
        }

        public void ClearData()
        {
            this.Items.Clear();
            this.IsDataLoaded = false;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        // Used to notify Silverlight that a property has changed.
        private void NotifyPropertyChanged(String propertyName)
        {
            // Reading the event into a local keeps the null check and the call on the same
            // delegate.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
