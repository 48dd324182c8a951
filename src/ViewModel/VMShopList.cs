/*
 * A view model holds shop rows for list pages. One LoadData overload fills rows for general shop
 * lists and adds a distance text when a location is known. Another fills a numbered list for the
 * personal centre, using a placeholder photo where a shop has none. Both overloads append to
 * Items, set the badge visibilities from the shop's card and promo data, and mark the list loaded.
 * ClearData empties Items and resets the flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Point = Lantero.Mobile.WindowsPhone.WPLib.Entity.Point;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMShopList : INotifyPropertyChanged
    {
        #region VMShopList 构造函数
        public VMShopList()
        {
            this.Items = new ObservableCollection<VMShopItem>();
        }
        #endregion

        #region VMShopList 属性
        public ObservableCollection<VMShopItem> Items { get; private set; }

        // 是否完成加载已缓存的商户列表数据
        public bool IsDataLoaded { get; private set; }
        #endregion

        #region VMShopList 方法
        public void LoadData()
        {
            this.IsDataLoaded = true;
        }

        // 加载商户列表
        public void LoadData(List<Shop> dataList, Point curPoint = null)
        {
            dataList.ForEach(s =>
            {
                string shopName = s.Name;
                if (!string.IsNullOrEmpty(s.BranchName))
                {
                    // A branch gives "Name (Branch)", with a space before the parenthesis.
                    shopName = string.Format("{0} ({1})", shopName, s.BranchName);
                }
                // The star image is picked by ShopPower, so a ShopPower of 35 gives star35.png.
                string starImg = string.Format("/com.lantero.wp;component/Images/star{0}.png", s.ShopPower);
                string pic = s.DefaultPic;
                string distance = "";
                if (curPoint != null)
                {
                    // A latitude or longitude of exactly 0 counts as no location, and such a shop
                    // gets no distance.
                    if (s.Latitude != 0 && s.Longitude != 0)
                    {
                        int calculatedDistance = LocationHelper.CalculateDistance(
                            new Point(s.Latitude, s.Longitude), curPoint);
                        distance = LocationHelper.ProcessDistance(calculatedDistance);
                    }
                }
                // IsCard needs a non-null, non-empty Card. The promo, check-in and group-buy
                // markers only need a non-null value.
                this.Items.Add(new VMShopItem() { 
                    CID = s.ID, 
                    Category = s.CategoryName, 
                    Region = s.RegionName, 
                    Price = s.PriceText, 
                    ShopName = shopName, 
                    ShopImage = pic, 
                    StarImg = starImg, 
                    Distance = distance,

                    IsCard = s.Card != "" && s.Card != null ? Visibility.Visible : Visibility.Collapsed,
                    IsPromo = s.Promo != null ? Visibility.Visible : Visibility.Collapsed,
                    IsCheckin = s.Campaign != null ? Visibility.Visible : Visibility.Collapsed,
                    IsGroupon = s.Deals != null ? Visibility.Visible : Visibility.Collapsed
                });
            });
            this.IsDataLoaded = true;
        }

        // 加载个人中心商户列表
        public void LoadData(ShopList dataList)
        {
            // Numbering continues from the page's StartIndex with pre-increment, so a StartIndex
            // of 20 labels the first row "21. name".
            int i = dataList.StartIndex;
            dataList.List.ForEach(s =>
            {
                string shopName = s.Name;
                if (!string.IsNullOrEmpty(s.BranchName))
                {
                    // This overload puts no space before the branch parenthesis, unlike the
                    // general list.
                    shopName += string.Format("({0})", s.BranchName);
                }
                string starImg = string.Format("/com.lantero.wp;component/Images/star{0}.png", s.ShopPower);
                string pic = s.DefaultPic;
                // A null or empty DefaultPic falls back to the bundled no-photo image.
                if (string.IsNullOrEmpty(pic))
                    pic = "/com.lantero.wp;component/Images/shopnopic_120x90.png";

                // This list shows no distance, and IsCheckin and IsGroupon keep the VMShopItem
                // defaults.
                string distance = "";

                this.Items.Add(new VMShopItem()
                {
                    CID = s.ID,
                    Category = s.CategoryName,
                    Region = s.RegionName,
                    Price = s.PriceText,
                    ShopName = string.Format("{0}. {1}", ++i, shopName),
                    ShopImage = pic,
                    StarImg = starImg,
                    Distance = distance,
                    IsCard = s.Card != "" && s.Card != null ? Visibility.Visible : Visibility.Collapsed,
                    IsPromo = s.Promo != null ? Visibility.Visible : Visibility.Collapsed
                });
            });
            this.IsDataLoaded = true;
        }

        /// <summary>
        /// Empties the rows and resets the loaded flag so the next LoadData starts a fresh list.
        /// </summary>
        public void ClearData()
        {
            this.Items.Clear();
            this.IsDataLoaded = false;
        }
        #endregion

        #region INotifyPropertyChanged事件实现部分
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
