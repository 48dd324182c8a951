/*
 * Displays a dish's photos one at a time in a three-item Pivot that is reused as an endless
 * carousel over App.DishInfoList. On forward navigation the page either shows an already loaded
 * list at the position given by the "index" query value, or clears the list and fetches it through
 * APIDishPhotoListTask, whose callbacks queue their UI work with Dispatcher.BeginInvoke.
 * SelectionChanged turns each swipe into a step forward or backward through the list, wrapping at
 * both ends, and refills the selected and neighbouring DPDishInfo controls. The app bar offers
 * either photo upload, behind a login round trip, or editing. On back navigation the page resumes
 * the pending post-login action or swaps in the entry edited elsewhere through App.curShopPhoto.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.Control;
using System.Windows.Threading;
using System.Linq;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Microsoft.Phone.Tasks;
using System.Collections.Generic;
using Microsoft.Phone.Shell;
using System.Runtime.CompilerServices;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPDishInfoPage : DPPageBase
    {
        /// <summary>
        /// Pivot items and DPDishInfo controls are paired by position, and both arrays are indexed
        /// by the pivot's SelectedIndex (0 to 2) in SelectionChanged.
        /// </summary>
        private PivotItem[] piList = new PivotItem[3];
        private DPDishInfo[] diList = new DPDishInfo[3];

        private int shopID;
        private int dishID;
        private string dishName;

        private APIDishPhotoListTask dishTask;

        /// <summary>
        /// Holds an action to run once when the login page returns with the user logged in; the
        /// upload button sets it and OnNavigatedTo clears it after use.
        /// </summary>
        EventHandler afterLogin;

        /// <summary>
        /// lastIndex is the previously selected pivot position (0 to 2) and is used to tell the
        /// swipe direction; curIndex is the position in App.DishInfoList being shown.
        /// </summary>
        int lastIndex = 0;
        int curIndex = 0;
        /// <summary>
        /// Read from the "type" query value: 0 shows the upload button and any other value shows
        /// the edit button; 1 also looks up the shop name in RelativeShop.
        /// </summary>
        int type = 0;

        #region app bar menuitem
        /// <summary>
        /// Both buttons are created once in the constructor; OnNavigatedTo adds only one of them,
        /// depending on type.
        /// </summary>
        ApplicationBarIconButton abib_photo;
        ApplicationBarIconButton abib_edit;
        #endregion

        public DPDishInfoPage()
        {
            InitializeComponent();

            // These tags are overwritten with list positions on each swipe in SelectionChanged.
            piList[0] = PivotItem0;
            piList[0].Tag = -3;
            piList[1] = PivotItem1;
            piList[1].Tag = -2;
            piList[2] = PivotItem2;
            piList[2].Tag = -1;

            diList[0] = dishinfo0;
            diList[1] = dishinfo1;
            diList[2] = dishinfo2;

            abib_photo = new ApplicationBarIconButton(new Uri("/Images/bar_photo.png", UriKind.Relative));
            abib_edit = new ApplicationBarIconButton(new Uri("/Images/bar_edit.png", UriKind.Relative));

            abib_photo.Text = "上传照片";
            abib_edit.Text = "编辑";

            abib_photo.Click += new EventHandler(AppBar_UploadPhoto_Click);
            abib_edit.Click += new EventHandler(AppBar_Edit_Click);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Back navigation never reloads or resets the carousel; it only handles returns from
            // the login or edit pages and always returns early.
            if (e.NavigationMode == NavigationMode.Back)
            {
                //在登录成功之后返回
                if (App.IsUserLogin && afterLogin != null)
                {
                    // Clearing the handler after the call keeps a later back navigation from
                    // opening the photo chooser again.
                    afterLogin(this, null);
                    afterLogin = null;
                    return;
                }

                //如果是从我要编辑页面返回的，需要进行替换
                if (App.curShopPhoto != null)
                {
                    // Replaces the first entry whose ID matches the edited photo, so later swipes
                    // show the edited data; only the title is refreshed immediately.
                    for (int i = 0; i < App.DishInfoList.List.Count(); i++)
                    {
                        if (App.DishInfoList.List[i].ID == App.curShopPhoto.ID)
                        {
                            App.DishInfoList.List[i] = App.curShopPhoto;
                            ApplicationTitle.Text = App.curShopPhoto.Name;
                            break;
                        }
                    }
                }

                //返回时什么都不做
                return;
            }

            // Clearing first keeps repeated forward navigations from stacking buttons on the bar.
            ApplicationBar.Buttons.Clear();
            //更新type
            if (NavigationContext.QueryString.Keys.Contains("type"))
            {
                // If "type" is absent, the current value is kept, which is 0 on a new page.
                type = NavigationContext.QueryString["type"].ToInteger();
            }
            if (type == 0)
            {
                ApplicationBar.Buttons.Add(abib_photo);
            }
            else
            {
                ApplicationBar.Buttons.Add(abib_edit);
            }

            if (NavigationContext.QueryString.Keys.Contains("index"))
            {
                // With "index", the list must already be loaded by the previous page; the entry at
                // that position goes into the first pivot item without a network call.
                int index = NavigationContext.QueryString["index"].ToInteger();

                dishinfo0.Photo = App.DishInfoList.List[index];
                dishinfo0.Page = this;

                shopID = App.DishInfoList.List[index].ShopID;
                if (App.DishInfoList.RelativeShop != null && type == 1)
                {
                    App.curShop = App.DishInfoList.RelativeShop.FirstOrDefault(s => s.ID == shopID);
                    if (App.curShop != null)
                    {
                        dishinfo0.ShopName = App.curShop.Name;
                    }
                }

                curIndex = index + 1;

                // With fewer than two entries swiping is locked, since the carousel has nothing to
                // rotate to.
                if (App.DishInfoList.List.Count < 2)
                {
                    pvt_root.IsLocked = true;
                }
            }
            else
            {
                // sid, did and name are read without checking, so a navigation without "index"
                // must carry all three.
                shopID = NavigationContext.QueryString["sid"].ToInteger();
                dishID = NavigationContext.QueryString["did"].ToInteger();
                dishName = NavigationContext.QueryString["name"];

                ApplicationTitle.Text = dishName;
                // Nulling the list makes SelectionChanged ignore swipes until ShowDishInfo stores
                // the loaded list.
                App.DishInfoList = null;
                ShowLoading("载入中");
                dishTask = new APIDishPhotoListTask()
                {
                    Completed = new EventHandler<objEventArgs>(ShowDishInfo),
                    Retring = new EventHandler<objEventArgs>(TaskRetring),
                    Page = this,
                    Failed = new EventHandler<objEventArgs>(TaskFailed)
                };
                // Requests the photo list for this shop and dish, passing the host content's
                // actual width and height.
                dishTask.getDishPhotoList(shopID, dishID, dishName, 0,
                    (int)Application.Current.Host.Content.ActualWidth,
                    (int)Application.Current.Host.Content.ActualHeight, 0);
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            //取消服务
            if (dishTask != null)
            {
                // Cancelling marks the service, so its callbacks, which check isCancled, do
                // nothing after the page has been left.
                dishTask.Cancel();
                dishTask = null;
            }
        }

        /// <summary>
        /// 回调函数：展示菜的详情
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ShowDishInfo(object sender, objEventArgs e)
        {
            if (((NetworkService)sender).isCancled) return;

            //把数据保存起来
            ShopPhotoList shopPhotoList = (ShopPhotoList)e.msg;
            // The list is stored before the UI work is queued, so it is already set when the
            // dispatched block reads it.
            App.DishInfoList = shopPhotoList;

            Dispatcher.BeginInvoke(() =>
            {
                HideLoading();
                // Resets the carousel so pivot item 0 shows entry 0 and the next swipe direction
                // is judged from position 0.
                lastIndex = 0;
                curIndex = 0;
                pvt_root.SelectedItem = PivotItem0;

                dishinfo0.Photo = App.DishInfoList.List[0];
                dishinfo0.Page = this;
                if (App.DishInfoList.List.Count < 2)
                {
                    // Same lock as the index path: a single-entry list cannot be swiped.
                    pvt_root.IsLocked = true;
                }
            });
        }

        protected void TaskRetring(object sender, objEventArgs e)
        {
            // Only changes the hint text; the progress bar keeps running and no cancellation check
            // is made here.
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            NetworkService serv = sender as NetworkService;
            if (serv.isCancled) return;

            // The failure message supplies both the title and the text of the message box.
            SimpleMsg msg = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(msg.Content, msg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        #region Loading UI

        /// <summary>
        /// The loading state is a visible hint plus an indeterminate progress bar; HideLoading
        /// reverses both.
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

        #endregion

        #region 滑动相关

        private void pvt_root_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Swipes before the data arrive, or on an empty list, change nothing.
            if (App.DishInfoList == null || App.DishInfoList.List == null || App.DishInfoList.List.Count == 0) return;

            PivotItem pi = (sender as Pivot).SelectedItem as PivotItem;
            int shopid = pi.Tag.ToString().ToInteger();

            int newIndex = (sender as Pivot).SelectedIndex;
            PivotItem neighbourItem;
            DPDishInfo di;
            // Example: with 5 entries and curIndex 4, moving from pivot item 2 to item 0 counts as
            // forward, so curIndex wraps to 0 and the next item (1) is tagged 1.
            if (IsLastPage(newIndex, lastIndex))
            {
                //正向滑动
                curIndex += 1;
                if (curIndex >= App.DishInfoList.List.Count)
                {
                    curIndex = 0;
                }
                pi.Tag = curIndex;
                neighbourItem = piList[NextIndex(newIndex)];
                neighbourItem.Tag = curIndex + 1;
                di = diList[NextIndex(newIndex)];
            }
            else
            {
                // Backward step: curIndex 0 wraps to Count - 1, and the previous pivot item is
                // tagged curIndex - 1.
                curIndex -= 1;
                if (curIndex < 0)
                {
                    curIndex = App.DishInfoList.List.Count - 1;
                }
                pi.Tag = curIndex;
                neighbourItem = piList[LastIndex(newIndex)];
                neighbourItem.Tag = curIndex - 1;
                di = diList[LastIndex(newIndex)];
            }
            // The neighbour's control carries the same tag as its pivot item.
            di.Tag = neighbourItem.Tag;

            //更新数据
            diList[newIndex].Tag = curIndex;
            // The selected control shows the entry at curIndex; the neighbour control di is given
            // that same entry.
            diList[newIndex].Photo = App.DishInfoList.List[curIndex];
            diList[newIndex].Page = this;
            di.Photo = App.DishInfoList.List[curIndex];

            // Remembered so the next SelectionChanged can tell the direction.
            lastIndex = newIndex;
            ApplicationTitle.Text = App.DishInfoList.List[curIndex].Name;
            shopID = App.DishInfoList.List[curIndex].ShopID;
            // Same shop lookup as in OnNavigatedTo; the name is set only when a matching shop is
            // found.
            if (App.DishInfoList.RelativeShop != null && type == 1)
            {
                App.curShop = App.DishInfoList.RelativeShop.FirstOrDefault(s => s.ID == shopID);
                if (App.curShop != null)
                {
                    diList[newIndex].ShopName = App.curShop.Name;
                }
            }
        }

        /// <summary>
        /// True when the pivot moved one step right in the cyclic order 0→1→2→0; every other
        /// change, including leftward moves, is handled as backward.
        /// </summary>
        private bool IsLastPage(int newIndex, int lastIndex)
        {
            if (newIndex == 1 && lastIndex == 0) return true;
            if (newIndex == 2 && lastIndex == 1) return true;
            if (newIndex == 0 && lastIndex == 2) return true;
            return false;
        }

        /// <summary>
        /// Steps cyclically among the three pivot positions: NextIndex(2) is 0, and LastIndex(0) is
        /// 2.
        /// </summary>
        private int NextIndex(int i)
        {
            return (i == 2) ? 0 : i + 1;
        }

        private int LastIndex(int i)
        {
            return (i == 0) ? 2 : i - 1;
        }

        #endregion

        #region 上传照片

        void AppBar_UploadPhoto_Click(object sender, EventArgs e)
        {
            // When not logged in, PhotoChoose is deferred through afterLogin; if the user comes
            // back without logging in, it stays set until a later successful return.
            if (!App.IsUserLogin)
            {
                afterLogin = PhotoChoose;
                string url = "/DPLoginSignupPage.xaml?page=login";
                NavigationService.Navigate(new Uri(url, UriKind.Relative));
            }
            else
            {
                PhotoChoose(this, null);
            }
        }

        private void PhotoChoose(object sender, EventArgs e)
        {
            var photoChooserTask = new PhotoChooserTask();
            // The chooser also offers the camera; its result arrives in PhotoChooseTaskCompleted.
            photoChooserTask.ShowCamera = true;
            photoChooserTask.Completed += new EventHandler<PhotoResult>(PhotoChooseTaskCompleted);
            photoChooserTask.Show();
        }

        private void PhotoChooseTaskCompleted(object sender, PhotoResult e)
        {
            // Only an OK result moves on; the PhotoResult reaches the upload page through
            // App.photoResult, together with the shopID of the dish shown at that moment.
            if (e.TaskResult == TaskResult.OK)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    App.photoResult = e;
                    string url = "/DPUploadPhotoPage.xaml?shopid={0}&tag=3";
                    url = string.Format(url, shopID);
                    NavigationService.Navigate(new Uri(url, UriKind.Relative));
                });
            }
        }

        #endregion

        void AppBar_Edit_Click(object sender, EventArgs e)
        {
            // The entry at curIndex is handed over through App.curShopPhoto; when the edit page
            // returns, OnNavigatedTo puts whatever that field then holds back into the list by ID.
            App.curShopPhoto = App.DishInfoList.List[curIndex];
            //参照上传菜肴照片页面进行设计
            string url = "/DPUploadPhotoPage.xaml?type=1";
            url = string.Format(url, shopID);
            NavigationService.Navigate(new Uri(url, UriKind.Relative));
        }
    }
}
