/*
 * Pages through App.ReviewListView.Items with a three-pane pivot reused as an endless carousel.
 * Pane i pairs piList[i] with reviewList[i]. On each selection change the handler works out the
 * swipe direction from the old and new pane index and moves curIndex one step with wrap-around. It
 * then binds the current review to the selected pane and the neighbour in that direction to the
 * pane beyond it. OnNavigatedTo sets the start position from the "tag" query value before the
 * first change, and the application bar opens the review editor for the current item.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Primitives;
using Lantero.Mobile.WindowsPhone.Control;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPReviewInfoPage : DPPageBase
    {
        PivotItem[] piList = new PivotItem[3];
        /// <summary>
        /// Pane selected at the previous change, -1 until the first one.
        /// </summary>
        int lastIndex = -1;
        /// <summary>
        /// Position in App.ReviewListView.Items shown in the selected pane.
        /// </summary>
        int curIndex = 1;
        int index;
        int shopID;
        int reviewID;
        DPReview[] reviewList = new DPReview[3];

        public DPReviewInfoPage()
        {
            InitializeComponent();

            piList[0] = PivotItem0;
            piList[0].Tag = -3;
            piList[1] = PivotItem1;
            piList[1].Tag = -2;
            piList[2] = PivotItem2;
            piList[2].Tag = -1;

            reviewList[0] = review0;
            reviewList[1] = review1;
            reviewList[2] = review2;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Only a page that has shown no review yet starts from the query; on a return the
            // review swiped to stays current.
            if (lastIndex == -1)
            {
                int tag = NavigationContext.QueryString["tag"].ToInteger();
                // The +1 is taken back by the first selection change: with lastIndex still -1,
                // IsLastPage returns false, so curIndex drops by one. E.g. tag 3 gives 4 here,
                // then 3.
                curIndex = tag + 1;
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        private void pvt_root_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (App.ReviewListView == null
                || App.ReviewListView.Items == null
                || App.ReviewListView.Items.Count == 0)
            {
                return;
            }
            PivotItem pi = (sender as Pivot).SelectedItem as PivotItem;
            int piValue = pi.Tag.ToString().ToInteger();
            int newPiIndex = pvt_root.SelectedIndex;
            PivotItem sidePi;
            DPReview sideReview;
            if (IsLastPage(newPiIndex, lastIndex))
            {
                // Forward step wraps past the end, e.g. with 5 items 4 becomes 0. The next pane's
                // tag, curIndex+1, may equal the count; the modulo below folds it back.
                if ((curIndex = curIndex + 1) >= App.ReviewListView.Items.Count)
                {
                    curIndex = 0;
                }


                pi.Tag = curIndex;

                sidePi = piList[NextIndex(newPiIndex)];

                sidePi.Tag = curIndex + 1;

                sideReview = reviewList[NextIndex(newPiIndex)];

            }
            else
            {
                // Backward step wraps below zero, e.g. with 5 items 0 becomes 4. The previous
                // pane's tag, curIndex-1, may be -1.
                if ((curIndex = curIndex - 1) < 0)
                {
                    curIndex = App.ReviewListView.Items.Count - 1;
                }


                pi.Tag = curIndex;

                sidePi = piList[LastIndex(newPiIndex)];

                sidePi.Tag = curIndex - 1;

                sideReview = reviewList[LastIndex(newPiIndex)];

            }

            sideReview.Tag = sidePi.Tag;

            reviewList[newPiIndex].Tag = curIndex;

            reviewList[newPiIndex].DataContext = App.ReviewListView.Items[curIndex];

            // The side pane shows the neighbour, wrapping around the ends of the list.
            int count = App.ReviewListView.Items.Count;
            sideReview.DataContext = App.ReviewListView.Items[((int)sidePi.Tag + count) % count];
            lastIndex = newPiIndex;
            // The edit button is offered only for reviews that carry a Shop.
            if (App.ReviewListView.Items[curIndex].Shop != null)
            {
                ApplicationBar.IsVisible = true;
            }
            else
            {
                ApplicationBar.IsVisible = false;
            }
        }


        /// <summary>
        /// True only when newIndex is the pane after lastIndex in the cycle 0→1→2→0. Every other
        /// pair, including lastIndex -1 or an unchanged index, counts as a backward swipe.
        /// </summary>
        bool IsLastPage(int newIndex, int lastIndex)
        {
            if ((newIndex == 1 && lastIndex == 0)
                || (newIndex == 2 && lastIndex == 1)
                || (newIndex == 0 && lastIndex == 2))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cyclic successor over the three panes: 0→1, 1→2, 2→0.
        /// </summary>
        int NextIndex(int i)
        {
            if (i == 2)
            {
                return 0;
            }

            return i + 1;
        }

        /// <summary>
        /// Cyclic predecessor over the three panes: 0→2, 1→0, 2→1.
        /// </summary>
        int LastIndex(int i)
        {
            if (i == 0)
            {
                return 2;
            }
            return i - 1;
        }

        /// <summary>
        /// The current review's shop, when present, becomes App.curShop for the editor page.
        /// Navigation then waits for login and passes a fixed tag string in the query.
        /// </summary>
        private void AppBar_Edit_Click(object sender, EventArgs e)
        {
            if (App.ReviewListView.Items[curIndex].Shop != null)
            {
                App.curShop = App.ReviewListView.Items[curIndex].Shop;
            }


            string uri = "/DPAddReviewPage.xaml?tag={0}";
            uri = string.Format(uri, "编辑点评");
            App.NavigateAfterLogin(new Uri(uri, UriKind.Relative), this);

        }
    }
}
