/*
 * Shows a page with a fixed settings list whose items navigate to other pages and, for cities
 * whose flag enables it, a ranking pivot filled with grouped categories. APIRankIndexTask fetches
 * the categories, and the result is cached in App.RankCategory together with App.RankCategoryCity,
 * so a later visit for the same city reuses it without a request. The completion and failure
 * callbacks check the task's cancel flag, which OnNavigatedFrom sets, and they do their UI work
 * through Dispatcher.BeginInvoke. Opening and closing the ranking list's group view plays a swivel
 * animation, and closing waits until that animation has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.ViewModel;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPMorePage : DPPageBase
    {
        /// <summary>
        /// Null until the first ranking request. It is kept so OnNavigatedFrom can cancel a pending
        /// request and the callbacks can tell whether it was cancelled.
        /// </summary>
        private APIRankIndexTask riTask;

        public DPMorePage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // The settings list is rebuilt on every visit, so the city name shown on the first
            // item follows the current App.CurCity.
            initSettingList();
            // With no selected item, tapping the same setting again after coming back still raises
            // SelectionChanged.
            LB_Setting.SelectedItem = null;

            // Bit 5 of the city flag decides whether the ranking pivot is shown. The shift binds
            // tighter than &, so this is (Flag >> 5) & 1. For example, Flag 0x20 gives 1 and keeps
            // the pivot, while 0x1F gives 0 and removes it. On a return the pivot may already be
            // gone, and nothing is loaded for it.
            if ((App.CurCity.Flag >> 5 & 0x1) == 0
                && pvt_root.Items.Contains(PI_Rank))
            {
                pvt_root.Items.Remove(PI_Rank);
            }
            else if ((App.CurCity.Flag >> 5 & 0x1) == 1)
            {
                // A request is made only when the cache belongs to another city. If
                // RankCategoryCity already equals CurCity.ID, the cached groups are shown at once.
                if (App.RankCategoryCity != App.CurCity.ID)
                {
                    ShowLoading("载入中");
                    
                    riTask = new APIRankIndexTask()
                        { 
                            Completed = new EventHandler<objEventArgs>(ProcessRankCategory), 
                            Retring = new EventHandler<objEventArgs>(TaskRetring), 
                            Page = this, 
                            Failed = new EventHandler<objEventArgs>(TaskFailed) 
                        };

                    // The loading hint stays visible until ProcessRankCategory or TaskFailed calls
                    // HideLoading.
                    riTask.getRankIndex(App.CurCity.ID);
                }
                else
                {
                    ShowRankCategory(App.RankCategory);
                }
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            if (riTask != null)
            {
                // After Cancel, ProcessRankCategory and TaskFailed return early and leave this
                // page untouched.
                riTask.Cancel();
            }
            // Clearing the selection lets the same ranking be chosen again when the user comes
            // back.
            lls_RankType.SelectedItem = null;
        }        

        protected override void OnRemovedFromJournal(JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);

            App.PairListView.ClearData();
        }

        private void initSettingList()
        {
            // Each CID is the key that LB_Setting_SelectionChanged switches on. Only the first
            // item carries a Tag, which holds the city name.
            VMIconList icList = new VMIconList("more", App.CurCity.ID);
            icList.Items.Add(new VMIconItem() { CID = "1", Text = "切换城市", Tag = App.CurCity.Name});
            icList.Items.Add(new VMIconItem() { CID = "2", Text = "定位设置" });
            icList.Items.Add(new VMIconItem() { CID = "3", Text = "意见反馈" });
            icList.Items.Add(new VMIconItem() { CID = "4", Text = "关于我们" });
            icList.Items.Add(new VMIconItem() { CID = "6", Text = "服务条款" });           

            LB_Setting.DataContext = icList;
            LB_Setting.SelectedItem = null;
        }
    
        private void LB_Setting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            VMIconItem icItem = ((ListBox)sender).SelectedItem as VMIconItem;
            if (icItem != null)
            {
                string uri = null;

                // Maps the tapped item's CID to a page URI. A CID with no case leaves uri null,
                // and no navigation happens.
                switch (icItem.CID)
                { 
                    case "1" :
                        uri = "/DPCityListPage.xaml?pt=hot";
                        break;

                    case "2":
                        uri = "/DPLocationSettingPage.xaml";
                        break;

                    case "3":
                        uri = "/DPFeedbackPage.xaml";
                        break;

                    case "4":
                        uri = "/DPAboutPage.xaml";
                        break;

                    case "6":
                        uri = string.Format("/DPWebPage.xaml?title={0}&url={1}",
                            "服务条款",
                            "tos.html");
                        break;

                    case "7":
                        uri = string.Format("/DPWebPage.xaml?title={0}&url={1}",
                            "免责声明",
                            "disclaimers.html");
                        break;

                    default:
                        break;
                }

                if (!string.IsNullOrEmpty(uri))
                {
                    NavigationService.Navigate(new Uri(uri, UriKind.Relative));
                }
            }    
        }

        private void ProcessRankCategory(object sender, objEventArgs e)
        {
            // A request cancelled by leaving the page produces no UI changes and does not fill the
            // cache.
            if (riTask.isCancled)
            {
                return;
            }

            List<Pair> rankCategory = (List<Pair>)e.msg;
            Dispatcher.BeginInvoke(() =>
            {
                List<Extensions.PublicGroup<string, Pair>> rankType = new List<Extensions.PublicGroup<string, Pair>>();
                string title = "";
                List<Pair> items = new List<Pair>();
                // Entries with Type 0 are group headers, and the entries after a header become its
                // items. For example, H1, a, b, H2, c gives the groups H1 [a, b] and H2 [c]. A
                // header with no items is dropped, and items that come before any header are
                // grouped under an empty title.
                rankCategory.ForEach(rc =>
                {
                    if (rc.Type == 0)
                    {
                        // When a new header starts, the group collected so far is closed, but only
                        // if it has items.
                        if (items.Count > 0)
                        {
                            rankType.Add(new Extensions.PublicGroup<string, Pair>(title, items));
                            items = new List<Pair>();
                        }

                        title = rc.Name;
                    }
                    else
                    {
                        items.Add(rc);
                    }
                });
                // Closes the last group, because the loop only closes a group when it reaches the
                // next header.
                if (items.Count > 0)
                {
                    rankType.Add(new Extensions.PublicGroup<string, Pair>(title, items));
                    items = new List<Pair>();
                }

                // The groups are cached with the city they were loaded for, so OnNavigatedTo can
                // reuse them for that city.
                App.RankCategory = rankType;
                App.RankCategoryCity = App.CurCity.ID;
                ShowRankCategory(rankType);  
                
                HideLoading();
            });
        }

        private void ShowRankCategory(List<Extensions.PublicGroup<string, Pair>> rankType)
        {
            lls_RankType.ItemsSource = rankType;
        }

        private void lls_RankType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection is null after OnNavigatedFrom clears it, so clearing never triggers a
            // navigation.
            Pair rc = lls_RankType.SelectedItem as Pair;
            if (rc == null)
            {
                return;
            }

            string uri = "/DPShopListPage.xaml?type=rank&pid={0}&title={1}";
            // The name is escaped so that characters such as & or spaces cannot break the query
            // string. For example, "A&B" becomes "A%26B".
            uri = string.Format(uri, rc.ID, Uri.EscapeDataString(rc.Name));
            NavigationService.Navigate(new Uri(uri, UriKind.Relative));
        }

        private void LongListSelector_GroupViewOpened(object sender, GroupViewOpenedEventArgs e)
        {
            // All items share one ease and one storyboard, so every realized item swivels in
            // together.
            QuadraticEase qeaseOpen = new QuadraticEase { EasingMode = EasingMode.EaseIn };
            Storyboard highlightStoryboard = new Storyboard();
            ItemsControl itemsControl = e.ItemsControl;
            foreach (object item in itemsControl.Items)
            {
                // Items without a generated container are skipped and get no animation.
                UIElement container = itemsControl.ItemContainerGenerator.ContainerFromItem(item) as UIElement;

                if (container != null)
                {
                    // Decorator wrapping the ItemTemplate
                    Border border = VisualTreeHelper.GetChild(container, 0) as Border;

                    if (border != null)
                    {
                        DoubleAnimationUsingKeyFrames highlightAnimation = new DoubleAnimationUsingKeyFrames();

                        EasingDoubleKeyFrame startKeyFrame = new EasingDoubleKeyFrame();
                        startKeyFrame.KeyTime = TimeSpan.FromMilliseconds(0);
                        // RotationX goes from -60 to 0 degrees over 85 ms, turning each item flat
                        // toward the viewer.
                        startKeyFrame.Value = -60.0;
                        startKeyFrame.EasingFunction = qeaseOpen;

                        EasingDoubleKeyFrame endKeyFrame = new EasingDoubleKeyFrame();
                        endKeyFrame.KeyTime = TimeSpan.FromMilliseconds(0 + 85);
                        endKeyFrame.Value = 0;
                        endKeyFrame.EasingFunction = qeaseOpen;

                        highlightAnimation.KeyFrames.Add(startKeyFrame);
                        highlightAnimation.KeyFrames.Add(endKeyFrame);

                        // Set the storyboard parameters
                        Storyboard.SetTargetProperty(highlightAnimation, new PropertyPath(PlaneProjection.RotationXProperty));
                        Storyboard.SetTarget(highlightAnimation, border.Projection);

                        highlightStoryboard.Children.Add(highlightAnimation);
                    }
                }
            }
            highlightStoryboard.Begin();
        }

        private void LongListSelector_GroupViewClosing(object sender, GroupViewClosingEventArgs e)
        {
            // The default close is cancelled so the group view stays visible while the swivel
            // plays. _swivelHide_Completed closes it afterward.
            e.Cancel = true;
            if (e.SelectedGroup != null)
            {
                // The list scrolls to the chosen group before the animation, so the list is
                // already in place when the group view disappears.
                lls_RankType.ScrollToGroup(e.SelectedGroup);
            }

            // Wait for the LongListSelector to finish the navigation from
            // the ClosingList to the list or group
            Dispatcher.BeginInvoke(() =>
            {
                QuadraticEase qeaseClose = new QuadraticEase { EasingMode = EasingMode.EaseIn };
                Storyboard highlightStoryboard = new Storyboard();
                ItemsControl itemsControl = e.ItemsControl;
                foreach (object item in itemsControl.Items)
                {
                    UIElement container = itemsControl.ItemContainerGenerator.ContainerFromItem(item) as UIElement;

                    if (container != null)
                    {
                        // Decorator wrapping the ItemTemplate
                        Border border = VisualTreeHelper.GetChild(container, 0) as Border;

                        if (border != null)
                        {
                            DoubleAnimationUsingKeyFrames highlightAnimation = new DoubleAnimationUsingKeyFrames();

                            EasingDoubleKeyFrame startKeyFrame = new EasingDoubleKeyFrame();
                            startKeyFrame.KeyTime = TimeSpan.FromMilliseconds(0);
                            startKeyFrame.Value = 0.0;
                            startKeyFrame.EasingFunction = qeaseClose;

                            EasingDoubleKeyFrame endKeyFrame = new EasingDoubleKeyFrame();
                            endKeyFrame.KeyTime = TimeSpan.FromMilliseconds(0 + 125);
                            // RotationX goes from 0 to 90 degrees over 125 ms, turning each item
                            // edge-on until it is hidden.
                            endKeyFrame.Value = 90;
                            endKeyFrame.EasingFunction = qeaseClose;

                            highlightAnimation.KeyFrames.Add(startKeyFrame);
                            highlightAnimation.KeyFrames.Add(endKeyFrame);

                            // Set the storyboard parameters
                            Storyboard.SetTargetProperty(highlightAnimation, new PropertyPath(PlaneProjection.RotationXProperty));
                            Storyboard.SetTarget(highlightAnimation, border.Projection);

                            highlightStoryboard.Children.Add(highlightAnimation);
                        }
                    }
                }
                
                // Execute code on Completed event
                highlightStoryboard.Completed += _swivelHide_Completed;
                
                highlightStoryboard.Begin();
            });
        }

        /// <summary>
        /// Runs when the closing swivel ends. Because GroupViewClosing cancelled the default close,
        /// this is the point where the group view actually closes.
        /// </summary>
        private void _swivelHide_Completed(object sender, EventArgs e)
        {
            // Now close the group view
            lls_RankType.CloseGroupView();
        }

        /// <summary>
        /// The error text from the task is shown first, and the loading hint is cleared after the
        /// dialog.
        /// </summary>
        protected void TaskFailed(object sender, objEventArgs e)
        {
            if (riTask.isCancled)
            {
                return;
            }

            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);

                HideLoading();
            });
        }

        /// <summary>
        /// There is no cancel check here, so a retry only swaps the loading hint to the retry text.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }

        /// <summary>
        /// Only the hint text and the progress bar change here, and IsBusy is left untouched.
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        private void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
        }
    }
}
