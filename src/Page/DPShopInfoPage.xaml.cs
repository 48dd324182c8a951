/*
 * Shows one shop in a pivot with tabs for details, dishes, reviews, photos and check-ins, and
 * loads each tab's data from the API the first time that tab is selected. OnNavigatedTo reads the
 * shop ID from the query string and finds the shop in App state. Pivot_SelectionChanged swaps the
 * app bar buttons and starts that tab's task, and each task's Completed handler fills the UI on
 * the dispatcher. The paged lists keep a start index and an end flag from the last response, and
 * ask for the next page when a scroll ends at the bottom. Leaving the page cancels running tasks,
 * and the handlers ignore cancelled senders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Coding4Fun.Phone.Controls;
using Lantero.Mobile.WindowsPhone.Control;
using Lantero.Mobile.WindowsPhone.ViewModel;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;
using Point = Lantero.Mobile.WindowsPhone.WPLib.Entity.Point;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPShopInfoPage : DPPageBase
    {
        #region 商户菜
        /// <summary>
        /// Start index for the next dish page. While it is 0, the next response replaces
        /// App.DishList and clears the tiles; ShowDishList then sets it from the response's
        /// NextStartIndex.
        /// </summary>
        int startindexDish = 0;
        /// <summary>
        /// Taken from the response's IsEnd. Once it is true, reaching the bottom of the dish list
        /// no longer asks for more pages.
        /// </summary>
        bool isEndDish = false;
        /// <summary>
        /// ShowLoading and HideLoading set or clear all four per-list busy flags together. While
        /// any request shows the overlay, no list starts another page.
        /// </summary>
        bool isBusyDish = false;
        /// <summary>
        /// The review row that was last before a page request was sent. ShowReviewList scrolls it
        /// back into view once the new rows load. It sits in this region but only the review list
        /// uses it.
        /// </summary>
        VMReviewItem LastItemReview;
        #endregion

        #region 商户点评
        /// <summary>
        /// Review paging state, kept like the dish fields above. It is reset to 0 before every
        /// first-page request.
        /// </summary>
        int startindexReview = 0;
        bool isEndReview = false;
        bool isBusyReview = false;
        #endregion

        #region 商户图片
        /// <summary>
        /// Photo paging state, kept like the dish fields above.
        /// </summary>
        int startindexPhoto = 0;
        bool isEndPhoto = false;
        bool isBusyPhoto = false;
        #endregion

        #region 商户签到

        /// <summary>
        /// The check-in row that was last before a page request. Its CID becomes lastid, and
        /// ShowCheckinList scrolls back to it after loading.
        /// </summary>
        VMCheckinItem LastItemCheckIn;
        int startindexCheckIn = 0;
        bool isEndCheckIn = false;
        bool isBusyCheckIn = false;
        /// <summary>
        /// CID of the last loaded check-in, sent with each page request. It is 0 for the first page
        /// and after a refresh.
        /// </summary>
        int lastid = 0;

        #endregion

        /// <summary>
        /// Set by ShowLoading and cleared by HideLoading, together with the per-list busy flags.
        /// </summary>
        bool isBusy = false;
        /// <summary>
        /// The shop shown on the page. It stays null after OnNavigatedTo when neither App.curShop
        /// nor App.ShopList has the ID. ShowShopExInfo replaces it with the shop the API returns.
        /// </summary>
        private Shop curShop;
        private string curShopName;
        /// <summary>
        /// Read from the 'id' query value. Requests started by navigation, tab selection and
        /// refresh use it, while scroll paging uses curShop.ID.
        /// </summary>
        private int shopID = 0;
        /// <summary>
        /// Read from the optional 'pid' query value, or 0 when absent. It goes with the shop
        /// request only when no cached shop was found.
        /// </summary>
        private int promoID = 0;
        /// <summary>
        /// User ID of the mayor from the first check-in page. A value of 0 means there is none, and
        /// dp_Mayor_Tap then does nothing.
        /// </summary>
        private int MayorId = 0;
        /// <summary>
        /// Set when the detail tab shows a cached shop's base info, so ShowShopExInfo does not fill
        /// those fields a second time.
        /// </summary>
        private bool shownBaseInfo = false;
        private bool ownerReview = false;

        /// <summary>
        /// Caption of the review button, copied in ShowReviewList and passed as the tag to the
        /// add-review page. It stays empty until a first review page has loaded.
        /// </summary>
        string menuText = "";
        /// <summary>
        /// Action to run after the login page returns. It is set when a logged-out user taps upload
        /// or favourite, and OnNavigatedTo runs it once and clears it.
        /// </summary>
        EventHandler afterLogin;

        /// <summary>
        /// Current task for each kind of request. A new request overwrites its field, and
        /// OnNavigatedFrom cancels and clears every one that is not null.
        /// </summary>
        APIShopTask shopTask;
        APIShopDishTask dishTask;
        APIReviewTask reviewTask;
        APIShopPhotoListTask photoTask;
        APIShopCheckInTask checkinTask;
        APIAddFavoriteShopTask addFavTask;
        APIDelFavoriteShopTask delFavTask;
        APIVerifyCheckInTask verifyTask;

        /// <summary>
        /// One loaded flag per tab, set by that list's Completed handler. While a flag is true,
        /// selecting the tab again only swaps the app bar buttons. OnRemovedFromJournal clears them
        /// all.
        /// </summary>
        bool shopPageLoaded = false;
        bool dishPageLoaded = false;
        bool reviewPageLoaded = false;
        bool photoPageLoaded = false;
        bool checkinPageLoaded = false;

        /// <summary>
        /// The buttons are created once and moved in and out of ApplicationBar.Buttons as tabs
        /// change. Their enabled state and text therefore carry over from one tab to the next.
        /// </summary>
        ApplicationBarIconButton abib_fav,
                                    abib_checkin,
                                    abib_photo,
                                    abib_feedback,
                                    abib_refresh,
                                    abib_review;

        ApplicationBarMenuItem abmi_review;

        /// <summary>
        /// Selected tab: 0 detail, 1 dishes, 2 reviews, 3 photos, 4 check-ins. It decides what
        /// refresh reloads and which list OnNavigatedTo reloads on the way back.
        /// </summary>
        int itemIndex = 0;

        /// <summary>
        /// Builds the app bar controls once and binds the review and check-in lists to the shared
        /// view models in App. Their rows therefore live in App state, not in this page.
        /// </summary>
        public DPShopInfoPage()
        {
            InitializeComponent();

            // Adds tilt feedback to the custom dish image, shop image and mayor controls used in
            // the tabs.
            TiltEffect.TiltableItems.Add(typeof(DPDishImage));
            TiltEffect.TiltableItems.Add(typeof(DPShopImage));
            TiltEffect.TiltableItems.Add(typeof(DPMayor));

            lb_ReviewList.DataContext = App.ReviewListView;
            lb_CheckinList.DataContext = App.CheckinListView;

            abib_fav = new ApplicationBarIconButton(new Uri("/Images/bar_fav.png", UriKind.Relative));
            abib_checkin = new ApplicationBarIconButton(new Uri("/Images/bar_checkin.png", UriKind.Relative));
            abib_photo = new ApplicationBarIconButton(new Uri("/Images/bar_photo.png", UriKind.Relative));
            abib_feedback = new ApplicationBarIconButton(new Uri("/Images/bar_infowrong.png", UriKind.Relative));
            abib_refresh = new ApplicationBarIconButton(new Uri("/Images/bar_refresh.png", UriKind.Relative));
            abib_review = new ApplicationBarIconButton(new Uri("/Images/bar_addreview.png", UriKind.Relative));
            // Menu item wired to the same handler as abib_review. ShowReviewList keeps its text in
            // step with that button.
            abmi_review = new ApplicationBarMenuItem("添加点评");

            abib_fav.Text = "收藏";
            abib_checkin.Text = "签到";
            abib_photo.Text = "上传照片";
            abib_feedback.Text = "报错";
            abib_review.Text = "添加点评";
            abib_refresh.Text = "刷新";

            abib_fav.Click+=AppBar_Fav_Click;
            abib_checkin.Click+=AppBar_Checkin_Click;
            abib_photo.Click+=AppBar_UploadPhoto_Click;
            abib_feedback.Click+=AppBar_Feedback_Click;
            abib_refresh.Click+=AppBar_Refresh_Click;
            abib_review.Click += AppBar_AddReviewMenu_Click;
            abmi_review.Click+=AppBar_AddReviewMenu_Click;
        }

        #region 基类重写

        /// <summary>
        /// Reads the query string, finds the shop and runs any action queued before login. When
        /// coming back to the review or check-in tab with its list not marked loaded, it requests
        /// that list's first page again.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // On a fresh navigation the app bar stays hidden until ShowShopBaseInfo shows it, so
            // its buttons cannot act before a shop is known.
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.New)
            {
                ApplicationBar.IsVisible = false;
            }

            // The 'id' key is required. 'pid' and 'item' are optional.
            shopID = NavigationContext.QueryString["id"].ToInteger();

            if (NavigationContext.QueryString.Keys.Contains("pid"))
            {
                promoID = NavigationContext.QueryString["pid"].ToInteger();
            }
            else
            {
                promoID=0;
            }

            // Reuses App.curShop when it is the same shop, and otherwise searches App.ShopList. If
            // First finds no match it throws, the catch ignores that, and curShop keeps its
            // previous value; the detail tab then fetches the shop itself.
            try
            {
                if (App.curShop != null && App.curShop.ID == shopID)
                {
                    curShop = App.curShop;
                }
                else
                {
                    curShop = App.ShopList.First(s => s.ID == shopID);
                }
            }
            catch { }

            // Any shop type other than 10 loses the dish tab. If curShop is still null here,
            // ShowShopBaseInfo repeats this check once the shop arrives.
            if (curShop != null && curShop.ShopType != 10)
            {
                pvt_root.Items.Remove(PI_Dish);
            }

            // item=checkin opens the page on the check-in tab. Any other value is ignored.
            if (NavigationContext.QueryString.Keys.Contains("item"))
            {
                string item = NavigationContext.QueryString["item"];

                switch (item)
                {
                    case "checkin":
                        pvt_root.SelectedItem = PI_Checkin;
                        break;
                }
            }


            //clear selection
            lb_ReviewList.SelectedItem = null;
            // With no row selected, tapping the same row again after coming back counts as a new
            // selection, and the handlers only act on added items.
            lb_CheckinList.SelectedItem = null;

            // Runs only on a Back navigation with a logged-in user. If the user returns without
            // logging in, afterLogin stays set for the next return.
            if (App.IsUserLogin && afterLogin != null && e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                afterLogin(this, null);
                afterLogin = null;
            }

            // Back on the review tab with App.ReviewListView not marked loaded: paging is reset
            // and the first page is fetched again.
            if (this.itemIndex == 2 && !App.ReviewListView.IsDataLoaded && e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                reviewPageLoaded = false;

                this.ShowLoading();
                startindexReview = 0;
                reviewTask = new APIReviewTask();
                reviewTask.Completed += ShowReviewList;
                reviewTask.Retring += TaskRetring;
                reviewTask.Failed += reviewTaskFailed;
                reviewTask.Page = this;
                // The token is sent only when a user is logged in; otherwise an empty string is
                // sent.
                reviewTask.getReview(shopID, startindexReview, App.IsUserLogin ? App.CurUser.Token : "");
            }

            // Back on the check-in tab with the shared list not marked loaded: paging and lastid
            // are reset and the first page is fetched.
            if (this.itemIndex == 4 && !App.CheckinListView.IsDataLoaded && e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                checkinPageLoaded = false;

                this.ShowLoading();
                startindexCheckIn = 0;
                lastid = 0;
                checkinTask = new APIShopCheckInTask();
                checkinTask.Completed += ShowCheckinList;
                checkinTask.Retring += TaskRetring;
                checkinTask.Failed += checkinTaskFailed;
                checkinTask.Page = this;
                // Check-in requests pass an empty string and lastid 0 for the first page.
                checkinTask.getShopCheckIn(shopID, startindexCheckIn,"",lastid);
            }
        }

        /// <summary>
        /// Stops the loading UI and cancels every outstanding task, then clears the fields. The
        /// Completed and Failed handlers check the sender's isCancled flag before they touch the
        /// page.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            this.PB_Initial.IsIndeterminate = false;

            this.HideLoading();

            if (shopTask != null)
            {
                shopTask.Cancel();
                shopTask = null;
            }

            if (dishTask != null)
            {
                dishTask.Cancel();
                dishTask = null;
            }

            if (reviewTask != null)
            {
                reviewTask.Cancel();
                reviewTask = null;
            }

            if (photoTask != null)
            {
                photoTask.Cancel();
                photoTask = null;
            }

            if (checkinTask != null)
            {
                checkinTask.Cancel();
                checkinTask = null;
            }

            if (addFavTask != null)
            {
                addFavTask.Cancel();
                addFavTask = null;
            }

            if (delFavTask != null)
            {
                delFavTask.Cancel();
                delFavTask = null;
            }

            if (verifyTask != null)
            {
                verifyTask.Cancel();
                verifyTask = null;
            }
        }

        /// <summary>
        /// Clears every tab's loaded flag, so each tab fetches its data again the next time it is
        /// selected.
        /// </summary>
        protected override void OnRemovedFromJournal(System.Windows.Navigation.JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);

            shopPageLoaded = false;
            dishPageLoaded = false;
            reviewPageLoaded = false;
            photoPageLoaded = false;
            checkinPageLoaded = false;
        }

        #endregion
       
        /// <summary>
        /// Runs on each tab change. It rebuilds the app bar for the tab, records itemIndex, tracks
        /// the view and starts the tab's first request unless the tab has already loaded. The
        /// header text picks the case, and an unknown header falls into the detail case.
        /// </summary>
        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Pivot pvt = (Pivot)sender;
            PivotItem pi = (PivotItem)pvt.SelectedItem;

            switch (pi.Header as string)
            {
                case "详情":
                default:
                    // The detail case leaves ApplicationBar.MenuItems as they are; the other tabs
                    // clear them.
                    ApplicationBar.Buttons.Clear();
                    ApplicationBar.Buttons.Add(abib_fav);
                    ApplicationBar.Buttons.Add(abib_checkin);
                    ApplicationBar.Buttons.Add(abib_photo);
                    ApplicationBar.Buttons.Add(abib_feedback);

                    itemIndex = 0;
                    App.TrackEvent("shopinfo", "shopinfo_detail");
                    if (!shopPageLoaded)
                    {
                        // A cached shop shows its base info at once, even while the full record
                        // may still be fetched.
                        if (curShop != null)
                        {
                            shownBaseInfo = true;
                            ShowShopBaseInfo();
                        }

                        // Fetches the full shop when none is cached, or when the cached one lacks
                        // dish tags or a promo title. The promo ID sent is the query's pid when no
                        // shop is cached; otherwise it is the cached promo's ID, or 0.
                        if (curShop == null || string.IsNullOrEmpty(curShop.DishTags) || curShop.Promo == null || string.IsNullOrEmpty(curShop.Promo.PromoTitle))
                        {
                            ShowLoading();
                            shopTask = new APIShopTask();
                            shopTask.Completed += ShowShopExInfo;
                            shopTask.Retring += TaskRetring;
                            shopTask.Failed += shopTaskFailed;
                            shopTask.Page = this;
                            shopTask.getShop(shopID, curShop == null ? promoID : (curShop.Promo == null ? 0 : curShop.Promo.ID));
                        }
                        else
                        {
                            // The cached shop has everything needed, so the Completed handler runs
                            // directly with the page as sender.
                            this.ShowShopExInfo(this, new objEventArgs(curShop));
                        }
                    }
                    else
                    {
                        // Already loaded: returning here skips the ShowLoading after the switch,
                        // so no overlay appears.
                        return;
                    }

                    break;
                case "推荐菜":
                    ApplicationBar.Buttons.Clear();
                    ApplicationBar.Buttons.Add(abib_refresh);
                    ApplicationBar.MenuItems.Clear();

                    itemIndex = 1;
                    App.TrackEvent("shopinfo", "shopinfo_dish");
                    if (!dishPageLoaded)
                    {
                        ShowLoading();
                        startindexDish = 0;
                        dishTask = new APIShopDishTask();
                        dishTask.Completed += ShowDishList;
                        dishTask.Retring += TaskRetring;
                        dishTask.Failed += dishTaskFailed;
                        dishTask.Page = this;
                        // The host content's current width and height go with the request, here
                        // and in paging and refresh.
                        dishTask.getShopDish(shopID, startindexDish, (Int32)System.Windows.Application.Current.Host.Content.ActualWidth, (Int32)System.Windows.Application.Current.Host.Content.ActualHeight);
                    }
                    else
                    {
                        // Already loaded: only the empty hint is set again from App.DishList.
                        if (App.DishList.List.Count == 0)
                        {
                            tb_NoDishResultHint.Visibility = System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            tb_NoDishResultHint.Visibility = System.Windows.Visibility.Collapsed;
                        }
                        return;
                    }

                    break;
                case "点评":
                    ApplicationBar.Buttons.Clear();
                    ApplicationBar.Buttons.Add(abib_refresh);
                    ApplicationBar.Buttons.Add(abib_review);

                    ApplicationBar.MenuItems.Clear();

                    itemIndex = 2;
                    App.TrackEvent("shopinfo", "shopinfo_viewreview");
                    // Reloads when this page has not loaded reviews, or when the shared view model
                    // is not marked loaded. The shared list is cleared before the first page is
                    // loaded into it.
                    if (!reviewPageLoaded||!App.ReviewListView.IsDataLoaded)
                    {
                        App.ReviewListView.ClearData();

                        ShowLoading();
                        startindexReview = 0;
                        reviewTask = new APIReviewTask();
                        reviewTask.Completed += ShowReviewList;
                        reviewTask.Retring += TaskRetring;
                        reviewTask.Failed += reviewTaskFailed;
                        reviewTask.Page = this;
                        reviewTask.getReview(shopID, startindexReview, App.IsUserLogin ? App.CurUser.Token : "");
                    }
                    else
                    {
                        return;
                    }

                    break;
                case "图片":
                    ApplicationBar.Buttons.Clear();
                    ApplicationBar.Buttons.Add(abib_refresh);
                    ApplicationBar.Buttons.Add(abib_photo);
                    ApplicationBar.MenuItems.Clear();

                    itemIndex = 3;
                    App.TrackEvent("shopinfo", "shopinfo_viewphoto");
                    if (!photoPageLoaded)
                    {
                        ShowLoading();
                        startindexPhoto = 0;
                        photoTask = new APIShopPhotoListTask();
                        photoTask.Completed += ShowShopPhotoList;
                        photoTask.Retring += TaskRetring;
                        photoTask.Failed += photoTaskFailed;
                        photoTask.Page = this;
                        photoTask.getShopPhotoList(shopID, startindexPhoto, (Int32)System.Windows.Application.Current.Host.Content.ActualWidth, (Int32)System.Windows.Application.Current.Host.Content.ActualHeight, 24);
                    }
                    else
                    {
                        return;
                    }
                    break;
                case "签到":
                    ApplicationBar.Buttons.Clear();
                    ApplicationBar.Buttons.Add(abib_refresh);
                    ApplicationBar.Buttons.Add(abib_checkin);
                    ApplicationBar.MenuItems.Clear();

                    itemIndex = 4;
                    App.TrackEvent("shopinfo", "shopinfo_viewcheckin");
                    if (!checkinPageLoaded)
                    {
                        // Besides clearing the shared list, this path also resets lastid, because
                        // check-in paging sends it with every request.
                        App.CheckinListView.ClearData();

                        ShowLoading();
                        startindexCheckIn = 0;
                        lastid = 0;
                        checkinTask = new APIShopCheckInTask();
                        checkinTask.Completed += ShowCheckinList;
                        checkinTask.Retring += TaskRetring;
                        checkinTask.Failed += checkinTaskFailed;
                        checkinTask.Page = this;
                        checkinTask.getShopCheckIn(shopID, startindexCheckIn,"",lastid);
                    }
                    else
                    {
                        return;
                    }
                    break;
            }
            // Reached only when a case started a request. That code already showed the overlay, so
            // this call shows it again.
            ShowLoading();
        }

        #region 详情

        /// <summary>
        /// Fills the header fields from curShop and shows the app bar, so curShop must be set
        /// before the call. The detail tab calls it with a cached shop, and ShowShopExInfo calls it
        /// otherwise.
        /// </summary>
        private void ShowShopBaseInfo()
        {
            // When shownBaseInfo is still false, the call comes from ShowShopExInfo. This performs
            // the dish tab removal that OnNavigatedTo skipped because the shop was not yet known.
            if (curShop != null && !shownBaseInfo && curShop.ShopType != 10)
            {
                pvt_root.Items.Remove(PI_Dish);
            }

            // The title gets the branch in parentheses: Name 'A' with BranchName 'B' gives 'A(B)'.
            curShopName = curShop.Name;
            if (!string.IsNullOrEmpty(curShop.BranchName))
                curShopName = string.Format("{0}({1})", curShopName, curShop.BranchName);
            pvt_root.Title = curShopName;

            // The star image is picked by ShopPower: a value of 35 gives Images/star35.png.
            string img_ShopPowerUrl = string.Format("Images/star{0}.png", curShop.ShopPower);
            string img_ShopPicUrl = curShop.DefaultPic;

            tb_ShopName.Text = curShopName;

            if (!string.IsNullOrEmpty(img_ShopPicUrl))
            {
                img_ShopPic.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(img_ShopPicUrl, UriKind.Absolute));
            }

            img_ShopPower.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(img_ShopPowerUrl, UriKind.Relative));

            // Score and price are written only when present and otherwise keep their earlier text.
            // The address and phone buttons are hidden when their value is empty.
            if (!string.IsNullOrEmpty(curShop.ScoreText))
            {
                tb_Score.Text = curShop.ScoreText;
            }
            if (!string.IsNullOrEmpty(curShop.PriceText))
            {
                tb_Price.Text = curShop.PriceText;
            }
            if (!string.IsNullOrEmpty(curShop.Address))
            {
                btn_Address.Content = curShop.Address;
                btn_Address.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                btn_Address.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (!string.IsNullOrEmpty(curShop.PhoneNo))
            {
                btn_Tel.Content = curShop.PhoneNo;
                btn_Tel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                btn_Tel.Visibility = System.Windows.Visibility.Collapsed;
            }


            // Status 0 and unknown values hide the status line. Status 1 shows a label, disables
            // check-in and both review controls, and hides price and score. Status 2 only shows a
            // label. Statuses 3 and 4 show a label and hide price and score but leave the buttons
            // enabled. Nothing here re-enables or re-shows them.
            switch (curShop.Status)
            {
                case 0:
                    tb_status.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case 1:
                    tb_status.Visibility = System.Windows.Visibility.Visible;
                    tb_status.Text = "暂停收录点评";
                    abib_checkin.IsEnabled = false;
                    abib_review.IsEnabled = false;
                    abmi_review.IsEnabled = false;
                    tb_Price.Visibility = System.Windows.Visibility.Collapsed;
                    tb_Score.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case 2:
                    tb_status.Visibility = System.Windows.Visibility.Visible;
                    tb_status.Text = "尚未营业";
                    break;
                case 3:
                    tb_status.Visibility = System.Windows.Visibility.Visible;
                    tb_Price.Visibility = System.Windows.Visibility.Collapsed;
                    tb_Score.Visibility = System.Windows.Visibility.Collapsed;
                    tb_status.Text = "暂停营业";
                    break;
                case 4:
                    tb_status.Visibility = System.Windows.Visibility.Visible;
                    tb_status.Text = "暂停收录点评";
                    tb_Price.Visibility = System.Windows.Visibility.Collapsed;
                    tb_Score.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                default:
                    tb_status.Visibility = System.Windows.Visibility.Collapsed;
                    break;
            }

            // The info button is shown only when Extra has entries. Tapping it opens the detail
            // info page.
            btn_info.Visibility = curShop.Extra.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;


            ApplicationBar.IsVisible = true;
            // The favourite button offers adding when App.FavShopList does not contain a
            // FavoriteShop built with this ID, and offers removing otherwise.
            SetFavBtn(!App.FavShopList.List.Contains(new FavoriteShop { ID = curShop.ID }));
        }

        /// <summary>
        /// Completed handler for the shop request, also called directly with a cached shop. It
        /// stores the shop and fills the base info if the detail tab has not. It then shows the
        /// promo, card, campaign, write-up, dish tags and deal buttons, and marks the detail tab
        /// loaded.
        /// </summary>
        private void ShowShopExInfo(object sender, objEventArgs e)
        {
            // The direct call with a cached shop passes the page, not a task, as sender.
            if (sender is NetworkService && ((NetworkService)sender).isCancled)
                return;
            // Stored before the dispatcher hop, and the UI code below reads curShop when it runs.
            curShop = e.msg as Shop;
            Dispatcher.BeginInvoke(() =>
            {
                // OnNavigatedTo reuses App.curShop when the same ID comes back, and ShowInMap
                // checks it.
                App.curShop = curShop;

                //更新基本信息
                if (!shownBaseInfo)
                {
                    ShowShopBaseInfo();
                }

                //显示活动与评论通道
                if (curShop.Promo != null && !string.IsNullOrEmpty(curShop.Promo.PromoTitle))
                {
                    // Promo, card, campaign and write-up controls are only made visible here; the
                    // code below never hides them again.
                    btn_Promo.Content = curShop.Promo.PromoTitle;
                    btn_Promo.Visibility = System.Windows.Visibility.Visible;
                }

                if (!string.IsNullOrEmpty(curShop.Card))
                {
                    btn_Card.Content = curShop.Card;
                    btn_Card.Visibility = System.Windows.Visibility.Visible;
                }

                if (curShop.Campaign != null && !string.IsNullOrEmpty(curShop.Campaign.Title))
                {
                    btn_CheckIn.Content = curShop.Campaign.Title;
                    btn_CheckIn.Visibility = System.Windows.Visibility.Visible;
                    
                }

                if (!string.IsNullOrEmpty(curShop.WriteUp))
                {
                    tb_WriteupContent.Text = curShop.WriteUp;
                    tb_WriteupTitle.Visibility = System.Windows.Visibility.Visible;
                    tb_WriteupContent.Visibility = System.Windows.Visibility.Visible;
                }

                //显示推荐
                if (!string.IsNullOrEmpty(curShop.DishTags))
                {
                    // DishTags holds '|'-separated entries, and the text before the first ',' of
                    // each is kept. The pieces are joined with '、' and the last one removed, so
                    // 'A,3|B,1' gives 'A、B'.
                    var dishtags = curShop.DishTags.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    string content = "";
                    for (int i = 0; i < dishtags.Length; i++)
                    {
                        content += dishtags[i].Substring(0, dishtags[i].IndexOf(",")) + "、";
                    }
                    tb_DishTagContent.Text = content.Remove(content.Length - 1);
                    tb_DishTagTitle.Visibility = System.Windows.Visibility.Visible;
                    tb_DishTagContent.Visibility = System.Windows.Visibility.Visible;
                }

                #region 新团购
                if (curShop.Deals != null)
                {
                    // Adds one styled button per deal to sp_tag and keeps the deal ID in Tag for
                    // btn_Groupon_Tap.
                    curShop.Deals.List.ForEach((d) =>
                        {
                            Button btn = new Button();
                            btn.Content = d.Title;
                            btn.Style = (Style)this.Resources["GrouponButtonStyle"];
                            btn.Foreground = new SolidColorBrush(Color.FromArgb(255, 245, 27, 10));
                            btn.FontSize = 20;
                            btn.Background = new SolidColorBrush(Color.FromArgb(255, 255, 233, 233));
                            btn.Margin = new Thickness(0, 12, 0, 0);
                            btn.Tag = d.ID;
                            btn.BorderThickness = new Thickness(0);
                            btn.Tap += btn_Groupon_Tap;
                            sp_tag.Children.Add(btn);
                        });
                }
                #endregion

                HideLoading();

                // Set last, so a failed or cancelled shop request leaves the detail tab to load
                // again the next time it is selected.
                shopPageLoaded = true;

            });


        }

        /// <summary>
        /// Opens the deal page with the deal ID read back from the tapped button's Tag.
        /// </summary>
        private void btn_Groupon_Tap(object sender, GestureEventArgs e)
        {
            App.TrackEvent("shopinfo", "shopinfo_Groupon");
            Button btn = (Button)sender;
            string str = "/Page/Tuan/DPTuanInfoPage.xaml?id={0}&type=deal";
            str = string.Format(str, btn.Tag);
            this.NavigationService.Navigate(new Uri(str, UriKind.Relative));
        }

        private void btn_Promo_Tap(object sender, GestureEventArgs e)
        {
            App.TrackEvent("shopinfo", "shopinfo_coupon");

            // The promo is handed to the next page through App.curPromo, not through the query
            // string.
            App.curPromo = curShop.Promo;
            string str = "/DPPromoInfoPage.xaml";
            this.NavigationService.Navigate(new Uri(str, UriKind.Relative));
        }

        private void btn_Card_Tap(object sender, GestureEventArgs e)
        {
            App.TrackEvent("shopinfo", "shopinfo_card");

            // The shop name and card text are escaped into the query, so any '&' or '=' in them
            // stays inside their values.
            string str = string.Format("/DPCardInfoPage.xaml?title={0}&content={1}", Uri.EscapeDataString(curShop.Name), Uri.EscapeDataString(curShop.Card));
            this.NavigationService.Navigate(new Uri(str, UriKind.Relative));
        }

        private void btn_Campaign_Tap(object sender, GestureEventArgs e)
        {
            App.TrackEvent("shopinfo", "shopinfo_activity");

            // The URL and title are escaped so their '&' and '=' stay inside their own values.
            string str = string.Format("/DPWebPage.xaml?url={0}&title={1}", Uri.EscapeDataString(curShop.Campaign.Url), Uri.EscapeDataString(curShop.Campaign.Title));
            this.NavigationService.Navigate(new Uri(str, UriKind.Relative));
        }

        private void btn_Info_Tap(object sender, GestureEventArgs e)
        {
            string str = "/DPShopDetailInfoPage.xaml";
            this.NavigationService.Navigate(new Uri(str, UriKind.Relative));
        }

        /// <summary>
        /// Starts the add-favourite request for curShop with the user's token. It is also queued as
        /// the afterLogin action, so it only runs once a user is logged in.
        /// </summary>
        protected void AddFavShop(object sender, EventArgs e)
        {
            ShowLoading();
            addFavTask = new APIAddFavoriteShopTask();
            addFavTask.Completed += ShowAddFavResult;
            addFavTask.Page = this;
            addFavTask.Retring += TaskRetring;
            addFavTask.Failed += TaskFailed;
            addFavTask.addFavoriteShop(App.CurUser.Token, curShop.ID);
        }

        /// <summary>
        /// Shows the server's message and flips the button to offer removal. It then reloads App's
        /// favourites, so a later base info fill sees the change.
        /// </summary>
        protected void ShowAddFavResult(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();

                SimpleMsg result = e.msg as SimpleMsg;

                var msg = new ToastPrompt() { Title = result.Title, Message = result.Content };
                msg.Show();
                SetFavBtn(false);
                App.InitFavShopList();
            });
        }

        /// <summary>
        /// Starts the remove-favourite request for curShop with the user's token. Failures go to
        /// TaskFailed like the add request.
        /// </summary>
        protected void DelFavShop(object sender, EventArgs e)
        {
            ShowLoading();
            delFavTask = new APIDelFavoriteShopTask();
            delFavTask.Completed += ShowDelFavResult;
            delFavTask.Page = this;
            delFavTask.Retring += TaskRetring;
            delFavTask.Failed += TaskFailed;
            delFavTask.delFavoriteShop(App.CurUser.Token, curShop.ID);
        }

        /// <summary>
        /// Shows the server's message, flips the button back to offer adding, and reloads App's
        /// favourites.
        /// </summary>
        protected void ShowDelFavResult(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();

                SimpleMsg result = e.msg as SimpleMsg;

                var msg = new ToastPrompt() { Title = result.Title, Message = result.Content };
                msg.Show();
                SetFavBtn(true);
                App.InitFavShopList();
            });

        }

        /// <summary>
        /// true shows the add icon and text, false shows the remove ones. AppBar_Fav_Click reads
        /// the text back to choose the request. The button is re-enabled here in both cases after
        /// the click disabled it.
        /// </summary>
        protected void SetFavBtn(bool isAdd)
        {
            if (isAdd)
            {
                abib_fav.IconUri = new Uri("/Images/bar_fav.png", UriKind.Relative);
                abib_fav.Text = "收藏";
            }
            else
            {
                abib_fav.IconUri = new Uri("/Images/bar_unfav.png", UriKind.Relative);
                abib_fav.Text = "取消收藏";
            }

            abib_fav.IsEnabled = true;
        }

        /// <summary>
        /// Calls the number as returned by GetWholePhNo and shows the shop name as the display
        /// name.
        /// </summary>
        private void btn_Tel_Tap(object sender, GestureEventArgs e)
        {
            string phNo = GetWholePhNo(curShop.PhoneNo);

            PhoneCallTask task = new PhoneCallTask
            {
                DisplayName = curShopName,
                PhoneNumber = phNo
            };

            task.Show();

            App.TrackEvent("shopinfo", "shopinfo_tel");
        }

        /// <summary>
        /// Numbers of 6 characters or fewer are returned unchanged, as are 11-character ones
        /// starting with '1' and 10-character ones starting with '400' or '800'. Any other number
        /// gets its city's area code in front, if App.CityList has curShop's city with one. For
        /// example, '87654321' with area code '012' becomes '01287654321'.
        /// </summary>
        private string GetWholePhNo(string phNo)
        {
            string retNo = phNo;

            bool separeteNo = false;

            if (phNo.Length > 6)
            {
                if (phNo.Length == 11 && phNo.StartsWith("1"))
                {

                }
                else if (phNo.Length == 10 && (phNo.StartsWith("400") || phNo.StartsWith("800")))
                {

                }
                else
                {
                    separeteNo = true;
                }
            }

            if (separeteNo)
            {
                City curCity = App.CityList.FirstOrDefault(c => c.ID == curShop.CityID);
                if (curCity != null && !string.IsNullOrEmpty(curCity.AreaCode))
                {
                    retNo = string.Format("{0}{1}", curCity.AreaCode, phNo);
                }
            }

            return retNo;
        }

        #endregion
        #region 菜谱、图片
        private void ShowInMap(object sender, RoutedEventArgs e)
        {
            // Navigates only when App.curShop has a positive longitude and a latitude below 360.
            // The map page gets no parameters.
            if (App.curShop != null && App.curShop.Longitude > 0 && App.curShop.Latitude < 360)
            {
                App.TrackEvent("shopinfo", "shopinfo_map");
                string str = "/DPMapPage.xaml";
                this.NavigationService.Navigate(new Uri(str, UriKind.Relative));
            }
        }

        /// <summary>
        /// Completed handler for dish pages. The first page (start index 0) replaces App.DishList
        /// and clears the tiles, and later pages append to it. Then the paging state is updated and
        /// one 136-pixel tile is added for each dish in this response.
        /// </summary>
        private void ShowDishList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            var dishList = e.msg as DishList;
            Dispatcher.BeginInvoke(() =>
            {
                if (startindexDish == 0)
                {
                    App.DishList = dishList;
                    if (dishList.List.Count == 0)
                    {
                        tb_NoDishResultHint.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        tb_NoDishResultHint.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    wp_dish.Children.Clear();
                }
                else
                {
                    var orgList = App.DishList;
                    orgList.List.AddRange(dishList.List);
                    App.DishList = orgList;
                }

                // Paging state comes from this response. For example, NextStartIndex 20 makes the
                // next scroll request start at 20.
                startindexDish = dishList.NextStartIndex;
                isEndDish = dishList.IsEnd;

                dishList.List.ForEach(d =>
                    {
                        DPDishImage img = new DPDishImage();
                        if (!string.IsNullOrEmpty(d.Name))
                            img.ImgTitle = d.Name;
                        // A dish with a picture opens the dish page when tapped. A dish without
                        // one starts a photo upload instead.
                        if (d.DefaultPic != null)
                        {
                            img.ImgUrl = d.DefaultPic.ThumbUrl;
                            img.Tap += ShowDishInfo;
                        }
                        else
                        {
                            img.ImgUrl = null;
                            img.Tap += UploadPhoto;
                        }
                        img.Height = 136;
                        img.Width = 136;
                        wp_dish.Children.Add(img);
                    });
                this.HideLoading();
                dishPageLoaded = true;
            });
        }

        /// <summary>
        /// Asks for the next dish page when a manipulation ends at the bottom. The 1-pixel slack
        /// counts offset 799.5 with ScrollableHeight 800 as the end. At least one tile is needed,
        /// so an empty list never pages.
        /// </summary>
        private void DishList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;
            bool isScrollEnd = sv.VerticalOffset + 1 >= sv.ScrollableHeight;

            if (isScrollEnd && wp_dish.Children.Count > 0)
            {
                if (isEndDish || isBusyDish)
                {
                    return;
                }
                else
                {
                    // ShowLoading sets the busy flags before the request is queued, so another
                    // scroll cannot start a second request.
                    ShowLoading();
                    Dispatcher.BeginInvoke(() =>
                    {
                        dishTask = new APIShopDishTask();
                        dishTask.Completed += ShowDishList;
                        dishTask.Retring += TaskRetring;
                        dishTask.Page = this;
                        dishTask.Failed += dishTaskFailed;
                        dishTask.getShopDish(curShop.ID, startindexDish, (Int32)System.Windows.Application.Current.Host.Content.ActualWidth, (Int32)System.Windows.Application.Current.Host.Content.ActualHeight);
                    });
                }
            }
        }

        private void ShowDishInfo(object sender, GestureEventArgs e)
        {
            DPDishImage img = sender as DPDishImage;
            if (img != null)
            {
                // The query carries the shop ID, did=0 and the tile's title as the name.
                string uri = string.Format("/DPDishInfoPage.xaml?sid={0}&did=0&name={1}", curShop.ID, img.ImgTitle);

                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
        }

        private void UploadPhoto(object sender, GestureEventArgs e)
        {
            if (!App.IsUserLogin)
            {
                // A logged-out user goes to login first, with DishPhotoChoose queued in
                // afterLogin.
                afterLogin=DishPhotoChoose;
                string str = "/DPLoginSignupPage.xaml?page=login";
                this.NavigationService.Navigate(new Uri(str, UriKind.Relative));
            }
            else
            {
                DishPhotoChoose(this, null);
            }
        }

        private void DishPhotoChoose(object sender, EventArgs e)
        {
            PhotoChooserTask task = new PhotoChooserTask();
            task.ShowCamera = true;

            task.Completed += DishPhotoChooseTaskCompleted;
            task.Show();
        }

        /// <summary>
        /// Only a completed pick goes on. The photo reaches the upload page through
        /// App.photoResult, and the query adds tag=3, which the general upload path does not.
        /// </summary>
        private void DishPhotoChooseTaskCompleted(object sender, PhotoResult e)
        {
            if (e.TaskResult == TaskResult.OK)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    App.photoResult = e;
                    string uri = "/DPUploadPhotoPage.xaml?shopid={0}&tag=3";
                    uri = string.Format(uri, shopID);
                    this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
                });
            }
        }

        /// <summary>
        /// Completed handler for review pages. On the first page it sets the empty hint and the
        /// review caption from OwnerReview. Every page then stores the paging state and loads its
        /// rows into App.ReviewListView.
        /// </summary>
        private void ShowReviewList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            var reviewList = e.msg as ReviewList;
            Dispatcher.BeginInvoke(() =>
            {
                if (startindexReview == 0)
                {
                    // The empty hint shows only when the list has no reviews and there is no
                    // OwnerReview.
                    if (reviewList.List.Count == 0 && reviewList.OwnerReview == null)
                    {
                        tb_NoReviewResultHint.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        tb_NoReviewResultHint.Visibility = System.Windows.Visibility.Collapsed;
                    }

                    // An OwnerReview switches both review controls to the edit caption, and
                    // menuText carries that caption to the add-review page.
                    if (reviewList.OwnerReview != null)
                    {
                        abib_review.Text = "修改点评";
                        abmi_review.Text = "修改点评";
                    }
                    else
                    {
                        abib_review.Text = "添加点评";
                        abmi_review.Text = "添加点评";
                    }
                    menuText = abib_review.Text;
                }
                startindexReview = reviewList.NextStartIndex;
                isEndReview = reviewList.IsEnd;

                App.ReviewListView.LoadData(reviewList);
                HideLoading();

                reviewPageLoaded = true;

                // After a later page loads, the list scrolls back to the row that was last before
                // the request.
                if (LastItemReview != null)
                {
                    lb_ReviewList.ScrollIntoView(LastItemReview);
                }
            });
        }

        /// <summary>
        /// Pages reviews the same way as the dish list, keyed on the view model's item count. It
        /// remembers the last row so ShowReviewList can scroll back to it.
        /// </summary>
        private void ReviewList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;
            bool isScrollEnd = sv.VerticalOffset + 1 >= sv.ScrollableHeight;

            if (isScrollEnd && App.ReviewListView.Items.Count > 0)
            {
                if (isEndReview || isBusyReview)
                {
                    return;
                }
                else
                {
                    ShowLoading();
                    Dispatcher.BeginInvoke(() =>
                    {
                        LastItemReview = App.ReviewListView.Items[App.ReviewListView.Items.Count - 1];
                        reviewTask = new APIReviewTask();
                        reviewTask.Completed += ShowReviewList;
                        reviewTask.Retring += TaskRetring;
                        reviewTask.Page = this;
                        reviewTask.Failed += reviewTaskFailed;
                        reviewTask.getReview(curShop.ID, startindexReview, App.IsUserLogin ? App.CurUser.Token : "");
                    });
                }
            }
        }

        private void lb_ReviewList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // Opens the review page with the selected row's index as the tag.
                int index = ((ListBox)sender).SelectedIndex;
                string uri = "/DPReviewInfoPage.xaml?tag={0}";
                uri = string.Format(uri, index);
                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
        }

        /// <summary>
        /// Completed handler for photo pages. The first page replaces App.ShopPhotoList and clears
        /// the tiles; later pages add each photo to that list.
        /// </summary>
        private void ShowShopPhotoList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            var shopPhotoList = e.msg as ShopPhotoList;
            Dispatcher.BeginInvoke(() =>
            {
                if (startindexPhoto == 0)
                {
                    App.ShopPhotoList = shopPhotoList;
                    if (shopPhotoList.List.Count == 0)
                    {
                        tb_NoPhotoResultHint.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        tb_NoPhotoResultHint.Visibility = System.Windows.Visibility.Collapsed;
                    }
                    wp_pic.Children.Clear();
                }
                else
                {
                    foreach (ShopPhoto s in shopPhotoList.List)
                    {
                        App.ShopPhotoList.List.Add(s);
                    }
                }

                startindexPhoto = shopPhotoList.NextStartIndex;
                isEndPhoto = shopPhotoList.IsEnd;

                // Tile tags continue from the tiles already shown, so each Tag is the photo's
                // index in App.ShopPhotoList. With 24 tiles shown, the next page's first photo
                // gets Tag 24. After the first page's Clear, the count is 0.
                int originCount = wp_pic.Children.Count;

                for (int i = 0; i < shopPhotoList.List.Count; i++)
                {
                    DPShopImage img = new DPShopImage() { Photo = shopPhotoList.List[i], Tag=i+originCount };
                    img.Height = 136;
                    img.Width = 136;
                    img.Tap += ShowPhotoInfo;
                    wp_pic.Children.Add(img);
                }
                this.HideLoading();

                photoPageLoaded = true;
            });
        }

        private void ShopPhotoList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;
            bool isScrollEnd = sv.VerticalOffset + 1>= sv.ScrollableHeight;

            if (isScrollEnd && wp_pic.Children.Count > 0)
            {
                if (isEndPhoto || isBusyPhoto)
                {
                    return;
                }
                else
                {
                    ShowLoading();
                    Dispatcher.BeginInvoke(() =>
                    {
                        photoTask = new APIShopPhotoListTask();
                        photoTask.Completed += ShowShopPhotoList;
                        photoTask.Retring += TaskRetring;
                        photoTask.Page = this;
                        photoTask.Failed += photoTaskFailed;
                        photoTask.getShopPhotoList(curShop.ID, startindexPhoto, (Int32)System.Windows.Application.Current.Host.Content.ActualWidth, (Int32)System.Windows.Application.Current.Host.Content.ActualHeight, 24);
                    });
                }
            }
        }

        private void ShowPhotoInfo(object sender, GestureEventArgs e)
        {
            DPShopImage img = sender as DPShopImage;
            // The photo list is handed over as App.DishInfoList, and the tile's Tag becomes the
            // index into it.
            App.DishInfoList = App.ShopPhotoList;
            if (img != null && img.Photo != null)
            {
                string uri = string.Format("/DPDishInfoPage.xaml?index={0}", img.Tag);

                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
        }
        #endregion

        #region 签到

        /// <summary>
        /// Completed handler for check-in pages. The first page clears the list, sets the empty
        /// hint and header, and shows or hides the mayor. Every page then updates the paging state
        /// and loads its rows.
        /// </summary>
        private void ShowCheckinList(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;
            var checkinList = e.msg as ShopCheckIn;

            Dispatcher.BeginInvoke(() =>
            {
                if (startindexCheckIn == 0)
                {
                    App.CheckinListView.ClearData();

                    if (checkinList.List.Count == 0)
                    {
                        tb_NoCheckinResultHint.Visibility = System.Windows.Visibility.Visible;
                        
                        tb_CheckIn.Visibility = System.Windows.Visibility.Collapsed;
                        
                    }
                    else
                    {
                        tb_NoCheckinResultHint.Visibility = System.Windows.Visibility.Collapsed;
                        tb_CheckIn.Visibility = System.Windows.Visibility.Visible;
                    }

                    // With a mayor, the avatar is set only when present, and MayorId lets the
                    // mayor control open that user's page.
                    if (checkinList.Mayor != null)
                    {
                        if (!string.IsNullOrEmpty(checkinList.Mayor.Avatar))
                        {
                            dp_Mayor.ImgSource = checkinList.Mayor.Avatar;
                        }

                        dp_Mayor.Text = checkinList.Mayor.NickName;
                        dp_Mayor.Visibility = System.Windows.Visibility.Visible;
                        // The mayor date is shown as a two-digit year, month and day.
                        dp_Mayor.Time = checkinList.Mayor.Time.ToString("yy-MM-dd");

                        MayorId = checkinList.Mayor.UserID;
                    }
                    else
                    {
                        // With no mayor, the block is hidden, MayorId is cleared and the header
                        // and list get new margins.
                        dp_Mayor.Visibility = System.Windows.Visibility.Collapsed;
                        MayorId = 0;
                        tb_CheckIn.Margin=new Thickness(0, 0,0,0);
                        lb_CheckinList.Margin = new Thickness(0, 30, 6, 0);
                    }
                }

                startindexCheckIn = checkinList.NextStartIndex;
                isEndCheckIn = checkinList.IsEnd;

                App.CheckinListView.LoadData(checkinList);
                HideLoading();

                checkinPageLoaded = true;

                if (LastItemCheckIn != null)
                {
                    lb_CheckinList.ScrollIntoView(LastItemCheckIn);
                }
            });
        }

        /// <summary>
        /// Pages check-ins the same way as the other lists, sending the last row's CID as lastid
        /// along with the start index.
        /// </summary>
        private void CheckInList_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            ScrollViewer sv = (ScrollViewer)sender;
            bool isScrollEnd = sv.VerticalOffset + 1 >= sv.ScrollableHeight;

            if (isScrollEnd && App.CheckinListView.Items.Count > 0)
            {
                if (isEndCheckIn || isBusyCheckIn)
                {
                    return;
                }
                else
                {
                    ShowLoading();
                    Dispatcher.BeginInvoke(() =>
                    {
                        LastItemCheckIn = App.CheckinListView.Items[App.CheckinListView.Items.Count - 1];
                        if (LastItemCheckIn != null)
                        {
                            lastid = LastItemCheckIn.CID;
                        }
                        checkinTask = new APIShopCheckInTask();
                        checkinTask.Completed += ShowCheckinList;
                        checkinTask.Retring += TaskRetring;
                        checkinTask.Page = this;
                        checkinTask.Failed += checkinTaskFailed;
                        checkinTask.getShopCheckIn(curShop.ID, startindexCheckIn, "", lastid);
                    });
                }
            }
        }

        private void lb_CheckinList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                // Opens the profile of the user on the selected check-in row.
                VMCheckinItem item = (VMCheckinItem)((ListBox)sender).SelectedItem;
                string uri = "/DPUserPage.xaml?userid={0}";
                uri = string.Format(uri, item.UserID);
                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
        }

        private void dp_Mayor_Tap(object sender, GestureEventArgs e)
        {
            if (MayorId > 0)
            {
                string uri = "/DPUserPage.xaml?userid={0}";
                uri = string.Format(uri, MayorId);
                this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
            }
        }
        #endregion

        #region 工具函数
        /// <summary>
        /// Shows the overlay and both progress bars with the given hint. It also marks every list
        /// busy, so no scroll paging starts while any request runs.
        /// </summary>
        private void ShowLoading(string hint="载入中")
        {
            this.isBusy = true;
            this.isBusyCheckIn = this.isBusyDish = this.isBusyPhoto = this.isBusyReview = true;
            this.gridLoading.Visibility = System.Windows.Visibility.Visible;
            this.PB_Initial.IsIndeterminate = true;
            this.pbLoading.IsIndeterminate = true;
            this.tb_loadHint.Text = hint;
            this.tb_loadHint.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Undoes ShowLoading. Success and failure handlers call it, and it clears the busy flags
        /// of all lists at once.
        /// </summary>
        private void HideLoading()
        {
            this.tb_loadHint.Visibility = System.Windows.Visibility.Collapsed;
            this.PB_Initial.IsIndeterminate = false;
            this.gridLoading.Visibility = System.Windows.Visibility.Collapsed;
            this.pbLoading.IsIndeterminate = false;
            this.isBusy = false;
            this.isBusyCheckIn = this.isBusyDish = this.isBusyPhoto = this.isBusyReview = false;
        }

        /// <summary>
        /// Called when a task retries. It switches the overlay to the retry hint on the UI thread.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                this.ShowLoading("超时重试");
            });
        }
        #endregion

        #region 操作
        private void AppBar_Feedback_Click(object sender, EventArgs e)
        {
            // The feedback page gets the shop ID from the query, not curShop.
            string str = "/DPFeedbackPage.xaml?shopid={0}";
            str = string.Format(str, shopID);
            this.NavigationService.Navigate(new Uri(str, UriKind.Relative));

            App.TrackEvent("shopinfo", "shopinfo_feedback");
        }

        /// <summary>
        /// Requires a current location. With CheckInServerVerify on, the server checks the position
        /// and VerifySuccess opens the check-in page. Otherwise the distance to curShop is checked
        /// here before navigating.
        /// </summary>
        private void AppBar_Checkin_Click(object sender, EventArgs e)
        {
            App.TrackEvent("shopinfo", "shopinfo_checkin");

            if (App.CurLocation == null)
            {
                MessageBox.Show("No Location!");
                return;
            }

            if (App.Config.CheckInServerVerify)
            {
                //签到验证
                ShowLoading();
                // The token stays null when no user is logged in.
                string token=null;
                if(App.CurUser!=null)
                {
                    token=App.CurUser.Token;
                }
                verifyTask = new APIVerifyCheckInTask();
                verifyTask.Completed += VerifySuccess;
                verifyTask.Retring += TaskRetring;
                verifyTask.Failed += TaskFailed;
                verifyTask.Page = this;
                verifyTask.verifyCheckin(shopID, App.CurLocation.Lat, App.CurLocation.Lng, App.CurLocation.Accuracy, App.CurCity.ID, token);
                
            }
            else
            {
                Point shopLoc = new Point { Lat = curShop.Latitude, Lng = curShop.Longitude };
                Point curLoc = new Point { Lat = App.CurLocation.Lat, Lng = App.CurLocation.Lng };

                int dis = LocationHelper.CalculateDistance(curLoc, shopLoc);

                // Location accuracy widens the allowed radius. With CheckInDistance 1000 and
                // Accuracy 50, a distance of 1040 passes and 1060 is refused.
                if (dis > App.Config.CheckInDistance+App.CurLocation.Accuracy)
                {
                    MessageBox.Show("您到此商户的距离超过1000米了，不能签到哦！");
                    return;
                }

                string uri = "/DPCheckInPage.xaml?shopid={0}";
                uri = string.Format(uri, shopID);
                App.NavigateAfterLogin(new Uri(uri, UriKind.Relative), this);
            }
        }

        private void AppBar_UploadPhoto_Click(object sender, EventArgs e)
        {
            App.TrackEvent("shopinfo", "shopinfo_toupload");
            // A logged-out user logs in first, with PhotoChoose queued. Otherwise the chooser
            // opens at once.
            if (!App.IsUserLogin)
            {
                afterLogin=PhotoChoose;
                string str = "/DPLoginSignupPage.xaml?page=login";
                this.NavigationService.Navigate(new Uri(str, UriKind.Relative));
            }
            else
            {
                PhotoChoose(this, null);
            }
        }

        private void PhotoChoose(object sender, EventArgs e)
        {
            PhotoChooserTask task = new PhotoChooserTask();
            task.ShowCamera = true;

            task.Completed += PhotoChooseTaskCompleted;
            task.Show();
        }

        /// <summary>
        /// Passes the picked photo to the upload page through App.photoResult. A cancelled pick
        /// does nothing.
        /// </summary>
        private void PhotoChooseTaskCompleted(object sender, PhotoResult e)
        {
            if (e.TaskResult == TaskResult.OK)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    App.photoResult = e;
                    string uri = "/DPUploadPhotoPage.xaml?shopid={0}";
                    uri = string.Format(uri, shopID);
                    this.NavigationService.Navigate(new Uri(uri, UriKind.Relative));
                });
            }
        }

        /// <summary>
        /// Completed handler for the server's check-in verification. It hides the overlay and hands
        /// the check-in page URI to App.NavigateAfterLogin.
        /// </summary>
        protected void VerifySuccess(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;

            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                string uri = "/DPCheckInPage.xaml?shopid={0}";
                uri = string.Format(uri, shopID);
                App.NavigateAfterLogin(new Uri(uri, UriKind.Relative), this);
            });
        }

        /// <summary>
        /// The text written by SetFavBtn decides between add and delete. The button stays disabled
        /// until SetFavBtn or TaskFailed re-enables it. After login, the queued action is always
        /// AddFavShop.
        /// </summary>
        private void AppBar_Fav_Click(object sender, EventArgs e)
        {
            if (!App.IsUserLogin)
            {
                afterLogin = AddFavShop;
                string str = "/DPLoginSignupPage.xaml?page=login";
                this.NavigationService.Navigate(new Uri(str, UriKind.Relative));
            }
            else
            {
                abib_fav.IsEnabled = false;
                if (abib_fav.Text == "收藏")
                {
                    AddFavShop(this, null);

                    App.TrackEvent("shopinfo", "shopinfo_favo");
                }
                else
                {
                    DelFavShop(this, null);
                }
            }
        }

        private void AppBar_AddReviewMenu_Click(object sender, EventArgs e)
        {
            App.TrackEvent("shopinfo", "shopinfo_toreview");

            // menuText goes out as the tag, so the add-review page gets whichever caption the last
            // first review page set.
            string str = "/DPAddReviewPage.xaml?tag={0}";
            str = string.Format(str, menuText);
            App.NavigateAfterLogin(new Uri(str, UriKind.Relative), this);
        }

        /// <summary>
        /// Reloads the first page of the current tab. The detail tab has no refresh button and
        /// falls through to default.
        /// </summary>
        private void AppBar_Refresh_Click(object sender, EventArgs e)
        {
            switch (this.itemIndex)
            {
                case 1:
                    // Emptied here, and ShowDishList replaces App.DishList anyway, because the
                    // start index is reset to 0.
                    App.DishList.List.Clear();
                    ShowLoading();
                    startindexDish = 0;
                    dishTask = new APIShopDishTask();
                    dishTask.Completed += ShowDishList;
                    dishTask.Retring += TaskRetring;
                    dishTask.Failed += dishTaskFailed;
                    dishTask.Page = this;
                    dishTask.getShopDish(shopID, startindexDish, (Int32)System.Windows.Application.Current.Host.Content.ActualWidth, (Int32)System.Windows.Application.Current.Host.Content.ActualHeight);
                    break;
                case 2:
                    App.ReviewListView.ClearData();

                    ShowLoading();
                    startindexReview = 0;
                    reviewTask = new APIReviewTask();
                    reviewTask.Completed += ShowReviewList;
                    reviewTask.Retring += TaskRetring;
                    reviewTask.Failed += reviewTaskFailed;
                    reviewTask.Page = this;
                    reviewTask.getReview(shopID, startindexReview, App.IsUserLogin ? App.CurUser.Token : "");
                    break;
                case 3:
                    App.ShopPhotoList.List.Clear();
                    ShowLoading();
                    startindexPhoto = 0;
                    photoTask = new APIShopPhotoListTask();
                    photoTask.Completed += ShowShopPhotoList;
                    photoTask.Retring += TaskRetring;
                    photoTask.Failed += photoTaskFailed;
                    photoTask.Page = this;
                    photoTask.getShopPhotoList(shopID, startindexPhoto, (Int32)System.Windows.Application.Current.Host.Content.ActualWidth, (Int32)System.Windows.Application.Current.Host.Content.ActualHeight, 24);
                    break;
                case 4:
                    App.CheckinListView.ClearData();

                    ShowLoading();
                    startindexCheckIn = 0;
                    lastid = 0;
                    checkinTask = new APIShopCheckInTask();
                    checkinTask.Completed += ShowCheckinList;
                    checkinTask.Retring += TaskRetring;
                    checkinTask.Failed += checkinTaskFailed;
                    checkinTask.Page = this;
                    checkinTask.getShopCheckIn(shopID, startindexCheckIn,"",lastid);
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region 错误处理
        /// <summary>
        /// The per-list failure handlers share one pattern: ignore a cancelled sender, show the
        /// server's message and hide the overlay. The tab's loaded flag stays false, so selecting
        /// the tab again retries.
        /// </summary>
        protected void shopTaskFailed(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;

            SimpleMsg result = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(result.Content, result.Title, MessageBoxButton.OK);
                this.HideLoading();
            }));
        }

        protected void dishTaskFailed(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;

            SimpleMsg result = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(result.Content, result.Title, MessageBoxButton.OK);
                this.HideLoading();
            }));
        }

        protected void reviewTaskFailed(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;

            SimpleMsg result = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(result.Content, result.Title, MessageBoxButton.OK);
                this.HideLoading();
            }));
        }

        protected void photoTaskFailed(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;

            SimpleMsg result = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(result.Content, result.Title, MessageBoxButton.OK);
                this.HideLoading();
            }));
        }

        protected void checkinTaskFailed(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled)
                return;

            SimpleMsg result = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(result.Content, result.Title, MessageBoxButton.OK);
                this.HideLoading();
            }));
        }

        /// <summary>
        /// Shared failure handler for the favourite and verification tasks. For favourite tasks it
        /// also re-enables the button that AppBar_Fav_Click disabled.
        /// </summary>
        protected void TaskFailed(object sender, objEventArgs e)
        {
            var s = sender as NetworkService;
            if (s.isCancled)
                return;

            SimpleMsg result = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageBox.Show(result.Content, result.Title, MessageBoxButton.OK);
                if (sender is APIAddFavoriteShopTask || sender is APIDelFavoriteShopTask)
                {
                    abib_fav.IsEnabled = true;
                }
                this.HideLoading();
            }));
        }
        #endregion
    }
}
