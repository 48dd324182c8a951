/*
 * Shows a city picker in one of two modes, chosen by the "pt" query value. The "hot" mode shows an
 * optional GPS group followed by the cities flagged as popular, and the "all" mode groups every
 * city by its first-character key. The list comes from the App.CityList cache when it has entries;
 * otherwise an APICityTask fetches it, and its Completed, Retring and Failed callbacks run
 * ShowCityList, TaskRetring and TaskFailed. In hot mode the page listens to App.onLocationChanged
 * between OnNavigatedTo and OnNavigatedFrom, and ShowGPSCity swaps in the new GPS city once a list
 * is bound. Picking a city stores it in App.CurCity and routes home, and the group view opens and
 * closes with a swivel storyboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;
using Lantero.Mobile.WindowsPhone.WPLib;
using static Lantero.Mobile.WindowsPhone.Extensions;

namespace Lantero.Mobile.WindowsPhone.Page
{
    public partial class DPCityListPage : DPPageBase
    {
        /// <summary>
        /// Either the "pt" query value or "hot" when it is absent; it decides the layout
        /// ShowCityList builds and whether location events are hooked.
        /// </summary>
        String pageType = null;
        /// <summary>
        /// Set only after ShowCityList has bound a list; until then ShowGPSCity ignores location
        /// updates.
        /// </summary>
        bool IsCityListLoaded = false;
        /// <summary>
        /// Groups bound in hot mode; ShowGPSCity reuses its last group, the hot cities, when it
        /// rebuilds. In all mode it stays an empty list.
        /// </summary>
        List<PublicGroup<string, City>> CityList = null;
        /// <summary>
        /// Non-null only while a fetch may still be pending, so OnNavigatedFrom knows whether to
        /// cancel it.
        /// </summary>
        APICityTask cityTask = null;

       
        public DPCityListPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            string pt;
            // A missing or null "pt" value falls back to "hot", so the plain page URL opens the
            // popular list.
            pageType = (NavigationContext.QueryString.TryGetValue("pt", out pt) ? pt : null) ?? "hot";

            if (pageType == "hot" )
            {
                if (null == App.CurCity)
                {
                    // With no current city yet, the newest back-stack entry is dropped, so going
                    // back from this page skips the page that led here.
                    NavigationService.RemoveBackEntry();
                }
                // Subscribed on each arrival in hot mode and removed in OnNavigatedFrom, so each
                // visit holds one handler.
                App.onLocationChanged += new EventHandler<objEventArgs>(ShowGPSCity);
                // Hot mode uses its own group header template from the page resources.
                lls_CityList.GroupItemTemplate = Resources["hotGroupItemHeader"] as DataTemplate;

            }
            // A list cached by an earlier fetch is shown at once, and the page itself is passed as
            // sender, so no cancel check applies.
            if (App.CityList.Count > 0)
            {
                ShowCityList(this, new objEventArgs(App.CityList));
            }
            else
            {
                ShowLoading("载入中");
                // The callbacks are set before getCityList starts the request.
                cityTask = new APICityTask() { Completed = ShowCityList, Retring = TaskRetring, Page = this, Failed = TaskFailed };
                cityTask.getCityList();

            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            if (pageType == "hot")
            {
                App.onLocationChanged -= ShowGPSCity;
            }
            if (null != cityTask)
            {
                // Cancelling marks the task, so a late Completed or Failed callback returns
                // without touching the page.
                cityTask.Cancel();
                cityTask = null;
                PB_Initial.IsIndeterminate = false;
            }
        }



        /// <summary>
        /// Runs both directly with the cached list (the page as sender) and as the task's Completed
        /// callback (the task as sender, whose cancel is checked: OnNavigatedFrom clears cityTask).
        /// All UI work goes through the Dispatcher.
        /// </summary>
        protected void ShowCityList(object sender, objEventArgs e)
        {
            if (sender is NetworkService)
            {
                if (((NetworkService)sender).isCancled)
                {
                    return;
                }
            }
            List<City> cList = e.msg as List<City>;
            // The fetched list is stored before the UI work, so the next visit takes the cached
            // path in OnNavigatedTo.
            App.CityList = cList;
            Dispatcher.BeginInvoke(() =>
            {
                // A fresh list on each call replaces any groups bound before.
                CityList = new List<PublicGroup<string, City>>();
                if (pageType == "hot")
                {
                   
                    HideLoading();
                    // add GPS
                    if (App.IsGPSAvailable && null != App.CurLocation && null != App.CurLocation.City)
                    {
                        // The GPS group goes first and holds only the located city; it is added
                        // only when GPS is available and the location has resolved to a city.
                        List<City> curCityList = new List<City>();
                        curCityList.Add(App.CurLocation.City);
                        CityList.Add(new PublicGroup<string, City>("GPS定位", curCityList));
                    }
                    // add hot city
                    List<City> list = (from c in cList where (c.Flag >> 2 & 1) == 1 select c).ToList();
                    // Cities whose Flag has bit 2 set count as hot: Flag 5 (binary 101) shifts to
                    // 1 and passes, while Flag 3 (binary 011) shifts to 0 and is dropped. A
                    // sentinel with ID -1 is then appended, and SelectionChanged treats any
                    // negative ID as the link to the full list.
                    list.Add(new City
                    {
                        ID = -1,
                        Name = "更多城市"
                    });

                    // The hot group is added last, which ShowGPSCity relies on when it keeps only
                    // the last group.
                    CityList.Add(new PublicGroup<string, City>("热门城市", list));
                    lls_CityList.ItemsSource = CityList;
                }
                else
                {
                    HideLoading();

                    // Groups every city by FirstChar, sorted by that key, and casts the key to a
                    // character for the header; a key of 66 gives the header "B".
                    IEnumerable<PublicGroup<string, City>> groupedCityList =
                   from city in cList
                   group city by city.FirstChar into c
                   orderby c.Key
                   select new PublicGroup<string, City>(((char)c.Key).ToString(), c);

                    lls_CityList.ItemsSource = groupedCityList;
                }

                IsCityListLoaded = true;

            });
        }

        /// <summary>
        /// Shown while the task retries after a timeout; only the hint text changes, and the
        /// progress bar stays indeterminate.
        /// </summary>
        protected void TaskRetring(object sender, objEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                ShowLoading("超时重试");
            });

        }

        protected void TaskFailed(object sender, objEventArgs e)
        {
            // Failures of a cancelled task are dropped, so a page the user has already left shows
            // no message box.
            var task = sender as NetworkService;
            if (task.isCancled)
            {
                return;
            }
            SimpleMsg simpleMsg = e.msg as SimpleMsg;
            Dispatcher.BeginInvoke(() =>
            {
                // The message box blocks until it is dismissed, so the loading indicator is hidden
                // only after the user closes it.
                MessageBox.Show(simpleMsg.Content, simpleMsg.Title, MessageBoxButton.OK);
                HideLoading();
            });
        }

        protected void ShowGPSCity(object sender, objEventArgs e)
        {
            Location curlocation = e.msg as Location;
            Dispatcher.BeginInvoke(() =>
            {
                // Before the first list is bound there is nothing to merge with, so the update is
                // dropped; ShowCityList reads App.CurLocation itself when it builds the list.
                if (IsCityListLoaded)
                {
                    // Rebuilds the groups as the new GPS city followed by the previous last group,
                    // discarding any earlier GPS group. Both [GPS, hot] and [hot] become [new GPS,
                    // hot].
                    List<PublicGroup<string, City>> backCityList = CityList;
                    CityList = new List<PublicGroup<string, City>>();
                    List<City> curCityList = new List<City>();
                    curCityList.Add(curlocation.City);
                    CityList.Add(new PublicGroup<string, City>("GPS定位", curCityList));
                    if (backCityList != null && backCityList.Count > 0)
                    {
                        PublicGroup<string, City> hotCityList = backCityList.LastOrDefault();
                        CityList.Add(hotCityList);
                    }
                    lls_CityList.ItemsSource = CityList;
                    PB_Initial.IsIndeterminate = false;
                }
            });

        }

        private void lls_CityList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            City selectedCity = this.lls_CityList.SelectedItem as City;
            if (null == selectedCity)
            {
                return;
            }
            // The ID -1 sentinel from the hot list opens this same page in all mode instead of
            // choosing a city.
            if (selectedCity.ID < 0)
            {
                string url = "/DPCityListPage.xaml?pt=all";
                NavigationService.Navigate(new Uri(url, UriKind.Relative));
                return;
            }
            // The chosen city is stored app-wide before the home URL is handed to URLHelper.
            App.CurCity = selectedCity;
            URLHelper.Instance.HandleURL(new Uri("lantero://home"), this);
        }

        private void LongListSelector_GroupViewOpened(object sender, GroupViewOpenedEventArgs e)
        {

            // Each group tile swings in around its X axis from -60 to 0 degrees over 85 ms, and
            // one storyboard runs all the tiles together.
            IEasingFunction easingFunc = new QuadraticEase() { EasingMode = EasingMode.EaseOut };
            Storyboard swivelShow = new Storyboard();
            ItemsControl itemControl = e.ItemsControl;

            foreach (object item in itemControl.Items)
            {
                UIElement uiElm = itemControl.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
                // Items with no generated container, or whose first visual child is not a Border,
                // are skipped; the Border's Projection is the animation target.
                if (uiElm == null) continue;
                Border uiElmPlaneProjInner = VisualTreeHelper.GetChild(uiElm, 0) as Border;
                if (uiElmPlaneProjInner == null) continue;

                DoubleAnimationUsingKeyFrames rotateInAnim = new DoubleAnimationUsingKeyFrames();
                EasingDoubleKeyFrame rotateStartKeyFrame = new EasingDoubleKeyFrame();
                rotateStartKeyFrame.KeyTime = TimeSpan.FromMilliseconds(0);
                rotateStartKeyFrame.Value = -60;
                rotateStartKeyFrame.EasingFunction = easingFunc;

                EasingDoubleKeyFrame rotateStopKeyFrame = new EasingDoubleKeyFrame();
                rotateStopKeyFrame.KeyTime = TimeSpan.FromMilliseconds(85);
                rotateStopKeyFrame.Value = 0;
                rotateStopKeyFrame.EasingFunction = easingFunc;

                rotateInAnim.KeyFrames.Add(rotateStartKeyFrame);
                rotateInAnim.KeyFrames.Add(rotateStopKeyFrame);

                Storyboard.SetTargetProperty(rotateInAnim, new PropertyPath(PlaneProjection.RotationXProperty));
                Storyboard.SetTarget(rotateInAnim, uiElmPlaneProjInner.Projection);

                swivelShow.Children.Add(rotateInAnim);
            }
            swivelShow.Begin();

        }

        private void LongListSelector_GroupViewClosing(object sender, GroupViewClosingEventArgs e)
        {
            // The default close is cancelled so the swivel-out can play first;
            // _swivelHide_Completed closes the view afterwards.
            e.Cancel = true;

            if (e.SelectedGroup != null)
            {
                // With no selected group, the list keeps its current position.
                lls_CityList.ScrollToGroup(e.SelectedGroup);
            }

            // The animation is queued on the dispatcher, so it starts after this event handler
            // returns.
            Dispatcher.BeginInvoke(() =>
            {
                IEasingFunction easingFunc = new QuadraticEase() { EasingMode = EasingMode.EaseOut };
                Storyboard swivelHide = new Storyboard();
                ItemsControl itemControl = e.ItemsControl;

                foreach (object item in itemControl.Items)
                {
                    UIElement uiElm = itemControl.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
                    if (uiElm == null) continue;
                    Border uiElmPlaneProjInner = VisualTreeHelper.GetChild(uiElm, 0) as Border;
                    if (uiElmPlaneProjInner == null) continue;

                    // Each tile rotates from 0 to 90 degrees over 125 ms, turning edge-on before
                    // the view closes.
                    DoubleAnimationUsingKeyFrames rotateOutAnim = new DoubleAnimationUsingKeyFrames();
                    EasingDoubleKeyFrame rotateStartKeyFrame = new EasingDoubleKeyFrame();
                    rotateStartKeyFrame.KeyTime = TimeSpan.FromMilliseconds(0);
                    rotateStartKeyFrame.Value = 0;
                    rotateStartKeyFrame.EasingFunction = easingFunc;

                    EasingDoubleKeyFrame rotateStopKeyFrame = new EasingDoubleKeyFrame();
                    rotateStopKeyFrame.KeyTime = TimeSpan.FromMilliseconds(125);
                    rotateStopKeyFrame.Value = 90;
                    rotateStopKeyFrame.EasingFunction = easingFunc;

                    rotateOutAnim.KeyFrames.Add(rotateStartKeyFrame);
                    rotateOutAnim.KeyFrames.Add(rotateStopKeyFrame);

                    Storyboard.SetTargetProperty(rotateOutAnim, new PropertyPath(PlaneProjection.RotationXProperty));
                    Storyboard.SetTarget(rotateOutAnim, uiElmPlaneProjInner.Projection);

                    swivelHide.Children.Add(rotateOutAnim);
                }
                swivelHide.Completed += _swivelHide_Completed;
                swivelHide.Begin();
            });
        }

        void _swivelHide_Completed(object sender, EventArgs e)
        {
            // Runs once the hide storyboard finishes and performs the close that the closing
            // handler cancelled.
            lls_CityList.CloseGroupView();
        }

        /// <summary>
        /// Shows the given hint and spins the progress bar; HideLoading reverses both.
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
