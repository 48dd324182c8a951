/*
 * View model for a list of reviews. LoadData(ReviewList) first converts the owner's review, when
 * present, and then each listed review into VMReviewItem entries. Each entry gets a formatted
 * time, star and badge image paths and a display name, and is appended to
 * App.ReviewListView.Items. The parameterless LoadData only marks data as loaded. ClearData
 * empties this instance's Items and resets IsDataLoaded.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib;
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMReviewList : INotifyPropertyChanged
    {
        public VMReviewList()
        {
            this.Items = new ObservableCollection<VMReviewItem>();
        }

        public ObservableCollection<VMReviewItem> Items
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
            this.IsDataLoaded = true;
        }

        public void LoadData(ReviewList dataList)
        {
            if (dataList.OwnerReview != null)
            { 
                // A star or power above zero picks a path such as Images/star4.png or
                // Images/badge2.png; zero or less leaves the path empty.
                string powerImg = dataList.OwnerReview.Star > 0 ? string.Format("Images/star{0}.png", dataList.OwnerReview.Star) : "";
                string userLevelImg = dataList.OwnerReview.User.UserPower > 0 ? string.Format("Images/badge{0}.png", dataList.OwnerReview.User.UserPower) : "";

                // The owner's item takes its avatar from App.CurUser and is given no Shop.
                App.ReviewListView.Items.Add(new VMReviewItem()
                {
                    AddTime = dataList.OwnerReview.Time.ToString("yy-MM-dd HH:mm"),
                    CID = dataList.OwnerReview.ID,
                    Price = dataList.OwnerReview.PriceText,
                    ReviewBody = dataList.OwnerReview.ReviewBody,
                    UserName = dataList.OwnerReview.User.NickName,
                    PowerImg = powerImg,
                    UserLevelImg = userLevelImg,
                    UserAvatar = App.CurUser.Avatar,
                    ShopID = dataList.OwnerReview.ShopID
                });
            }

            dataList.List.ForEach(s =>
                {
                    Shop theShop = null;
                    if (dataList.RelativeShop != null && dataList.RelativeShop.Count > 0)
                    {
                        // When RelativeShop is non-empty, every listed review's ShopID must match
                        // one of its shops, since First throws when none matches. With no related
                        // shops the item keeps a null Shop.
                        theShop = dataList.RelativeShop.First(t => t.ID == s.ShopID);
                    }

                    string userName = null;
                    // A matched shop's name is shown in place of the reviewer's nickname.
                    if (theShop != null)
                    {
                        userName = theShop.Name;
                    }
                    else
                    {
                        userName = s.User.NickName;
                    }

                    // The star path is built for any value, so a star of 0 gives Images/star0.png.
                    string powerImg = string.Format("Images/star{0}.png", s.Star);
                    string userLevelImg = s.User.UserPower > 0 ? string.Format("Images/badge{0}.png", s.User.UserPower) : "";
                    string user_avatar = s.User.Avatar;

                    // A null or empty avatar falls back to the bundled avatar_48 image.
                    if (string.IsNullOrEmpty(user_avatar))
                    {
                        user_avatar = "Images/avatar_48.png";
                    }

                    App.ReviewListView.Items.Add(new VMReviewItem()
                    {
                        AddTime = s.Time.ToString("yy-MM-dd HH:mm"),
                        CID = s.ID,
                        Price = s.PriceText,
                        ReviewBody = s.ReviewBody,
                        UserName = userName,
                        PowerImg = powerImg,
                        UserLevelImg = userLevelImg,
                        UserAvatar = user_avatar,
                        ShopID = s.ShopID,
                        Shop = theShop
                    });
                });

            // Set even when the list held no reviews.
            this.IsDataLoaded = true;
        }

        public void ClearData()
        {
            this.Items.Clear();
            this.IsDataLoaded = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // Used to notify Silverlight that a property has changed.
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
