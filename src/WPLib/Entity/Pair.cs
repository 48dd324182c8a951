using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// ID / Name / Type triple used for pickers, navigation filters and labelled texts. What
    /// Type means depends on the list it sits in.
    /// </summary>
    public class Pair
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public int Type { get; set; }
    }

    /// <summary>
    /// Node of the delivery area tree (App.DeliveryArea): the root holds the provinces, each
    /// province its cities, each city its counties.
    /// </summary>
    public class PairNode
    {
        public string Name { get; set; }

        public List<PairNode> Children { get; set; }
    }
}
