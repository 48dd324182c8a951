using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// One page of a server list. NextStartIndex is the start to ask for next, IsEnd stops
    /// paging, RecordCount is the server's total.
    /// </summary>
    public class ResultList<T>
    {
        private List<T> _list;

        public ResultList()
        {
            _list = new List<T>();
        }

        // Never null, even when the server sends "List": null.
        public List<T> List
        {
            get
            {
                return _list;
            }
            set
            {
                _list = value ?? new List<T>();
            }
        }

        public int StartIndex { get; set; }

        public int NextStartIndex { get; set; }

        public bool IsEnd { get; set; }

        public int RecordCount { get; set; }
    }
}
