/*
 * Builds the bound check-in list from CheckIn entities, turning each one into a VMCheckinItem with
 * display strings and visibility flags. Each LoadData call appends to Items. ClearData empties the
 * list and clears IsDataLoaded, so a reload does not duplicate rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.ComponentModel;
using System.Windows;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMCheckinList : INotifyPropertyChanged
    {
        public VMCheckinList()
        {
            Items = new ObservableCollection<VMCheckinItem>();
        }

        public ObservableCollection<VMCheckinItem> Items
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
        /// Marks the list as loaded without adding any items.
        /// </summary>
        public void LoadData()
        {
            IsDataLoaded = true;
        }

        public void LoadData(ShopCheckIn dataList)
        {
            // Shop check-ins are shown with the user's name and ID and with the count column
            // visible.
            LoadData(dataList.List,true);
        }
        public void LoadData(List<CheckIn> dataList,bool isShowCount)
        {
            // isShowCount picks the identity on each row: true shows the user's nickname with CID
            // set to the user ID, false shows the shop name with CID set to the shop ID.
            dataList.ForEach(s =>
                {
                    // The star rating picks an image file, for example Star 3 gives
                    // "Images/star3.png"; Star 0 collapses the star through HasStar.
                    string powerImg = string.Format("Images/star{0}.png", s.Star);
                    string userName = isShowCount ? s.User.NickName : s.ShopName;
                    int CID = isShowCount ? s.User.UserID : s.ShopID;
                    Items.Add(new VMCheckinItem()
                    {
                        UserID = s.User.UserID,
                        AddTime = s.Time.ToString("yy-MM-dd HH:mm"),
                        CID = CID,
                        Queuing = s.Queuing,
                        Tips = s.Tips,
                        UserName = userName,
                        PowerImg = powerImg,
                        ThumbImage = s.ThumbImage,
                        UserAvatar = s.User.Avatar,
                        CommentCount = s.CommentCount,
                        Count = s.Count,
                        HasPic = string.IsNullOrEmpty(s.ThumbImage) ? Visibility.Collapsed : Visibility.Visible,
                        HasStar = s.Star == 0 ? Visibility.Collapsed : Visibility.Visible,
                        IsShowCount = isShowCount ? Visibility.Visible : Visibility.Collapsed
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
