/*
 * A view model holds the promotion rows for one list type and one city. LoadData appends
 * VMPromoItem rows built from a PromoList and adds a distance text when a current location is
 * given. IsDataLoaded reports true only while CityID still equals App.CurCity.ID, so switching
 * city makes the cached rows count as not loaded without clearing them. ClearData empties the rows
 * and resets the flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.Windows;
using Point = Lantero.Mobile.WindowsPhone.WPLib.Entity.Point;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMPromoList : INotifyPropertyChanged
    {
        #region VMPromoList 私有变量
        /// <summary>
        /// Raw flag set by the LoadData overloads and ClearData; the public getter also checks the
        /// city.
        /// </summary>
        private bool _isDataLoaded;
        public string Type { get; private set; }
        public int CityID { get; private set; }
        #endregion

        #region VMPromoList 构造函数
        public VMPromoList(string type, int cityID)
        {
            this.Items = new ObservableCollection<VMPromoItem>();
            this.Type = type;
            this.CityID = cityID;
        }
        #endregion

        #region VMPromoList 属性
        public ObservableCollection<VMPromoItem> Items { get; private set; }

        // 是否完成加载已缓存的促销列表数据
        public bool IsDataLoaded
        {
            get
            {
                // If the rows were loaded for city 2 and the current city becomes 5, this returns
                // false even though Items still holds city 2's rows.
                return this._isDataLoaded && this.CityID == App.CurCity.ID;
            }
            private set
            {
                this._isDataLoaded = value;
            }
        }
        #endregion

        #region VMPromoList 方法
        /// <summary>
        /// Marks the list as loaded without adding rows, leaving whatever Items already holds.
        /// </summary>
        public void LoadData()
        {
            this.IsDataLoaded = true;
        }

        // 加载促销列表
        public void LoadData(PromoList promoList, Point curPoint = null)
        {
            // Rows are appended and existing ones are kept, so a fresh list needs ClearData first.
            promoList.List.ForEach(p =>
            {
                string distance = "";
                // Without a current point the distance stays empty and HasDistance below collapses
                // it.
                if (curPoint != null)
                {
                    int calculatedDistance = LocationHelper.CalculateDistance(
                        new Point(p.Latitude, p.Longitude), curPoint);
                    distance = LocationHelper.ProcessDistance(calculatedDistance);
                }
                // The row shows the shop name as its title and the promotion title as its body.
                this.Items.Add(new VMPromoItem() { 
                    CID = p.ID, 
                    ShopID = p.ShopID,
                    Title = p.ShopName,
                    Body = p.PromoTitle,
                    PromoImage = p.PromoPhoto,
                    DownloadCount = p.DownloadCount,
                    HasDistance = curPoint == null ? Visibility.Collapsed : Visibility.Visible,
                    Distance = distance
                });
            });
            this.IsDataLoaded = true;
        }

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
