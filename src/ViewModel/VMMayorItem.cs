/*
 * Holds one bindable row with a shop name, a time string and an ID. Each setter stores a new value
 * only when it differs from the current one, then raises PropertyChanged with the property's name,
 * so bound controls refresh once per real change.
 */
using System;
using System.ComponentModel;
using System.Windows.Resources;
using System.Windows;
using System.Windows.Markup;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMMayorItem : INotifyPropertyChanged
    {
        private string _shopName;
        public event EventHandler Click;
        public string ShopName
        {
            get
            {
                return _shopName;
            }
            set
            {
                // String != compares text, so reassigning the same text raises no event.
                if (value != _shopName)
                {
                    _shopName = value;
                    NotifyPropertyChanged("ShopName");
                }
            }
        }

        private string _time;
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

        private int _id;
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

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // This null check covers the case where nothing is bound yet.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
