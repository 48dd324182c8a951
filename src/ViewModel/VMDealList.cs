/*
 * Converts Deal entities into VMDealItem rows with a status badge, a fallback photo, an optional
 * distance, and formatted price and count strings. The rows are added to App.DealListView.Items,
 * and IsDataLoaded is set after the whole batch. ClearData empties this instance's Items and
 * resets the flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.ComponentModel;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMDealList : INotifyPropertyChanged
    {
        public VMDealList()
        {
            Items = new ObservableCollection<VMDealItem>();
        }

        public ObservableCollection<VMDealItem> Items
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

        /// <summary>
        /// curPoint is optional; without it every row's Distance stays an empty string.
        /// </summary>
        public void LoadData(List<Deal> dataList, Point curPoint = null)
        {
            dataList.ForEach(s =>
                {

                    string status = null;
                    // Status is tested as bit flags in priority order 16, then 2, then 1: Status
                    // 18 (16|2) shows the coming badge, 3 shows the all-out badge, and 0 leaves
                    // StatusImg null.
                    if ((s.Status & 16) == 16)
                    {
                        status = "/Images/status_coming.png";
                    }
                    else if ((s.Status & 2) == 2)
                    {
                        status = "/Images/status_allout.png";
                    }
                    else if ((s.Status & 1) == 1)
                    {
                        status = "/Images/status_new.png";
                    }

                    string photo = s.Photo;
                    if (string.IsNullOrEmpty(photo))
                        photo = "Images/shopnopic_120x90.png";

                    string distance = "";
                    // A latitude or longitude of 0 is treated as no location, so no distance is
                    // computed for that deal.
                    if (curPoint != null && s.Latitude != 0 && s.Longitude != 0)
                    {
                        // LocationHelper works out an integer distance between the deal and the
                        // current point, then turns it into a display string.
                        int dis = LocationHelper.CalculateDistance(new Point(s.Latitude, s.Longitude), curPoint);
                        distance = LocationHelper.ProcessDistance(dis);
                    }

                    // Prices get a ￥ prefix and Count gets a 人 suffix, for example Count 25 gives
                    // "25人".
                    App.DealListView.Items.Add(new VMDealItem()
                    {
                        ShortTitle = s.ShortTitle,
                        ID = s.ID,
                        Region = s.RegionName,
                        Price = "￥" + s.Price.ToString(),
                        OriginalPrice = "￥" + s.OriginalPrice.ToString(),
                        Title = s.Title,
                        Photo = photo,
                        StatusImg = status,
                        Distance = distance,
                        Count = s.Count.ToString() + "人",
                    });
                }
            );
            IsDataLoaded = true;
        }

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
