/*
 * Bindable view model for one coupon. Each setter stores a new value and raises PropertyChanged
 * with the property's name only when the value differs, so bound views refresh. Time is the
 * exception: it appends a status word chosen from IsExpired and IsUsed at the moment it is set, so
 * those two flags must be assigned first. IsVisibility keeps a bool and converts it to and from
 * Visibility.
 */
using System;
using System.Windows;
using System.ComponentModel;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    /// <summary>
    /// View model for Coupon Item 优惠券
    /// </summary>
    public class VMCouponItem : INotifyPropertyChanged
    {
        public event EventHandler Click;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Does nothing while no handler is subscribed.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }


        private int _id;
        private string _title;
        private string _region;
        private string _time;
        private string _code;
        private bool _isExpired;
        private bool _isUsed;
        private bool _isVisiblity;
        private string _outtime;


        /// <summary>
        /// Stored as a bool: Visible maps to true and every other value to false. The getter yields
        /// only Visible or Collapsed, and an event is raised only when the bool changes.
        /// </summary>
        public Visibility IsVisibility 
        {
            get
            {
                return _isVisiblity ? Visibility.Visible : Visibility.Collapsed;
            }
            set
            {
                bool visiblity = (value == Visibility.Visible);
                if (visiblity != _isVisiblity)
                {
                    _isVisiblity = visiblity;
                    this.NotifyPropertyChanged("IsVisibility");
                }
            }
        }
        /// <summary>
        /// 标题
        /// </summary>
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

        public string Region
        {
            get
            {
                return _region;
            }
            set
            {
                if (value != _region)
                {
                    _region = value;
                    NotifyPropertyChanged("Region");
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
                    // Expired takes priority over used. A value "T" becomes "T 过期" when expired,
                    // else "T 使用" when used, else "T 到期". The suffix is fixed at set time and is
                    // not recomputed if the flags change later.
                    if(IsExpired)
                        _time = value+" 过期";
                    else if(IsUsed)
                        _time = value + " 使用";
                    else
                        _time = value+" 到期";
                    NotifyPropertyChanged("Time");
                }
            }
        }

        /// <summary>
        /// Stored unchanged, with no status suffix, unlike Time.
        /// </summary>
        public string OutTime
        {
            get
            {
                return _outtime;
            }
            set
            {
                if (value != _outtime)
                {
                    _outtime = value;
                    NotifyPropertyChanged("OutTime");
                }
            }
        }

        public string Code
        {
            get
            {
                return _code;
            }
            set
            {
                if (value != _code)
                {
                    _code = value;
                    NotifyPropertyChanged("Code");
                }
            }
        }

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
        /// Changing this flag does not update Time, so set it before Time.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return _isExpired;
            }
            set
            {
                if (value != _isExpired)
                {
                    _isExpired = value;
                    NotifyPropertyChanged("IsExpired");
                }
            }
        }

        /// <summary>
        /// Checked after IsExpired when Time builds its suffix, and only matters when the coupon is
        /// not expired.
        /// </summary>
        public bool IsUsed
        {
            get
            {
                return _isUsed;
            }
            set
            {
                if (value != _isUsed)
                {
                    _isUsed = value;
                    NotifyPropertyChanged("IsUsed");
                }
            }
        }
    }
}
