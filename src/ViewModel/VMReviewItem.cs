/*
 * Carries one review's display fields for data binding. Each property keeps a private backing
 * field, and its setter stores a new value and raises PropertyChanged with the property's name
 * only when the value differs from the stored one. Setting a property to the value it already
 * holds therefore causes no event and no refresh in the bound UI. The string properties hold text
 * or image paths as given, with no formatting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMReviewItem : INotifyPropertyChanged

    {
        public event EventHandler Click;

        private string _userName;
        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                // Strings compare by content here, so assigning an equal but separate string
                // raises no event.
                if (value != _userName)
                {
                    _userName = value;
                    NotifyPropertyChanged("UserName");
                }
            }
        }

        private string _userLevelImg;
        public string UserLevelImg
        {
            get
            {
                return _userLevelImg;
            }
            set
            {
                if (value != _userLevelImg)
                {
                    _userLevelImg = value;
                    NotifyPropertyChanged("UserLevelImg");
                }
            }
        }

        private string _userAvatar;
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

        private string _powerImg;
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

        private string _price;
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


        //原始描述
        private string _reviewBody;
        /// <summary>
        /// Holds the review text as set, unchanged.
        /// </summary>
        public string ReviewBody
        {
            get
            {
                return _reviewBody;
            }
            set
            {
                if (value != _reviewBody)
                {
                    _reviewBody = value;
                    NotifyPropertyChanged("ReviewBody");
                }
            }
        }

        private string _addTime;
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

        /// <summary>
        /// Ints compare by value, so writing the same id again raises nothing; a new item starts at
        /// 0.
        /// </summary>
        private int _cID;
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

        /// <summary>
        /// Like CID, starts at 0 and raises PropertyChanged only when a different id is written.
        /// </summary>
        private int _shopID;
        public int ShopID
        {
            get
            {
                return _shopID;
            }
            set
            {
                if (value != _shopID)
                {
                    _shopID = value;
                    NotifyPropertyChanged("ShopID");
                }
            }
        }
        private string _nextString;
        public string NextString
        {
            get { return _nextString; }
            set
            {
                if (value != _nextString)
                {
                    _nextString = value;
                    NotifyPropertyChanged("NextString");
                }
            }
        }
        /// <summary>
        /// The comparison below uses the != operator of the Shop type, so whether an equal but
        /// separate Shop raises the event depends on that type.
        /// </summary>
        private WPLib.Entity.Shop _shop;
        public WPLib.Entity.Shop Shop
        {
            get { return _shop; }
            set
            {
                if (value != _shop)
                {
                    _shop = value;
                    NotifyPropertyChanged("Shop");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Passes this instance as sender so a listener can tell which review changed.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            // Taking a local copy keeps a handler removed between the check and the call from
            // causing a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
