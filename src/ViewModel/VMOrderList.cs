/*
 * Maps an OrderList page to VMOrderItem rows added to App.OrderListView.Items, marking each row
 * visible or collapsed by whether the list holds unpaid orders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.ComponentModel;
using Lantero.Mobile.WindowsPhone.WPLib;
using System.Windows;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMOrderList : INotifyPropertyChanged
    {
        public VMOrderList()
        {
            Items = new ObservableCollection<VMOrderItem>();
        }

        public ObservableCollection<VMOrderItem> Items
        {
            get;
            private set;
        }

        public bool IsDataLoaded
        {
            get;
            private set;
        }

        /// <summary>
        /// Marks the list as loaded without adding rows.
        /// </summary>
        public void LoadData()
        {
            IsDataLoaded = true;
        }

        /// <summary>
        /// IsUnpaid applies to the whole batch: true makes every row's IsVisibility Visible, and
        /// false makes it Collapsed.
        /// </summary>
        public void LoadData(OrderList dataList,bool IsUnpaid)
        {
            dataList.List.ForEach(s =>
                {
                    // TotalPrice is passed as plain text; the VMOrderItem Price setter adds the ￥
                    // prefix.
                    App.OrderListView.Items.Add(new VMOrderItem()
                    {
                        ID = s.ID,
                        Title = s.Title,
                        Photo = s.Photo,
                        Price = s.TotalPrice.ToString(),
                        IsVisibility = IsUnpaid? Visibility.Visible : Visibility.Collapsed
                    });
                }
            );
            IsDataLoaded = true;
        }

        /// <summary>
        /// Empties this instance's Items and clears IsDataLoaded so the next LoadData starts from
        /// an empty list.
        /// </summary>
        public void ClearData()
        {
            Items.Clear();
            IsDataLoaded = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (null != PropertyChanged)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
