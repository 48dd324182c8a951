/*
 * Bindable view model for one promotion entry. Each setter stores its value and raises
 * PropertyChanged with the property's name only when the value actually changes, so bound controls
 * refresh only on real edits. HasDistance keeps a bool internally but exposes Visibility, so XAML
 * can show or hide the distance with no converter.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Windows;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMPromoItem : INotifyPropertyChanged
    {
        #region Binding

        public event EventHandler Click;

        string _promoImage;
        string _title;
        string _body;
        int _shopID;
        int _cID;
        int _downloadCount;
        string _distance;
        /// <summary>
        /// Backing flag for HasDistance. It is true exactly when the last value set was
        /// Visibility.Visible.
        /// </summary>
        bool _hasDistance;

        public string PromoImage
        {
            get
            {
                return _promoImage;
            }
            set
            {
                // Strings compare by value here, so assigning equal text, even a different
                // instance, raises no PropertyChanged.
                if (value != _promoImage)
                {
                    _promoImage = value;
                    NotifyPropertyChanged("PromoImage");
                }
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                if (value != _title)
                {
                    _title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }

        public string Body
        {
            get
            {
                return _body;
            }
            set
            {
                if (value != _body)
                {
                    _body = value;
                    NotifyPropertyChanged("Body");
                }
            }
        }

        public int ShopID
        {
            get
            {
                return _shopID;
            }
            set
            {
                // Ints get the same early exit. Setting ShopID to 5 twice raises one event, not
                // two.
                if (value != _shopID)
                {
                    _shopID = value;
                    NotifyPropertyChanged("ShopID");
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

        public string Distance
        {
            get
            {
                return _distance;
            }
            set
            {
                if (value != _distance)
                {
                    _distance = value;
                    NotifyPropertyChanged("Distance");
                }
            }
        }

        /// <summary>
        /// DownloadCount follows the same rule: only a different count reaches
        /// NotifyPropertyChanged.
        /// </summary>
        public int DownloadCount
        {
            get
            {
                return _downloadCount;
            }
            set
            {
                if (value != _downloadCount)
                {
                    _downloadCount = value;
                    NotifyPropertyChanged("DownloadCount");
                }
            }
        }

        public Visibility HasDistance
        {
            get
            {
                // Converts the stored flag at each read, so true yields Visible and false yields
                // Collapsed.
                return _hasDistance ? Visibility.Visible : Visibility.Collapsed;
            }
            set
            {
                // Only Visible maps to true, and any other value stores false. So setting
                // Collapsed on an item that is already hidden raises nothing.
                if (_hasDistance != (value == Visibility.Visible))
                {
                    _hasDistance = value == Visibility.Visible;
                    NotifyPropertyChanged("HasDistance");
                }
            }
        }

        #endregion
        #region PropertyChanged Helper
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // The handler is copied to a local, so a subscriber removed after the null check
            // cannot leave a null delegate to be invoked.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion


    }
}
