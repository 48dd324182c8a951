/*
 * Lists reviews page by page, either the signed-in user's own (userID 0) or another user's given
 * by the userid query value. RefreshButton_Click starts the first request, and reaching the bottom
 * of the list starts the next. Each APIUserReviewTask reports back through Completed, Retring and
 * Failed, and their handlers queue UI work on the Dispatcher. ShowReviewList applies each page to
 * the shared App.ReviewListView and advances nextStartIndex and IsEnd. ShowLoading and HideLoading
 * set IsBusy, which keeps a second load-more from starting, and results from cancelled tasks are
 * dropped through isCancled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPReviewListPage : DPPageBase
    {
        /// <summary>
        /// The latest request. It is replaced on each load and cancelled by a refresh or by leaving
        /// the page.
        /// </summary>
        APIUserReviewTask userReviewTask;
        /// <summary>
        /// The last item shown before a load-more, scrolled back into view once the next page is
        /// added; it is null after a refresh.
        /// </summary>
        VMReviewItem LastItem = null;
        /// <summary>
        /// 0 selects the signed-in user's own reviews, and any other value selects that user's
        /// reviews.
        /// </summary>
        int userID;
        public DPReviewListPage()
        {
            InitializeComponent();
            // Binds to the app-wide review list, so its contents outlive this page instance.
            lb_ReviewList.DataContext = App.ReviewListView;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Clearing the selection on every arrival, including the return from a detail page,
            // lets the same item be tapped again.
            lb_ReviewList.SelectedItem = null;
            // Back navigation keeps the loaded list and position; only a new navigation reloads.
            if (e.NavigationMode == NavigationMode.New)
            {
                if (NavigationContext.QueryString.Keys.Contains("userid"))
                {
                    // A userid in the query is used even when nobody is signed in.
                    userID = NavigationContext.QueryString["userid"].ToInteger();
                }
                else if (!App.IsUserLogin)
                {
                    // With no id and no sign-in there are no own reviews to show, so the app goes
                    // home.
                    URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                    return;
                }
                else
                {
                    userID = 0;
                }
                RefreshButton_Click(this, null);
            }

        }
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // After Cancel, late results and failures of this request are dropped by the isCancled
            // checks, so its loading state ends here.
            if (userReviewTask != null)
            {
                userReviewTask.Cancel();
                HideLoading();
            }
        }


        /// <summary>
        /// Both completion handlers differ only in which request wires them up. Each drops a
        /// cancelled task's result and queues ShowReviewList on the UI thread, where it updates
        /// controls.
        /// </summary>
        void ProcessMyReviewList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled) return;
            ReviewList List = (ReviewList)e.msg;
            Dispatcher.BeginInvoke(() =>
            {
                ShowReviewList(List);
            });

        }
        void ProcessUserReviewList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled) return;
            ReviewList List = (ReviewList)e.msg;

            Dispatcher.BeginInvoke(() =>
            {
                ShowReviewList(List);
            });


        }
        void ShowReviewList(ReviewList List)
        {
            // A nextStartIndex of 0 marks the first page, so the list is emptied and the total
            // count is shown once; later pages append.
            if (nextStartIndex == 0)
            {
                App.ReviewListView.ClearData();
                ShowReviewCount(List.RecordCount);
            }
            nextStartIndex = List.NextStartIndex;
            IsEnd = List.IsEnd;
            // A page whose RecordCount is 0 adds nothing, but it still updates the index, IsEnd
            // and the loading state.
            if (List.RecordCount > 0)
            {
                App.ReviewListView.LoadData(List);
            }
            HideLoading();
            // After a load-more, scrolling back to the previous last item keeps the reader's
            // place.
            if (LastItem != null)
            {
                lb_ReviewList.ScrollIntoView(LastItem);
            }
        }

        private void ReviewList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {

            ScrollViewer scroll = (ScrollViewer)sender;
            // The 1-pixel slack counts a near-bottom offset as the bottom. For example, an offset
            // of 499.5 with a ScrollableHeight of 500 gives 500.5 >= 500.
            bool IsAtBottom = (scroll.VerticalOffset + 1) >= scroll.ScrollableHeight;
            if (IsAtBottom && App.ReviewListView.Items.Count > 0)
            {
                // IsEnd stops requests past the last page, and IsBusy stops a second request while
                // one is loading.
                if (IsEnd || IsBusy) return;
                ShowLoading("载入中");
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Taken inside the queued action, from the list as it stands before the new
                    // page arrives.
                    LastItem = App.ReviewListView.Items[App.ReviewListView.Items.Count - 1];
                    if (userID == 0)
                    {
                        userReviewTask = new APIUserReviewTask();
                        userReviewTask.Completed +=
                            new EventHandler<objEventArgs>(ProcessMyReviewList);
                        userReviewTask.Retring +=
                            new EventHandler<objEventArgs>(TaskRetring);
                        userReviewTask.Page = this;
                        userReviewTask.Failed += new EventHandler<objEventArgs>(TaskFailed);
                        // Own reviews are requested with user id 0 and the signed-in token.
                        userReviewTask.getUserReviewList(App.CurUser.Token, 0, nextStartIndex);
                    }
                    else
                    {
                        userReviewTask = new APIUserReviewTask();
                        userReviewTask.Completed +=
                            new EventHandler<objEventArgs>(ProcessUserReviewList);
                        userReviewTask.Retring +=
                            new EventHandler<objEventArgs>(TaskRetring);
                        userReviewTask.Page = this;
                        userReviewTask.Failed += new EventHandler<objEventArgs>(TaskFailed);
                        // For another user's reviews, the token is sent if the reader is signed
                        // in, and an empty string otherwise.
                        userReviewTask.getUserReviewList(App.IsUserLogin ? App.CurUser.Token : "", userID, nextStartIndex);
                    }
                }));
            }
        }
        void ShowReviewCount(int count)
        {
            // A positive count shows the total. Otherwise the empty message uses 您 for own reviews
            // or TA for another user.
            if (count > 0)
            {
                tb_ReviewCount.Text = string.Format("共{0}次点评", count);
            }
            else
            {
                tb_ReviewCount.Text = string.Format("{0}还没有点评", userID == 0 ? "您" : "TA");
            }


        }
        protected void TaskRetring(object sender, objEventArgs e)
        {

            // Only the hint changes to the retry text; IsBusy stays set.
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });

        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            // A failure from a cancelled task is ignored. Otherwise its SimpleMsg title and
            // content appear in a message box, and loading ends.
            NetworkService cb = sender as NetworkService;
            if (cb.isCancled)
            {
                return;
            }
            SimpleMsg smsg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(smsg.Content, smsg.Title, MessageBoxButton.OK);
                HideLoading();
            });

        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            // A load-more on its way is cancelled, so its page is not applied after the reset.
            if (userReviewTask != null)
            {
                userReviewTask.Cancel();
            }
            App.ReviewListView.ClearData();
            ShowLoading("载入中");
            // Resetting to 0 makes ShowReviewList treat the coming result as a first page.
            nextStartIndex = 0;
            LastItem = null;
            lb_ReviewList.SelectedItem = null;
            if (userID == 0)
            {
                // Own reviews need a sign-in; without one, the app goes home.
                if (!App.IsUserLogin)
                {
                    URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
                    return;
                }
                ApplicationTitle.Text = "我的点评";
                userReviewTask = new APIUserReviewTask();
                userReviewTask.Completed +=
                    new EventHandler<objEventArgs>(ProcessMyReviewList);
                userReviewTask.Retring +=
                    new EventHandler<objEventArgs>(TaskRetring);
                userReviewTask.Page = this;
                userReviewTask.Failed += new EventHandler<objEventArgs>(TaskFailed);
                userReviewTask.getUserReviewList(App.CurUser.Token, 0, nextStartIndex);
            }
            else
            {
                ApplicationTitle.Text = "TA的点评";
                userReviewTask = new APIUserReviewTask();
                userReviewTask.Completed +=
                    new EventHandler<objEventArgs>(ProcessUserReviewList);
                userReviewTask.Retring +=
                    new EventHandler<objEventArgs>(TaskRetring);
                userReviewTask.Page = this;
                userReviewTask.Failed += new EventHandler<objEventArgs>(TaskFailed);
                userReviewTask.getUserReviewList(App.IsUserLogin ? App.CurUser.Token : "", userID, nextStartIndex);
            }
        }
        /// <summary>
        /// IsBusy is set here and cleared only in HideLoading, so load-more stays blocked until
        /// HideLoading runs.
        /// </summary>
        void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }
        void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            IsBusy = false;
        }

        private void lb_ReviewList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // The selected position goes to the detail page as the tag query value.
                int Index = ((ListBox)sender).SelectedIndex;
                string param = "/DPReviewInfoPage.xaml?tag={0}";
                param = string.Format(param, Index);
                NavigationService.Navigate(new Uri(param, UriKind.Relative));
            }
        }



    }
}
