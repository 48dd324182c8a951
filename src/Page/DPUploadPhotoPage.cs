/*
 * Lets the user upload a new shop photo or edit an existing photo's details, with optional sharing
 * to two weibo feeds. OnNavigatedTo reads "type" and fills the form either from App.photoResult
 * (type 0) or from App.curShopPhoto. It then uses tag both to choose which input rows are shown
 * (SelectPicType) and to pick the category entry (SetPicType). The upload button gathers the form
 * into the Name, price and star fields, builds a sync bit mask from the feed flags, and starts
 * APIAddShopPhotoTask. On an edit, Success copies those fields into App.curShopPhoto before going
 * back. Ticking a feed that is not yet bound opens an auth page, and returning from it runs
 * OnNavigatedTo again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.IO;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;
using Microsoft.Phone.Info;
using System.Collections.Generic;
namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPUploadPhotoPage : DPPageBase
    {

        private int shopid;//商户id
        private int feed;//分享渠道
        private string callid = null;//自己生成的guid值
        private int type;//类型:0证明添加,1证明编辑
        private int photoid;//证明的id号
        /// <summary>
        /// Kept as the trimmed text from the price box; it is converted to a number only in
        /// Success.
        /// </summary>
        private string price;
        Stream photo;//上传的图片   

        private string Name;
        /// <summary>
        /// Defaults to 50, the same level a new photo's star control starts at.
        /// </summary>
        private int star=50;
        APIAddShopPhotoTask task;
        /// <summary>
        /// 1 means the feed toggles are read at upload time; AddPhoto sets it to 0 when every feed
        /// is disabled, and then nothing is shared.
        /// </summary>
        private int shared = 1;
        /// <summary>
        /// Photo category: 1, 2 and 10 come from the picker, 3 can come from an existing photo, and
        /// 0 is forced for shops whose ShopType is not 10.
        /// </summary>
        private int tag = 1;
        public DPUploadPhotoPage()
        {
            InitializeComponent();

            // Each picker ID is a tag value; SetPicType maps tags 1, 2 and 10 back to indexes 0, 1
            // and 2.
            List<Pair> ps = new List<Pair>();
            ps.Add(new Pair() { ID = "1", Name = "菜" });
            ps.Add(new Pair() { ID = "2", Name = "环境" });
            ps.Add(new Pair() { ID = "10", Name = "其他" });
            lp_pictype.ItemsSource = ps;
        }
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Without a "type" key the field keeps its value, which starts at 0 and so means add.
            if (NavigationContext.QueryString.Keys.Contains("type"))
            {
                type = NavigationContext.QueryString["type"].ToInteger();
            }
            if (type == 0)
            {
                AddPhoto();
            }
            else
            {
                UpdatePhoto();
            }

            // This runs after AddPhoto or UpdatePhoto, so for such shops it overrides the tag they
            // set. Tag 0 shows only the title row.
            if (App.curShop != null && App.curShop.ShopType != 10)
            {
                tag = 0;
                lp_pictype.Visibility = System.Windows.Visibility.Collapsed;
            }
            // SelectPicType sets the visible rows first; SetPicType then changes the picker index,
            // which can raise lp_pictype_SelectionChanged and set tag again from the chosen item.
            SelectPicType();
            SetPicType();
         
        }

        private void AddPhoto()
        {
            ApplicationTitle.Text = "上传图片@" + App.curShop.Name;
            if (NavigationContext.QueryString.Keys.Contains("shopid"))
            {
                shopid = NavigationContext.QueryString["shopid"].ToInteger();
            }

            // The photo is taken on the first arrival only; a return from the sign-in page keeps
            // the type and star the user chose.
            if (photo == null && NavigationContext.QueryString.Keys.Contains("tag"))
            {
                tag = NavigationContext.QueryString["tag"].ToInteger();
            }

            // DisableFeed is a bit mask, and a set bit hides that feed's toggle. For example, a
            // DisableFeed equal to the sinaweibo value hides only the Sina toggle.
            if ((App.Config.DisableFeed & (int)APIFeedAuthTask.FEED.sinaweibo) == (int)APIFeedAuthTask.FEED.sinaweibo)
            {
                sinaweibo.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                sinaweibo.Visibility = System.Windows.Visibility.Visible;
                // A visible toggle starts from the app-wide share flag, which the tap handlers and
                // the auth flow maintain.
                sinaweibo.IsCheck = App.SinaWeiboFlag;
            }
            if ((App.Config.DisableFeed & (int)APIFeedAuthTask.FEED.tengxunweibo) == (int)APIFeedAuthTask.FEED.tengxunweibo)
            {
                tengxunweibo.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                tengxunweibo.Visibility = System.Windows.Visibility.Visible;
                tengxunweibo.IsCheck = App.TengXunWeiboFlag;
            }
            // This is an exact match with All, so only a fully disabled mask hides the sync row
            // and turns sharing off; a partial mask leaves shared at 1.
            if (App.Config.DisableFeed==DPEntity.DPFeedType.All)
            {
                grid_sync.Visibility = System.Windows.Visibility.Collapsed;
                shared = 0;
            }
            if (photo == null)
            {
                sl_StarLevel.StarLevel = 50;
            }
            System.Windows.Media.Imaging.BitmapImage bitmapImage = new System.Windows.Media.Imaging.BitmapImage();

            // The stream in photo is the one passed unchanged to addShopPhoto. SetSource decodes
            // the same chosen stream for the preview.
            photo=App.photoResult.ChosenPhoto;
            bitmapImage.SetSource(App.photoResult.ChosenPhoto);
            img_Upload.Source = bitmapImage;
        }

        private void UpdatePhoto()
        {
            ApplicationTitle.Text = "编辑图片@" + App.curShop.Name;
            if (App.curShopPhoto != null)
            {
                shopid = App.curShopPhoto.ShopID;
                tag = App.curShopPhoto.Tag;
                photoid = App.curShopPhoto.ID;
                // When editing, the preview is loaded from the photo's URL; photo stays null, and
                // the update call sends no image.
                img_Upload.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(App.curShopPhoto.Url, UriKind.Absolute));
                // Tags 1 and 3 are dish photos with name, price and star. Every other tag fills
                // only the title box, with the stored Name.
                if (tag == 1 || tag == 3)
                {
                    ptb_Name.Text = App.curShopPhoto.Name;
                    ptb_price.Text = App.curShopPhoto.Price.ToString();
                    sl_StarLevel.StarLevel = App.curShopPhoto.Star;
                }
                else
                {
                    ptb_title.Text = App.curShopPhoto.Name;
                }
               
            }
            sinaweibo.Visibility = System.Windows.Visibility.Collapsed;
            tengxunweibo.Visibility = System.Windows.Visibility.Collapsed;
            grid_sync.Visibility = System.Windows.Visibility.Collapsed;
        }
        private void SetPicType()
        {
            // Tags 0 and 3 have no picker entry, so the current selection is left as it is.
            switch (tag)
            {
                case 1:
                    lp_pictype.SelectedIndex = 0;
                    break;
                case 2:
                    lp_pictype.SelectedIndex = 1;

                    break;
                case 10:
                    lp_pictype.SelectedIndex = 2;

                    break;              
                default:
                    break;
            }
        }

        private void SelectPicType()
        {
            // cl is only the label sent with the tracking event; an unknown tag sends an empty
            // string.
            string cl = string.Empty;
           switch (tag)
            {
                case 0:
                    cl = "";
                    grid_pictype.Visibility = System.Windows.Visibility.Collapsed;
                    grid_price.Visibility = System.Windows.Visibility.Collapsed;
                    grid_dishname.Visibility = System.Windows.Visibility.Collapsed;
                    grid_level.Visibility = System.Windows.Visibility.Collapsed;
                    grid_title.Visibility = System.Windows.Visibility.Visible;
                    break;
                case 1:
                    cl = "菜";
                    grid_price.Visibility = System.Windows.Visibility.Visible;
                    grid_dishname.Visibility = System.Windows.Visibility.Visible;
                    grid_level.Visibility = System.Windows.Visibility.Visible;
                    grid_title.Visibility = System.Windows.Visibility.Collapsed;                   
                    break;
                case 2:
                    cl = "环境";
                    grid_price.Visibility = System.Windows.Visibility.Collapsed;
                    grid_dishname.Visibility = System.Windows.Visibility.Collapsed;
                    grid_level.Visibility = System.Windows.Visibility.Collapsed;
                    grid_title.Visibility = System.Windows.Visibility.Visible;
                    ptb_title.Hint = "这张照片拍的哪里";    
                    break;
                case 3:
                    // Unlike the other cases, tag 3 only hides the picker and title rows and
                    // leaves the dish rows in whatever state they were already in.
                    cl = "推荐菜";
                    grid_pictype.Visibility = System.Windows.Visibility.Collapsed;
                    grid_title.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case 10:
                    cl = "其它";
                    grid_price.Visibility = System.Windows.Visibility.Collapsed;
                    grid_dishname.Visibility = System.Windows.Visibility.Collapsed;
                    grid_level.Visibility = System.Windows.Visibility.Collapsed;
                    grid_title.Visibility = System.Windows.Visibility.Visible;
                    ptb_title.Hint = "这张照片拍的是什么";    
                    break;
                default:
                    break;
            }
           App.TrackEvent("shopinfo", "shopinfo_toupload_type", cl);
        }
        protected override void OnRemovedFromJournal(System.Windows.Navigation.JournalEntryRemovedEventArgs e)
        {
            base.OnRemovedFromJournal(e);
            // Clears App.curPromo once this page leaves the back stack.
            App.curPromo = null;
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            // task is kept after cancelling, so the late callbacks can read isCancled and return
            // early.
            if (task != null)
            {
                task.Cancel();
            }
        }

        #region 网络任务
        /// <summary>
        /// The loading indicator is not hidden on success; the page shows the reply message and
        /// goes back.
        /// </summary>
        private void Success(object sender, objEventArgs e)
        {
            if (task.isCancled)
            {
                return;
            }
            SimpleMsg msg = e.msg as SimpleMsg;
                Dispatcher.BeginInvoke(() =>
                {

                    //编辑
                    if (type == 1)
                    {
                        // On an edit, the values read at upload are written to App.curShopPhoto.
                        // Price is converted only when non-empty, and otherwise the stored price
                        // is kept.
                        if (!String.IsNullOrEmpty(price))
                        {
                            App.curShopPhoto.Price = price.ToInteger();
                        }
                        App.curShopPhoto.Star = star;
                        App.curShopPhoto.Tag = tag;
                        App.curShopPhoto.Name = Name;
                    }
                    MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                    App.TrackEvent("shopinfo", "shopinfo_toupload_done");//统计点
                    NavigationService.GoBack();                    
                    
                });
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            // task is always the most recently started upload, so this checks the cancel state of
            // the latest request only.
            if (task.isCancled)
            {
                return;
            }
            SimpleMsg msg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
            });
        }
        #endregion

        #region 界面相关
        private void ShowLoading(string hint = "载入中")
        {
            // IsBusy is set alongside the hint and the progress bar; HideLoading clears all three
            // in reverse.
            IsBusy = true;
            tb_loadHint.Text = hint;
            tb_loadHint.Visibility = System.Windows.Visibility.Visible;
            PB_Initial.IsIndeterminate = true;
        }

        private void HideLoading()
        {
            tb_loadHint.Visibility = System.Windows.Visibility.Collapsed;
            PB_Initial.IsIndeterminate = false;
            IsBusy = false;
        }
        #endregion
        #region AppBar
        private void AppBar_UploadPhoto_Click(object sender, EventArgs e)
        {
            // Each feed adds its FEED value to the mask at most once, only when sharing is on, its
            // flag is set and it is not disabled. For example, with Sina on and Tencent off, sync
            // equals the sinaweibo value.
            Int32 sync = 0;

            if (shared == 1)
            {

                if (App.SinaWeiboFlag &&
                    (App.Config.DisableFeed & (int)APIFeedAuthTask.FEED.sinaweibo) != (int)APIFeedAuthTask.FEED.sinaweibo)
                {
                    sync += (int)APIFeedAuthTask.FEED.sinaweibo;
                }

                if (App.TengXunWeiboFlag && (App.Config.DisableFeed & (int)APIFeedAuthTask.FEED.tengxunweibo) != (int)APIFeedAuthTask.FEED.tengxunweibo)
                {
                    sync += (int)APIFeedAuthTask.FEED.tengxunweibo;
                }
            }

            // These are reset on every tap so a previous tap's values cannot leak in. For non-dish
            // tags, price stays null while star keeps its earlier value.
            Name = null;
            price = null;
            if (tag == 1 || tag == 3)
            {
                Name = this.ptb_Name.Text.Trim();
                star = sl_StarLevel.StarLevel;
                price = this.ptb_price.Text.Trim();
            }
            else
            {
                Name = this.ptb_title.Text.Trim();
            }
            ShowLoading();
            if (type == 0)
            {
                // A fresh GUID is generated on each tap, so a repeated tap sends a new call id.
                callid = Guid.NewGuid().ToString();
                task = new APIAddShopPhotoTask();
                task.Completed = Success;
                task.Failed = TaskFailed;
                task.retryType = RetryType.None;
                task.addShopPhoto(App.CurUser.Token, shopid, Name, photo, callid, sync, star, tag,price);

            }
            else
            {
                task = new APIAddShopPhotoTask();
                task.Completed = Success;
                task.Failed = TaskFailed;
                task.retryType = RetryType.None;
                // The edit call sends no photo stream and no sync mask; only the text fields, star
                // and tag change.
                task.updatePhoto(photoid, shopid, Name, App.CurUser.Token, star, tag,price);
            }
            // Tracking is based on what was entered, whether or not the request later succeeds.
            if(!String.IsNullOrEmpty(price))
            {
                App.TrackEvent("shopinfo", "shopinfo_toupload_price");//统计点
            }
            if (!String.IsNullOrEmpty(Name))
            {
                App.TrackEvent("shopinfo", "shopinfo_toupload_dishname");//统计点
            }
        }

        private void AppBar_Cancel_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }
        #endregion

        private void lp_pictype_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected item must be a Pair; its ID string is converted to the new tag before
            // the rows are refreshed.
            tag = (lp_pictype.SelectedItem as Pair).ID.ToInteger();
            SelectPicType();
        }

        private void sinaweibo_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // A checked toggle turns sharing on directly only if the user's FeedFlag already has
            // the Sina bit. Otherwise another page is opened with the feed number, and
            // App.SinaWeiboFlag is left unchanged here.
            if (sinaweibo.IsCheck)
            {
                if ((App.CurUser.FeedFlag & (int)APIFeedAuthTask.FEED.sinaweibo) == (int)APIFeedAuthTask.FEED.sinaweibo)
                {
                    App.SinaWeiboFlag = sinaweibo.IsCheck;
                }
                else
                {
                    
                    string url = string.Format("/DPThirdAuthPage.xaml?feed={0}", (int)APIFeedAuthTask.FEED.sinaweibo);
                    NavigationService.Navigate(new Uri(url, UriKind.Relative));
                }
            }
            else
            {
                // Unchecking turns off sharing to Sina without touching the user's binding.
                App.SinaWeiboFlag = sinaweibo.IsCheck;
            }

        }

        private void tengxunweibo_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (tengxunweibo.IsCheck)
            {
                if ((App.CurUser.FeedFlag & (int)APIFeedAuthTask.FEED.tengxunweibo) == (int)APIFeedAuthTask.FEED.tengxunweibo)
                {
                    // Here true is assigned directly; this matches the toggle's value in this
                    // branch.
                    App.TengXunWeiboFlag = true;
                }
                else
                {
                    string url = string.Format("/DPThirdAuthPage.xaml?feed={0}", (int)APIFeedAuthTask.FEED.tengxunweibo);
                    NavigationService.Navigate(new Uri(url, UriKind.Relative));
                }
            }
            else
            {
                App.TengXunWeiboFlag = tengxunweibo.IsCheck;
            }
        }
    }
}
