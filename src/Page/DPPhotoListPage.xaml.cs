/*
 * Shows a grid of photo tiles fetched through APIUserPhotoTask, either for the signed-in user
 * (userID 0) or for the user named by the "userid" query value. The first response replaces
 * App.UserPhotoList and later ones append to it, while the nextStartIndex and IsEnd they return
 * decide whether and where the next request starts; a scroll gesture ending at the bottom triggers
 * it. Each tile's Tag is its index in the combined list. Tapping a tile hands the list to
 * DPDishInfoPage through App.DishInfoList, and coming back takes it back from there.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using System.Collections.Generic;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using System.Windows.Input;
using Lantero.Mobile.WindowsPhone.Control;
using Lantero.Mobile.WindowsPhone.WPLib;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPPhotoListPage : DPPageBase
    {
        /// <summary>
        /// The newest request; cancelled on leaving and checked for cancellation when results
        /// arrive.
        /// </summary>
        APIUserPhotoTask photoTask;
        /// <summary>
        /// 0 means the signed-in user's own photos, which also picks "您" over "TA" in the
        /// empty-count text.
        /// </summary>
        int userID;

        public DPPhotoListPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if ( e.NavigationMode == NavigationMode.Back )
            {
                // Returning from the detail page keeps the existing tiles and reloads nothing;
                // only the shared list reference is taken back.
                App.UserPhotoList = App.DishInfoList;
                return;
            }

            if ( e.NavigationMode == NavigationMode.New )
            {
                if ( NavigationContext.QueryString.Keys.Contains( "userid" ) )
                {
                    userID = NavigationContext.QueryString[ "userid" ].ToInteger();
                }
                else if ( App.IsUserLogin == false )
                {
                    // 这种情况下是直接深链接进来的。没有登录又没有提供 userid。那么直接跳回首页吧
                    URLHelper.Instance.HandleURL( new Uri( "lantero://home" ), this );
                    // Returning here leaves no request started.
                    return;
                }
                else
                {
                    userID = 0;
                }

                // Zero tells ShowUserPhotoList to treat the response as the first page. Navigation
                // modes other than Back and New neither reset nor reload.
                nextStartIndex = 0;
                PhotoTask();
            }

        }


        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            if (photoTask != null)
            {
                photoTask.Cancel();
            }
        }

        void ShowUserPhotoList(object sender, objEventArgs e)
        {
            if (photoTask.isCancled)
            {
                return;
            }
            ShopPhotoList userPhotoList = e.msg as ShopPhotoList;
            Dispatcher.BeginInvoke(() =>
            {
                // First page: the list object itself becomes the shared list and decides the empty
                // hint and title.
                if ( nextStartIndex == 0 )
                {
                    App.UserPhotoList = userPhotoList;
                    if ( userPhotoList.List.Count == 0 )
                    {
                        // 没有图片
                        tb_NoPhotoResultHint.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        tb_NoPhotoResultHint.Visibility = Visibility.Collapsed;
                    }

                    // 更新标题
                    ShowPhotoCount( userPhotoList.RecordCount );
                }
                else
                {
                    foreach ( var item in userPhotoList.List )
                    {
                        App.UserPhotoList.List.Add( item );
                    }
                    // Related shop entries are appended alongside the photos so both grow
                    // together.
                    App.UserPhotoList.RelativeShop.AddRange( userPhotoList.RelativeShop );
                }

                nextStartIndex = userPhotoList.NextStartIndex;
                // Stored for the scroll handler, which stops requesting once IsEnd is true.
                IsEnd = userPhotoList.IsEnd;

                // Tiles already shown become the offset, so Tag equals the position in
                // App.UserPhotoList.List: with 24 tiles present, the third new photo gets Tag 26.
                int offset = wp_pic.Children.Count;
                for ( int i = 0; i < userPhotoList.List.Count; i++ )
                {
                    DPShopImage image = new DPShopImage() { Photo = userPhotoList.List[i], Tag = i + offset };
                    image.Height = 136;
                    image.Width = 136;
                    image.Tap += new EventHandler<System.Windows.Input.GestureEventArgs>(ShowPhotoInfo);
                    wp_pic.Children.Add( image );
                }

                HideLoading();
            } );

        }

        private void ShowPhotoCount( int count )
        {
            if ( count > 0 )
            {
                tb_PhotoCount.Text = string.Format("共{0}张图片", count);
                
            }
            else
            {
                // A zero or negative count yields the no-photos title.
                tb_PhotoCount.Text = string.Format( "{0}还没有图片" , userID == 0 ?  "您" : "TA"  );
            }
        }


        private void UserPhotoList_ManipulationCompleted( object sender, ManipulationCompletedEventArgs e )
        {
            ScrollViewer svViewer = ( ScrollViewer )sender;
            // Counts as bottom within one unit: with ScrollableHeight 800, an offset of 799
            // qualifies.
            bool bIsScrollAtBottom = ( ( svViewer.VerticalOffset + 1 ) >= svViewer.ScrollableHeight );

            // Requires at least one tile, so an empty result never triggers paging.
            if ( bIsScrollAtBottom && wp_pic.Children.Count > 0 )
            {

                // IsBusy, set by ShowLoading, keeps a second request from starting while one is
                // running.
                if ( IsEnd == true ||
                    IsBusy == true )
                {
                    return;
                }

                Dispatcher.BeginInvoke( () =>
                {
                    PhotoTask();
                } );

            }
        }

        /// <summary>
        /// Starts from the current nextStartIndex and passes the host content's width and height,
        /// truncated to int.
        /// </summary>
        private void PhotoTask()
        {
            ShowLoading( "载入中" );

            photoTask = new APIUserPhotoTask();
            photoTask.Completed += new EventHandler<objEventArgs>( ShowUserPhotoList );
            photoTask.Retring += new EventHandler<objEventArgs>( TaskRetring );
            photoTask.Page = this;
            photoTask.Failed += new EventHandler<objEventArgs>( TaskFailed );

            if ( userID == 0 )
            {
                // Own photos use the signed-in user's token; OnNavigatedTo only reaches userID 0
                // when a user is logged in.
                photoTask.getUserPhotoList( App.CurUser.Token, 0,
                    nextStartIndex, ( int )App.Current.Host.Content.ActualWidth,
                    ( int )App.Current.Host.Content.ActualHeight, 24, 0 );

            }
            else
            {
                // Another user's photos can be fetched without login, sending an empty token.
                photoTask.getUserPhotoList( App.IsUserLogin ? App.CurUser.Token : "", userID,
                    nextStartIndex, ( int )App.Current.Host.Content.ActualWidth,
                    ( int )App.Current.Host.Content.ActualHeight, 24, 0 );

            }
           
        }

        // 跳转到图片详情页面，沿用其中的图片浏览服务。
        private void ShowPhotoInfo( object sender, System.Windows.Input.GestureEventArgs e )
        {
            DPShopImage image = sender as DPShopImage;

            // 把用户图片列表交给图片详情页
            App.DishInfoList = App.UserPhotoList;
            
            // 跳转执行
            if ( image != null && image.Photo != null )
            {
                // The Tag index tells the detail page which photo of the shared list to open
                // first.
                string uriString = string.Format("/DPDishInfoPage.xaml?index={0}&type=1", (image.Tag));
                NavigationService.Navigate(new Uri(uriString, UriKind.Relative));
            }
        }

        /// <summary>
        /// Keeps the page busy and shows the retry hint while the task retries.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });
        }

        /// <summary>
        /// nextStartIndex is left unchanged, so the next bottom scroll asks for the same page
        /// again.
        /// </summary>
        protected void TaskFailed(object sender, objEventArgs e)
        {
            NetworkService netSrv = sender as NetworkService;
            if (netSrv.isCancled)
            {
                return;
            }

            SimpleMsg errorMsg = e.msg as SimpleMsg;

            Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(errorMsg.Content, errorMsg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        #region Loading
        /// <summary>
        /// Marks the page busy and shows an indeterminate progress bar with the hint; HideLoading
        /// clears busy last.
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
        #endregion
    }
}
