/*
 * Loads a review form for the current shop from the network, reveals only the controls the
 * server's form lists, then validates the user's input and submits it as a review. Data flows from
 * OnNavigatedTo, which starts the form task, to ShowReviewForm, which fills and shows controls on
 * the UI thread. A tap on add then runs CheckValue, which copies control values into the fields,
 * before the add task sends them. Both tasks share TaskFailed, and leaving the page cancels them,
 * so every callback first checks its task's isCancled flag.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lantero.Mobile.WindowsPhone.Control;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

#endregion

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPAddReviewPage : DPPageBase
    {
        #region 成员变量及属性

        /// <summary>
        /// Values read from the controls by CheckValue and sent by AppBar_AddReview_Click; fields
        /// whose control stays hidden keep their earlier values, which are zero or null on a new
        /// page.
        /// </summary>
        private int shopid;
        private int star;
        private string setag;
        /// <summary>
        /// Scores are shown on a tenfold star scale and stored here unscaled, e.g. a StarLevel of
        /// 40 is stored as 4.
        /// </summary>
        private int score1;
        private int score2;
        private int score3;
        private string avgPrice;
        private string body;
        private string callid;
        private ReviewForm form;

        /// <summary>
        /// Kept as fields so OnNavigatedFrom can cancel them and the callbacks can test whether
        /// their own request was cancelled.
        /// </summary>
        private APIReviewFormTask rfTask;
        private APIAddReviewTask arTask;

        #endregion

        #region 页面加载
        public DPAddReviewPage()
        {
            InitializeComponent();
        }
        #endregion

        #region 页面导航处理

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // The shop id is taken once on navigation and reused for both the form request and the
            // submit.
            this.shopid = App.curShop.ID;
            string titlePrefix = "添加点评";
            // A "tag" query parameter replaces the default title prefix, e.g. giving
            // "tag@ShopName".
            if (NavigationContext.QueryString.Keys.Contains("tag"))
            {
                titlePrefix = NavigationContext.QueryString["tag"];
            }
            ApplicationTitle.Text = titlePrefix + "@" + App.curShop.Name;
            ShowLoading();
            rfTask = new APIReviewFormTask();
            rfTask.Completed += ShowReviewForm;
            rfTask.Failed += TaskFailed;
            rfTask.retryType = RetryType.Auto;
            rfTask.getReviewForm(this.shopid, App.CurUser.Token);
        }

        protected override void OnRemovedFromJournal(System.Windows.Navigation.JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            // Clears the shared App.curPromo once this page leaves the back stack.
            App.curPromo = null;
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Cancelling here makes any late Completed or Failed callback return early instead of
            // touching a page that is no longer shown.
            if (this.rfTask != null) this.rfTask.Cancel();
            if (this.arTask != null) this.arTask.Cancel();
        }

        #endregion

        #region 页面方法

        private void ShowReviewForm(object sender, objEventArgs e)
        {
            // The result is applied through Dispatcher.BeginInvoke so controls are changed on the
            // UI thread.
            if (this.rfTask.isCancled) return;
            ReviewForm rForm = e.msg as ReviewForm;

            this.Dispatcher.BeginInvoke(delegate
            {
                this.form = rForm;
                // Only params named in the form make their controls visible, and CheckValue later
                // uses that visibility to decide what to read and validate; unknown params fall
                // through the switch and are ignored.
                foreach (FormItem item in rForm.List)
                {
                    switch (item.Param)
                    {
                        case "star":
                            grid_star.Visibility = Visibility.Visible;
                            tb_star.Text = item.Title;
                            if (!string.IsNullOrEmpty(item.Value))
                                sl_star.StarLevel = item.Value.ToInteger();
                            break;
                        case "setag":
                            grid_setag.Visibility = Visibility.Visible;
                            tb_setag.Text = item.Title;
                            // Assumes the setag item has at least two options: the first labels
                            // the yes button and the second the no button.
                            rb_yes.Content = item.Item[0].Name;
                            rb_no.Content = item.Item[1].Name;
                            if (!string.IsNullOrEmpty(item.Value))
                            {
                                // A stored value equal to the first option checks yes; any other
                                // non-empty value checks no.
                                if (item.Value == item.Item[0].Name)
                                {
                                    rb_yes.IsChecked = true;
                                    rb_no.IsChecked = false;
                                }
                                else
                                {
                                    rb_yes.IsChecked = false;
                                    rb_no.IsChecked = true;
                                }
                                setag = item.Value;
                            }
                            else
                            {
                                // With no stored value, yes is preselected and setag is set to
                                // match it.
                                rb_yes.IsChecked = true;
                                rb_no.IsChecked = false;
                                setag = rb_yes.Content.ToString();
                            }
                            break;
                        case "score1":
                            grid_score1.Visibility = Visibility.Visible;
                            tb_score1.Text = item.Title;
                            if (!string.IsNullOrEmpty(item.Value))
                                sl_score1.StarLevel = item.Value.ToInteger() * 10;
                            break;
                        case "score2":
                            grid_score2.Visibility = Visibility.Visible;
                            tb_score2.Text = item.Title;
                            if (!string.IsNullOrEmpty(item.Value))
                                sl_score2.StarLevel = item.Value.ToInteger() * 10;
                            break;
                        case "score3":
                            grid_score3.Visibility = Visibility.Visible;
                            tb_score3.Text = item.Title;
                            if (!string.IsNullOrEmpty(item.Value))
                                sl_score3.StarLevel = item.Value.ToInteger() * 10;
                            break;
                        case "avgPrice":
                            grid_avgPrice.Visibility = Visibility.Visible;
                            // The price field is labelled optional, and CheckValue accepts it
                            // empty.
                            tb_avgPrice.Text = item.Title + "(选填)";
                            if (!string.IsNullOrEmpty(item.Value))
                                ptb_avgPrice.Text = item.Value;
                            break;
                        case "body":
                            // The body has no grid of its own, so the text box's own visibility
                            // marks that the form asks for it.
                            ptb_body.Visibility = Visibility.Visible;
                            if (!string.IsNullOrEmpty(item.Value))
                                ptb_body.Text = item.Value;
                            break;
                    }
                }
                HideLoading();
            });
        }

        private void Success(object sender, objEventArgs e)
        {
            if (this.arTask.isCancled) return;
            SimpleMsg msg = e.msg as SimpleMsg;
            this.Dispatcher.BeginInvoke(delegate
            {
                HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                // Clears the cached review list data, then returns to the previous page.
                App.ReviewListView.ClearData();
                App.TrackEvent("shopinfo", "shopinfo_toreview_done");
                NavigationService.GoBack();
            });
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            // Shared by both tasks, so the sender is cast to read the flag of whichever task
            // failed.
            NetworkService task = sender as NetworkService;
            if (task.isCancled) return;

            SimpleMsg msg = e.msg as SimpleMsg;

            this.Dispatcher.BeginInvoke(delegate
            {
                HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
            });
        }

        /// <summary>
        /// Sets IsBusy and starts the indeterminate progress bar; HideLoading reverses each of
        /// these steps.
        /// </summary>
        private void ShowLoading(string hint = "载入中")
        {
            IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        private void HideLoading()
        {
            tb_loadHint.Visibility = Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            IsBusy = false;
        }

        #endregion

        #region 页面动作

        private void AppBar_AddReview_Click(object sender, EventArgs e)
        {
            if (!CheckValue()) return;

            // Re-read from the text box even when the price control is hidden, so an empty string
            // is sent in that case.
            avgPrice = ptb_avgPrice.Text.Trim();
            // A fresh GUID is made on every tap, so each submit attempt carries its own call id.
            callid = Guid.NewGuid().ToString();
            ShowLoading();
            arTask = new APIAddReviewTask();
            arTask.Completed += Success;
            arTask.Failed += TaskFailed;
            arTask.retryType = RetryType.Auto;
            // Sends the current location from App.CurLocation together with all values collected
            // by CheckValue.
            arTask.addReview(App.CurUser.Token, shopid, App.CurLocation.Lat, App.CurLocation.Lng, App.CurLocation.Accuracy, callid, star, score1, score2, score3, body, avgPrice, setag);
        }

        private void AppBar_Cancel_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, showing its message and
        /// returning false. Only visible controls are read, so the result depends on which items
        /// ShowReviewForm revealed.
        /// </summary>
        private bool CheckValue()
        {
            bool result = true;

            if (this.grid_star.Visibility == Visibility.Visible)
            {
                star = sl_star.StarLevel;
                // A StarLevel of zero is taken as no rating chosen.
                if (star == 0)
                {
                    result = false;
                    MessageBox.Show("请选择" + tb_star.Text, "请点击星星为商户打分", MessageBoxButton.OK);
                    return result;
                }
            }

            if (this.grid_setag.Visibility == Visibility.Visible)
            {
                // The radio buttons' labels, not a flag, are what is stored and sent.
                setag = rb_yes.IsChecked.Value ? rb_yes.Content.ToString() : rb_no.Content.ToString();
            }

            if (this.grid_score1.Visibility == Visibility.Visible)
            {
                score1 = sl_score1.StarLevel;
                // Integer division drops the remainder, e.g. 35 becomes 3, and any StarLevel below
                // 10 becomes 0 and is rejected.
                score1 /= 10;
                if (score1 == 0)
                {
                    result = false;
                    MessageBox.Show("请选择" + tb_score1.Text, "请点击星星为商户打分", MessageBoxButton.OK);
                    return result;
                }
            }
            if (this.grid_score2.Visibility == Visibility.Visible)
            {
                score2 = sl_score2.StarLevel;
                score2 /= 10;
                if (score2 == 0)
                {
                    result = false;
                    MessageBox.Show("请选择" + tb_score2.Text, "请点击星星为商户打分", MessageBoxButton.OK);
                    return result;
                }
            }
            if (this.grid_score3.Visibility == Visibility.Visible)
            {
                score3 = sl_score3.StarLevel;
                score3 /= 10;
                if (score3 == 0)
                {
                    result = false;
                    MessageBox.Show("请选择" + tb_score3.Text, "请点击星星为商户打分", MessageBoxButton.OK);
                    return result;
                }
            }

            if (this.ptb_avgPrice.Visibility == Visibility.Visible)
            {
                avgPrice = ptb_avgPrice.Text.Trim();
                // An empty price passes; a non-empty one must lie between 0 and 999999 inclusive.
                if (avgPrice.Length > 0 && (avgPrice.ToDouble() < 0 || avgPrice.ToDouble() > 999999))
                {
                    result = false;
                    MessageBox.Show("请输入0-999999范围的数字", "请输入均价", MessageBoxButton.OK);
                    return result;
                }
            }

            if (this.ptb_body.Visibility == Visibility.Visible)
            {
                body = ptb_body.Text.Trim();
                // The trimmed body must have 50 to 2000 characters, e.g. 30 characters gives a
                // message asking for 20 more.
                if (body.Length < 50)
                {
                    result = false;
                    MessageBox.Show("你还需要输入" + (50 - body.Length).ToString() + "字！", "请给商户评价", MessageBoxButton.OK);
                    return result;
                }
                else if (body.Length > 2000)
                {
                    result = false;
                    MessageBox.Show("你的输入超过了2000个字符，请重新输入", "请给商户评价", MessageBoxButton.OK);
                    return result;
                }
            }
            return result;
        }

        #endregion
    }

}
