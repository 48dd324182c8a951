/*
 * Holds the display values of one check-in row for data binding. Each property setter stores a
 * value only when it differs from the current one, then raises PropertyChanged with the property's
 * name, so bound controls refresh once per real change. Three flags are stored as bools but
 * exposed as Visibility values, which lets XAML show or collapse elements without a converter.
 */
using System;
using System.ComponentModel;
using System.Windows.Resources;
using System.Windows;
using System.Windows.Markup;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMCheckinItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields; the three bool fields at the end back the Visibility properties HasStar,
        /// HasPic and IsShowCount.
        /// </summary>
        private int _userID;
        private string _userName;
        private string _userAvatar;
        private string _powerImg;
        private string _queuing;
        private string _tips;
        private string _addTime;
        private int _cID;
        private int _count;
        private int _commentCount;
        private string _thumbImage;
        private bool _hasStar;
        private bool _hasPic;
        private bool _isShowCount;
        public event EventHandler Click;
        /// <summary>
        /// Every property follows the same order of compare, store, then notify, so setting an
        /// equal value raises no event.
        /// </summary>
        public int UserID
        {
            get
            {
                return _userID;
            }
            set
            {
                // For ints this is a value comparison, so assigning 5 twice notifies only once.
                if (value != _userID)
                {
                    _userID = value;
                    NotifyPropertyChanged("UserID");
                }
            }
        }

        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                // String != compares contents, not references, so an equal string built elsewhere
                // raises nothing; going from null to "" does count as a change.
                if (value != _userName)
                {
                    _userName = value;
                    NotifyPropertyChanged("UserName");
                }
            }
        }

        public string UserAvatar
        {
            get
            {
                return _userAvatar;
            }
            set
            {
                if (value != _userAvatar)
                {
                    _userAvatar = value;
                    NotifyPropertyChanged("UserAvatar");
                }
            }
        }

        public string PowerImg
        {
            get
            {
                return _powerImg;
            }
            set
            {
                if (value != _powerImg)
                {
                    _powerImg = value;
                    NotifyPropertyChanged("PowerImg");
                }
            }
        }

        public string Queuing
        {
            get
            {
                return _queuing;
            }
            set
            {
                if (value != _queuing)
                {
                    _queuing = value;
                    NotifyPropertyChanged("Queuing");
                }
            }
        }

        public string Tips
        {
            get
            {
                return _tips;
            }
            set
            {
                if (value != _tips)
                {
                    _tips = value;
                    NotifyPropertyChanged("Tips");
                }
            }
        }

        public string AddTime
        {
            get
            {
                return _addTime;
            }
            set
            {
                if (value != _addTime)
                {
                    _addTime = value;
                    NotifyPropertyChanged("AddTime");
                }
            }
        }

        public int Count
        {
            get
            {
                return _count;
            }
            set
            {
                if (value != _count)
                {
                    _count = value;
                    NotifyPropertyChanged("Count");
                }
            }
        }

        public int CommentCount
        {
            get
            {
                return _commentCount;
            }
            set
            {
                if (value != _commentCount)
                {
                    _commentCount = value;
                    NotifyPropertyChanged("CommentCount");
                }
            }
        }

        public int CID
        {
            get
            {
                return _cID;
            }
            set
            {
                if (value != _cID)
                {
                    _cID = value;
                    NotifyPropertyChanged("CID");
                }
            }
        }

        public string ThumbImage
        {
            get
            {
                return _thumbImage;
            }
            set
            {
                if (value != _thumbImage)
                {
                    _thumbImage = value;
                    NotifyPropertyChanged("ThumbImage");
                }
            }
        }

        public Visibility HasStar
        {
            get
            {
                // The getter maps true to Visible and false to Collapsed.
                return _hasStar ? Visibility.Visible : Visibility.Collapsed;
            }
            set
            {
                // Only Visible maps to true and any other Visibility value stores false; setting
                // Collapsed while the flag is already false raises nothing.
                bool bool_value = value == Visibility.Visible ? true : false;
                if (bool_value != _hasStar)
                {
                    _hasStar = bool_value;
                    NotifyPropertyChanged("HasStar");
                }
            }
        }

        public Visibility HasPic
        {
            get
            {
                return _hasPic ? Visibility.Visible : Visibility.Collapsed;
            }
            set
            {
                // Same mapping as HasStar; the notification depends on the stored bool, so setting
                // Visible twice notifies once.
                bool bool_value = value == Visibility.Visible ? true : false;
                if (bool_value != _hasPic)
                {
                    _hasPic = bool_value;
                    NotifyPropertyChanged("HasPic");
                }
            }
        }

        public Visibility IsShowCount
        {
            get
            {
                return _isShowCount ? Visibility.Visible : Visibility.Collapsed;
            }
            set
            {
                // Same mapping again, for the count flag.
                bool bool_value = value == Visibility.Visible ? true : false;
                if (bool_value != _isShowCount)
                {
                    _isShowCount = bool_value;
                    NotifyPropertyChanged("IsShowCount");
                }
            }
        }

        /// <summary>
        /// Raised by every setter above after its field changes; listeners read the new value back
        /// through the getter.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // With no subscribers the event is null, and this check avoids a
            // NullReferenceException.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
