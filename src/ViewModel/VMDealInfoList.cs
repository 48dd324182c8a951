/*
 * Builds display rows for a deal's details from a flat list of typed Pair entries. Type 1 always
 * starts a title row. Types 2 and 3 either start a new row or fill Content or Image on the current
 * row, depending on the previous entry's type. Items is observable, so bound lists follow each
 * Clear and Add.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMDealInfoList : INotifyPropertyChanged
    {
        public VMDealInfoList()
        {
            this.Items = new ObservableCollection<VMDealInfoItem>();
        }

        /// <summary>
        /// VMDealInfoItem 对象的集合。
        /// </summary>
        public ObservableCollection<VMDealInfoItem> Items { get; private set; }

        /// <summary>
        /// 指示此类对象的数据当前是否已加载的属性。
        /// </summary>
        public bool IsDataLoaded { get; private set; }

        /// <summary>
        /// Only marks the list as loaded; Items is left unchanged.
        /// </summary>
        public void LoadData()
        {
            this.IsDataLoaded = true;
        }

        /// <summary>
        /// A type-2 or type-3 entry joins the current row only when it follows a lower type;
        /// otherwise it starts a row of its own. For example, types [1,2,3,2] give two rows: a
        /// title row with content and image, then a content-only row. Other types add nothing but
        /// still become lastType.
        /// </summary>
        public void LoadData(List<Pair> detailInfo)
        {
            VMDealInfoItem item=null;
            int lastType=0;
            this.Items.Clear();
            detailInfo.ForEach(o =>
            {
                switch (o.Type)
                {
                    case 1:
                        item = new VMDealInfoItem(o.Name, null, null);
                        this.Items.Add(item);
                        break;
                    case 2:
                        if (lastType == 0 || o.Type <= lastType)
                        {
                            item =new VMDealInfoItem(null, o.Name, null);
                            this.Items.Add(item);
                        }
                        else
                        {
                            item.Content = o.Name;
                        }
                        break;
                    case 3:
                        if (lastType == 0 || o.Type <= lastType)
                        {
                            item = new VMDealInfoItem(null, null, o.Name);
                            this.Items.Add(item);
                        }
                        else
                        {
                            item.Image = o.Name;
                        }
                        break;
                }
                lastType = o.Type;
            });
            this.IsDataLoaded = true;
        }

        /// <summary>
        /// Empties the rows and resets IsDataLoaded, so callers can tell the data must be loaded
        /// again.
        /// </summary>
        public void ClearData()
        {
            this.Items.Clear();
            this.IsDataLoaded = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
