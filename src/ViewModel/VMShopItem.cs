/*
 * Bindable view model for one shop entry. The text properties and CID store their values and raise
 * PropertyChanged with their own name only when the value actually differs. The promo, check-in,
 * card and groupon flags are kept as bools and exposed as Visibility, so XAML can show or hide
 * each badge directly. HasDistance has no backing field or setter; it is derived from the distance
 * text on every read.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Lantero.Mobile.WindowsPhone.Control;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMShopItem : INotifyPropertyChanged
    {
        #region Binding

        public event EventHandler Click;

        string _shopImage;
        string _shopName;
        string _starImg;

        string _region;
        string _category;

        string _price;
        string _distance;

        /// <summary>
        /// Badge flags. Each is true exactly when its property was last set to Visibility.Visible.
        /// </summary>
        bool _isCard;
        bool _isPromo;
        bool _isCheckin;
        bool _isGroupon;

        int _cID;

        string _nextString;

        public Visibility IsPromo
        {
            get { return _isPromo ? Visibility.Visible : Visibility.Collapsed; }
            set
            {
                // Compares the stored flag with what the incoming value means, so Collapsed on a
                // false flag or Visible on a true one raises nothing.
                if (_isPromo != (value == Visibility.Visible))
                {
                    _isPromo = value == Visibility.Visible;
                    NotifyPropertyChanged("IsPromo");
                }
            }
        }

        public Visibility IsCheckin
        {
            get { return _isCheckin ? Visibility.Visible : Visibility.Collapsed; }
            set
            {
                if (_isCheckin != (value == Visibility.Visible))
                {
                    _isCheckin = value == Visibility.Visible;
                    NotifyPropertyChanged("IsCheckin");
                }
            }
        }

        public Visibility HasDistance
        {
            // Null or empty distance gives Collapsed, and any other text gives Visible. For
            // example, "1.2km" shows the distance.
            get { return !String.IsNullOrEmpty(_distance) ? Visibility.Visible : Visibility.Collapsed; }
        
        }


        public Visibility IsCard
        {
            get { return _isCard ? Visibility.Visible : Visibility.Collapsed; }
            set
            {
                if (_isCard != (value == Visibility.Visible))
                {
                    _isCard = value == Visibility.Visible;
                    NotifyPropertyChanged("IsCard");
                }
            }
        }

        public Visibility IsGroupon
        {
            get { return _isGroupon ? Visibility.Visible : Visibility.Collapsed; }
            set
            {
                if (_isGroupon != (value == Visibility.Visible))
                {
                    _isGroupon = value == Visibility.Visible;
                    NotifyPropertyChanged("IsGroupon");
                }
            }
        }

        public string ShopImage
        {
            get
            {
                return _shopImage;
            }
            set
            {
                // Strings compare by value, so reassigning the same text raises no event.
                if (value != _shopImage)
                {
                    _shopImage = value;
                    NotifyPropertyChanged("ShopImage");
                }
            }
        }

        public string ShopName
        {
            get
            {
                return _shopName;
            }
            set
            {
                if (value != _shopName)
                {
                    _shopName = value;
                    NotifyPropertyChanged("ShopName");
                }
            }
        }

        public string StarImg
        {
            get
            {
                return _starImg;
            }
            set
            {
                if (value != _starImg)
                {
                    _starImg = value;
                    NotifyPropertyChanged("StarImg");
                }
            }
        }

        public string Region
        {
            get
            {
                return _region;
            }
            set
            {
                // Region, Category and Price follow the same pattern: a changed value is stored
                // first, then announced under the property's own name.
                if (value != _region)
                {
                    _region = value;
                    NotifyPropertyChanged("Region");
                }
            }
        }

        public string Category
        {
            get
            {
                return _category;
            }
            set
            {
                if (value != _category)
                {
                    _category = value;
                    NotifyPropertyChanged("Category");
                }
            }
        }

        public string Price
        {
            get
            {
                return _price;
            }
            set
            {
                if (value != _price)
                {
                    _price = value;
                    NotifyPropertyChanged("Price");
                }
            }
        }

        public string Distance
        {
            get
            {
                return _distance;
            }
            set
            {
                // Raises only Distance. HasDistance reads _distance directly and has no event of
                // its own.
                if (value != _distance)
                {
                    _distance = value;
                    NotifyPropertyChanged("Distance");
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
                // Setting CID to its current value returns without notifying. For example, 7 then
                // 7 raises a single event.
                if (value != _cID)
                {
                    _cID = value;
                    NotifyPropertyChanged("CID");
                }
            }
        }

        public string NextString
        {
            get
            {
                return _nextString;
            }
            set
            {
                // NextString is plain text with the same change check as the other strings.
                if (value != _nextString)
                {
                    _nextString = value;
                    NotifyPropertyChanged("NextString");
                }
            }
        }

        #endregion
        #region PropertyChanged Helper
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // The handler is copied to a local, so a subscriber removed between the null check and
            // the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
