/*
 * Bindable view model for one notification entry, holding image, name, content, time, id and
 * action text. Each setter stores the value and raises PropertyChanged with that property's name
 * only when it differs from the stored one, so a binding refreshes on real changes only. No value
 * is transformed on the way in or out.
 */
using System;
using System.ComponentModel;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    /// <summary>
    /// View model for Notification Item 提醒的基本类
    /// </summary>
    public class VMNotificationItem : INotifyPropertyChanged
    {
        private string _image;
        private string _name;
        private string _time;
        private int _id;
        private string _content;


        

        private string _action;

        public event EventHandler Click;
        /// <summary>
        /// Kept as the string given; no image is loaded here.
        /// </summary>
        public string Image
        {
            get
            {
                return _image;
            }

            set
            {
                // Strings compare by value, so assigning equal text raises no event.
                if (value != _image)
                {
                    _image = value;
                    NotifyPropertyChanged("Image");
                }
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (value != _name)
                {
                    _name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public string Content
        {
            get
            {
                return _content;
            }
            set
            {
                if (value != _content)
                {
                    _content = value;
                    NotifyPropertyChanged("Content");
                }
            }
        }

        public string Time
        {
            get
            {
                return _time;
            }
            set
            {
                if (value != _time)
                {
                    _time = value;
                    NotifyPropertyChanged("Time");
                }
            }
        }

        /// <summary>
        /// Starts at 0, so assigning 0 to a new item raises no event.
        /// </summary>
        public int ID
        {
            get
            {
                return _id;
            }
            set
            {
                if (value != _id)
                {
                    _id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        /// <summary>
        /// Holds the action text as given.
        /// </summary>
        public string Action
        {
            get
            {
                return _action;
            }
            set
            {
                if (value != _action)
                {
                    _action = value;
                    NotifyPropertyChanged("Action");
                }
            }
        }


        

        /// <summary>
        /// Raises the <see cref="E:PropertyChanged" /> event.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        private void NotifyPropertyChanged(string propertyName)
        {
            // With no subscribers, nothing is raised, so setting properties before the item is
            // bound only stores the values.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
