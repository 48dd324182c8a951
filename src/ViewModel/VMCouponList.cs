/*
 * Holds coupon rows for data binding and turns CouponList entities into VMCouponItem entries with
 * ready-to-show strings. LoadData(CouponList) walks the entity list in order, appends one item per
 * coupon to App.CouponListView.Items, then sets IsDataLoaded; ClearData empties Items and resets
 * the flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMCouponList : INotifyPropertyChanged
    {
        public VMCouponList()
        {
            this.Items = new ObservableCollection<VMCouponItem>();
        }

        /// <summary>
        /// A collection for ItemViewModel objects.
        /// </summary>
        public ObservableCollection<VMCouponItem> Items { get; private set; }

        public bool IsDataLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// Loads nothing and only marks the list as loaded.
        /// </summary>
        public void LoadData()
        {
            this.IsDataLoaded = true;
        }

        public void LoadData(CouponList dataList)
        {
            dataList.List.ForEach(s =>
            {
                // TimeSpan.Days drops the partial day, so a date 3 days 20 hours ahead gives "3天"
                // and one 1 day 6 hours past gives "-1天".
                TimeSpan ts = s.Date - DateTime.Now;
                // Either the expired or the used flag alone collapses the bound element.
                App.CouponListView.Items.Add(new VMCouponItem()
                {
                    ID = s.ID,
                    IsExpired = s.IsExpired,
                    IsUsed = s.IsUsed,
                    Region=s.RegionName,
                    IsVisibility = s.IsExpired || s.IsUsed ? Visibility.Collapsed : Visibility.Visible,
                    Title = s.Title,
                    Time = s.Date.ToString("yyyy-MM-dd"),
                    Code = s.Code != null ? s.Code.Name : null,
                    OutTime = ts.Days + "天",
                });
            });
            this.IsDataLoaded = true;
        }

        /// <summary>
        /// Resetting the flag lets the next load run as a first load.
        /// </summary>
        public void ClearData()
        {
            this.Items.Clear();
            this.IsDataLoaded = false;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        // Used to notify Silverlight that a property has changed.
        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying the delegate first means a handler removed after the null check cannot make
            // the call fail.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
