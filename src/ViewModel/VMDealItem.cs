/*
 * A bindable model for one deal in a list. Each property stores a value and raises PropertyChanged
 * only when the new value differs from the stored one. Three read-only Visibility properties show
 * or hide parts of the row depending on whether Count, Region and Distance are empty. Values are
 * set from outside, and the class does no formatting of its own.
 */
using System;
using System.ComponentModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.Windows;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    /// <summary>
    /// Implements INotifyPropertyChanged so that bound list items refresh when a setter changes a
    /// value.
    /// </summary>
    public class VMDealItem : INotifyPropertyChanged
    {
        public event EventHandler Click;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name when any handler is attached; with none
        /// attached, the call does nothing.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        //修改列表显示
        public Visibility HasCount
        {
            // Visible only for a non-empty Count; null and empty both give Collapsed. Setting
            // Count raises a change for Count only, not for HasCount.
            get
            {
                if (!string.IsNullOrEmpty(_count))
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Same test on Region; setting Region raises no change for HasRegion.
        /// </summary>
        public Visibility HasRegion
        {
            get
            {
                if (!string.IsNullOrEmpty(_region))
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }


        /// <summary>
        /// Same test on Distance; setting Distance raises no change for HasDistance.
        /// </summary>
        public Visibility HasDistance
        {
            get
            {
                if (!string.IsNullOrEmpty(_distance))
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        private string _shorttitle;
        public string ShortTitle
        {
            get { return _shorttitle; }
            set
            {
                // String != compares contents, so assigning an equal string, even a different
                // instance, raises nothing; null over null also raises nothing.
                if (value != _shorttitle)
                {
                    _shorttitle = value;
                    NotifyPropertyChanged("ShortTitle");
                }
            }
        }
        private string _photo;
        public string Photo
        {
            get { return _photo; }
            set
            {
                // Same guard as ShortTitle; the string is handed to bindings as given, with no URI
                // check here.
                if (value != _photo)
                {
                    _photo = value;
                    NotifyPropertyChanged("Photo");
                }
            }
        }
        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                if (value != _title)
                {
                    _title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }
        private string _statusImg;
        public string StatusImg
        {
            get { return _statusImg; }
            set
            {
                // The name passed to NotifyPropertyChanged is a literal, so it must match the
                // property name exactly or bound controls will not update.
                if (value != _statusImg)
                {
                    _statusImg = value;
                    NotifyPropertyChanged("StatusImg");
                }
            }
        }
        private string _count;
        public string Count
        {
            get { return _count; }
            set
            {
                // This field also drives HasCount, which is computed from it on each read.
                if (value != _count)
                {
                    _count = value;
                    NotifyPropertyChanged("Count");
                }
            }
        }
        private string _region;
        public string Region
        {
            get { return _region; }
            set
            {
                // This field also drives HasRegion.
                if (value != _region)
                {
                    _region = value;
                    NotifyPropertyChanged("Region");
                }
            }
        }
        private string _category;
        public string Category
        {
            get { return _category; }
            set
            {
                if (value != _category)
                {
                    _category = value;
                    NotifyPropertyChanged("Category");
                }
            }
        }
        private string _price;
        public string Price
        {
            get { return _price; }
            set
            {
                if (value != _price)
                {
                    _price = value;
                    // Every setter follows this compare-then-notify pattern, so a new property
                    // needs the same guard and its exact name in the string.
                    NotifyPropertyChanged("Price");
                }
            }
        }
        private string _distance;
        public string Distance
        {
            get { return _distance; }
            set
            {
                // This field also drives HasDistance.
                if (value != _distance)
                {
                    _distance = value;
                    NotifyPropertyChanged("Distance");
                }
            }
        }

        private int _id;
        public int ID
        {
            get { return _id; }
            set
            {
                // Integer comparison: a new item already holds 0, so assigning 0 raises nothing.
                if (value != _id)
                {
                    _id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }
        private string _originalprice;
        public string OriginalPrice
        {
            get { return _originalprice; }
            set
            {
                if (value != _originalprice)
                {
                    _originalprice = value;
                    NotifyPropertyChanged("OriginalPrice");
                }
            }
        }
        private string _bigPhoto;
        public string BigPhoto
        {
            get { return _bigPhoto; }
            set
            {
                if (value != _bigPhoto)
                {
                    _bigPhoto = value;
                    NotifyPropertyChanged("BigPhoto");
                }
            }
        }

        private string _remainCount;
        public string RemainCount
        {
            get { return _remainCount; }
            set
            {
                if (value != _remainCount)
                {
                    _remainCount = value;
                    NotifyPropertyChanged("RemainCount");
                }
            }
        }
        private string _time;
        public string Time
        {
            get { return _time; }
            set
            {
                if (value != _time)
                {
                    _time = value;
                    NotifyPropertyChanged("Time");
                }
            }
        }
    }
}
