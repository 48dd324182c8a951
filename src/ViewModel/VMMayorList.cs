/*
 * Turns a MayorList page into numbered VMMayorItem rows added to App.MayorListView.Items. Each row
 * shows the shop name with its branch appended, and the time formatted with a 成为酋长 suffix.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.ComponentModel;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMMayorList : INotifyPropertyChanged
    {
        public VMMayorList()
        {
            Items = new ObservableCollection<VMMayorItem>();

        }

        public ObservableCollection<VMMayorItem> Items
        {
            get;
            private set;
        }

        public bool IsDataLoaded
        {
            get;
            private set;
        }

        public void LoadData()
        {
            IsDataLoaded = true;
        }

        public void LoadData(MayorList dataList)
        {
            // Numbering continues from StartIndex through the pre-increment below: StartIndex 20
            // makes the first row "21. ...", so later pages keep counting on.
            int i = dataList.StartIndex;
            dataList.List.ForEach(s =>
                {
                    string shopNameFormat = s.Shop.Name;
                    // A non-empty branch is appended in parentheses, for example name A with
                    // branch B gives "A (B)".
                    if (!string.IsNullOrEmpty(s.Shop.BranchName))
                        shopNameFormat = string.Format("{0} ({1})", shopNameFormat, s.Shop.BranchName);
                    App.MayorListView.Items.Add(new VMMayorItem()
                    {
                        ID = s.Shop.ID,
                        ShopName = string.Format("{0}. {1}", ++i, shopNameFormat),
                        Time = s.Time.ToString("yy-MM-dd HH:mm") + "成为酋长"
                    });
                }
            );
            // Set after all rows are added, and also when the list was empty.
            IsDataLoaded = true;
        }

        /// <summary>
        /// Empties this instance's Items and clears IsDataLoaded so the next load starts fresh.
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
