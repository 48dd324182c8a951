/*
 * Bindable title, content and optional image for one deal-detail entry. The setters raise
 * PropertyChanged only when the value actually changes, while HasImg is computed from the image
 * string on each read.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMDealInfoItem:INotifyPropertyChanged
    {
        private string _title;
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                // Setting the same string again is ignored, so bound views are not refreshed
                // needlessly.
                if (value != _title)
                {
                    _title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }

        private string _content;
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
        private string _image;
        public string Image
        {
            get
            {
                return _image;
            }
            set
            {
                if (value != _image)
                {
                    _image = value;
                    NotifyPropertyChanged("Image");
                }
            }
        }

        /// <summary>
        /// Visible when the image string is non-empty, Collapsed for null or an empty string; it is
        /// worked out from the backing field on every read.
        /// </summary>
        public Visibility HasImg
        {
            get
            {
                if (!string.IsNullOrEmpty(_image))
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Assigns the backing fields directly, so constructing an item raises no PropertyChanged
        /// events.
        /// </summary>
        public VMDealInfoItem(string title,string content,string image)
        {
            _title = title;
            _content = content;
            _image = image;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when at least one handler is attached; with no handlers it
        /// does nothing.
        /// </summary>
        private void NotifyPropertyChanged(String propertyName)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
