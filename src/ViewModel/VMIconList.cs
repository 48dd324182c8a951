/*
 * Keeps a bindable collection of icon items for one kind of list and records the city it was
 * loaded for. Each LoadData overload turns entities into VMIconItem entries and marks the list as
 * loaded for App.CurCity.ID. IsDataLoaded then stays true only while that city is current, so
 * pages such as the search page reload after a city change. ClearData empties the items and resets
 * both the city and the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.ComponentModel;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMIconList : INotifyPropertyChanged  
    {
        /// <summary>
        /// Indicates whether the list data has been loaded.
        /// </summary>
        private bool _isDataLoaded;

        public string Type
        {
            get;
            private set;
        }

        public int CityID
        {
            get;
            private set;
        }

        public VMIconList(string type, int cityID)
        {
            Items = new ObservableCollection<VMIconItem>();
            Type = type;
            CityID = cityID;
        }

        public ObservableCollection<VMIconItem> Items
        {
            get;
            private set;
        }

        public bool IsDataLoaded
        {
            get
            {
                // Example: a list loaded while CurCity.ID is 1 reports true; once the current city
                // becomes 2 it reports false until it is cleared and loaded again.
                return this._isDataLoaded && CityID == App.CurCity.ID;
            }
            private set
            {
                this._isDataLoaded = value;
            }
        }

        /// <summary>
        /// Marks the list as loaded without adding items or changing CityID.
        /// </summary>
        public void LoadData()
        {
            IsDataLoaded = true;
        }

        public void LoadData(List<Category> list)
        {
            // Items are appended, not replaced, so callers clear first to avoid duplicates, as the
            // search page does.
            list.ForEach(c => Items.Add(new VMIconItem()
            {
                CID = c.ID.ToString(),
                IconImage = c.FavIcon,
                Text = c.Name
            }));
            CityID = App.CurCity.ID;
            IsDataLoaded = true;
        }

        public void LoadData(List<Region> list)
        {
            list.ForEach(i => Items.Add(new VMIconItem()
            {
                CID = i.ID.ToString(),
                Text = i.Name
            }));
            CityID = App.CurCity.ID;
            IsDataLoaded = true;
        }

        public void LoadData(List<Pair> list)
        {
            // Entries with Type 3 are added before those with Type 0, which also get an arrow tag
            // image, and other Type values are dropped; all go into App.PairListView.Items rather
            // than this instance's Items.
            list.Where(c => c.Type == 3).ToList().ForEach(c => App.PairListView.Items.Add(new VMIconItem()
            {
                CID = c.ID,
                Text = c.Name
            }));
            list.Where(c => c.Type == 0).ToList().ForEach(c => App.PairListView.Items.Add(new VMIconItem()
            {
                CID = c.ID,
                Text = c.Name,
                TagImage = "Images/ic_arrow_right.png"
            }));
            CityID = App.CurCity.ID;
            IsDataLoaded = true;
        }

        public void LoadData(List<LocalDish> list)
        {
            // Writes into App.LocalDishListView.Items, and each entry's text joins the two names
            // as "Name@ShopName".
            list.ForEach(d => App.LocalDishListView.Items.Add(new VMIconItem()
            {
                CID = d.ShopID.ToString(),
                IconImage = d.DefaultPic.Url,
                Text = string.Format("{0}@{1}",d.Name, d.ShopName)
            }));
            CityID = App.CurCity.ID;
            IsDataLoaded = true;
        }

        public void ClearData()
        {
            Items.Clear();
            // CityID 0 together with the false flag makes IsDataLoaded false whatever city is
            // current.
            CityID = 0;
            IsDataLoaded = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
