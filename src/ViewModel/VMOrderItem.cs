/*
 * Bindable order row whose setters raise PropertyChanged only when the value changes. IsVisibility
 * is stored as a bool and exposed as a Visibility, and Price stores the incoming text with a ￥
 * prefix.
 */
using System;
using Microsoft.Phone.Controls;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMOrderItem : INotifyPropertyChanged
    {
        public event EventHandler Click;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; every setter routes through it
        /// with its own property name.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

        }

        /// <summary>
        /// Backing flag for IsVisibility; it is false by default, so a new item reports Collapsed.
        /// </summary>
        private bool _isVisiblity;
        public Visibility IsVisibility
        {
            get
            {
                return _isVisiblity ? Visibility.Visible : Visibility.Collapsed;
            }
            set
            {
                // Only Visibility.Visible counts as true; Collapsed maps to false.
                bool nv = value == Visibility.Visible;
                if (nv != _isVisiblity)
                {
                    _isVisiblity = nv;
                    NotifyPropertyChanged("IsVisibility");
                }
            }
        }

        private string _title;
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

        private string _photo;
        public string Photo
        {
            get { return _photo; }

            set
            {
                if (value != _photo)
                {
                    _photo = value;
                    NotifyPropertyChanged("Photo");
                }
            }
        }
        /// <summary>
        /// Holds the price text as displayed, already carrying the ￥ prefix.
        /// </summary>
        private string _price;
        public string Price
        {
            get { return _price; }

            set
            {
                // The new value is compared with the stored, prefixed text and then stored with a
                // ￥ prefix: setting "12.5" stores and returns "￥12.5".
                if (value != _price)
                {
                    _price = "￥" + value;
                    NotifyPropertyChanged("Price");
                }
            }
        }

        /// <summary>
        /// Order ID; setting it to the current value raises nothing.
        /// </summary>
        private int _id;
        public int ID
        {
            get { return _id; }

            set
            {
                if (value != _id)
                {
                    _id = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }

        private string _statusimg;
        public string StatusImg
        {
            get { return _statusimg; }

            set
            {
                if (value != _statusimg)
                {
                    _statusimg = value;
                    NotifyPropertyChanged("StatusImg");
                }
            }
        }

    }
}
