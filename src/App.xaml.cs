/*
 * Acts as the application root for a phone client: it keeps app-wide state in static members, runs
 * the lifecycle handlers, and uploads usage-tracking records in batches. State that must outlive
 * the process goes in IsolatedStorageSettings. Other state lives in the in-memory MemoryCache,
 * where each key repeats the same add-or-replace setter and a getter that returns a default.
 * Launching and Activated start location lookup, network probing, the tracking thread and the
 * account-change handler; Deactivated and Closing stop location, unhook that handler and save
 * settings. Failed server calls are retried on the current page's dispatcher.
 */
using System;
using System.Net;
using Lantero.Mobile.WindowsPhone;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Lantero.Mobile.WindowsPhone.WPLib;
using System.Device.Location;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib.Task;

using System.Collections.Generic;
using Microsoft.Phone.Info;
using Lantero.Mobile.WindowsPhone.Page;
using System.Windows.Controls;
using Lantero.Mobile.WindowsPhone.ViewModel;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Tasks;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using static Lantero.Mobile.WindowsPhone.Extensions;

namespace Lantero.Mobile.WindowsPhone
{
    public partial class App : Application
    {
        internal const int ScrollOffset = 5;

        /// <summary>
        /// Bit values tested against CurUser.FeedFlag. Each is a distinct power of two, so they
        /// combine: a FeedFlag of 5 has both the SinaFlag bit (1) and the TengXunFlag bit (4) set.
        /// </summary>
        internal const int SinaFlag = 1;

        internal const int KaiXinFlag = 2;

        internal const int TengXunFlag = 4;

        /// <summary>
        /// Shown when NetworkInterface.GetIsNetworkAvailable reports no network, both at launch and
        /// on an activation where the instance was not preserved.
        /// </summary>
        internal const string NoNetworkWord = "检测不到网络…请检查一下是否关闭了网络连接或正处于飞行模式中:)";

        /// <summary>
        /// Shown by GPSUnavailable when the PositionTask reports that the system location service
        /// failed.
        /// </summary>
        internal const string SysGPSUnavailableWord = "您的手机尚未开启定位服务，好食汇部分功能需要获取位置信息，为了更好地使用我们的服务，请到手机系统设置中开启手机定位：设置->定位";

        internal const string NetRetryHintWord = "超时重试";

        internal const string LocatingHintWord = "正在定位";

        /// <summary>
        /// Passed as the source value with every tracking record written by TrackEvent, TrackUrl,
        /// TrackWUrl and TrackUtm.
        /// </summary>
        internal const string Source = "App-Hub";

        /// <summary>
        /// Threshold for the Track* methods: an upload is tried only when more than this many
        /// records are stored. With 15 stored nothing happens; writing the 16th record calls
        /// TrySendTrackData.
        /// </summary>
        private const int TrackReportCount = 15;

        /// <summary>
        /// Sleep in milliseconds between passes of ProcessTrack, so stored records are offered for
        /// upload about every 15 seconds whatever their count.
        /// </summary>
        private const int TrackReportTime = 15000;
        
        /// <summary>
        /// Backing fields for the lazily created view models below. Each stays null until its
        /// property is first read, then the same instance is reused for the rest of the process.
        /// </summary>
        private static ViewModel.VMIconList _localCategoryListView = null;

        private static ViewModel.VMIconList _pairListView = null;

        private static ViewModel.VMShopList _shopListView = null;

        private static ViewModel.VMReviewList _reviewListView = null;

        private static ViewModel.VMPromoList _promoListView = null;

        private static ViewModel.VMPromoList _hotPromoListView = null;

        private static ViewModel.VMIconList _rankCategoryListView = null;

        private static ViewModel.VMIconList _localDishListView = null;

        private static ViewModel.VMCheckinList _checkinListView = null;

        private static ViewModel.VMIconList _shopTypeListView = null;

        private static ViewModel.VMIconList _hotRegionListView = null;

        private static ViewModel.VMMayorList _mayorListView = null;

        private static ViewModel.VMNotificationList _notificationListView = null;

        private static ViewModel.VMDealList _dealListView = null;

        private static ViewModel.VMCouponList _couponListView = null;

        private static ViewModel.VMOrderList _orderListView = null;

        private static ViewModel.VMDealInfoList _dealInfoListView = null;

        /// <summary>
        /// Backing fields for curLat, curLng, curAccu and curAddress. They live only in memory and
        /// are separate from CurLocation, which is kept in MemoryCache.
        /// </summary>
        private static double _lat;

        private static double _lng;

        private static double _accu;

        private static string _address;

        /// <summary>
        /// Filled by the OnNetworkChange callback from the interface that resolved the API host;
        /// NetworkType and HostIP read them.
        /// </summary>
        private static string _netType;

        private static string _subNetType;

        private static string _hostIP;

        /// <summary>
        /// Caches for CurCity and CurUser. Null means not yet loaded, and the getters then load
        /// from IsolatedStorageSettings on demand.
        /// </summary>
        private static City _curCity;

        private static UserProfile _curUser;

        private static DealList _dealList;

        /// <summary>
        /// Non-null while a location request runs. StartLocating creates one only when this is
        /// null; GPSUnavailable, StopLocating and Application_Deactivated cancel it and set it back
        /// to null.
        /// </summary>
        private static PositionTask pTask;

        /// <summary>
        /// Non-null from the moment a tracking batch is sent until TrackTaskFinished clears it.
        /// TrySendTrackData uses it as its test that no upload is already in flight.
        /// </summary>
        private static APITrackTask tTask;

        /// <summary>
        /// The latest favourite-shop request. RetryFavShop and UpdateFavShopList check this field's
        /// isCancled flag, not the sender's.
        /// </summary>
        private static APIFavoriteShopTask favShopTask;

        /// <summary>
        /// Newest record ID of the batch being uploaded, written through the out parameter of
        /// TrackHelper.GetAllData. TrackTaskFinished passes it to TrackHelper.DelData.
        /// </summary>
        private static int lastTrackID;

        /// <summary>
        /// Background loop running ProcessTrack. It is started by Launching, or by an Activated
        /// where the instance was not preserved. Calling Start twice on the same Thread object
        /// would throw ThreadStateException.
        /// </summary>
        private static Thread TrackService = new Thread(new ThreadStart(ProcessTrack));

        /// <summary>
        /// Guards the check-and-create step in TrySendTrackData, which is reached both from the
        /// dispatcher callback in ProcessTrack and directly from the Track* methods.
        /// </summary>
        private static object trackLock = new object();

        public static bool IsDebug;

        /// <summary>
        /// Page whose Dispatcher is used by ProcessTrack and the retry handlers. RetryTrack,
        /// RetryLocationTask and RetryFavShop block, polling, until it is non-null.
        /// </summary>
        public static Page.DPPageBase curPage;

        public static string SessionID;

        /// <summary>
        /// Raised by NotifyLocationChanged after the server returns a location; the event args
        /// carry that Location in msg.
        /// </summary>
        public static EventHandler<objEventArgs> onLocationChanged;

        /// <summary>
        /// Raised by the CurUser setter only when the user actually changes. AccountChanged is
        /// attached in Launching and Activated and detached in Deactivated and Closing, so one
        /// subscription is active between those pairs.
        /// </summary>
        public static EventHandler<objEventArgs> onAccountChanged;

        public static bool IsPreserved;

        /// <summary>
        /// Process-memory store behind most properties below. It starts empty in every new process,
        /// unlike IsolatedStorageSettings.
        /// </summary>
        public static CacheService<string, object> MemoryCache = new CacheService<string, object>();

        /// <summary>
        /// Stored user consent for location, persisted across runs. It reads false until Launching
        /// has asked the first time; the setter saves immediately.
        /// </summary>
        public static bool IsGPSAvailable
        {
            get
            {
                if (IsolatedStorageSettings.ApplicationSettings.Contains("IsGPSAvailable") && ((bool)IsolatedStorageSettings.ApplicationSettings["IsGPSAvailable"]))
                    return true;
                else
                    return false;
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["IsGPSAvailable"] = value;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        /// <summary>
        /// In-memory flag for whether the system location service worked. It reads true when never
        /// set, and only GPSUnavailable sets it false, so it starts as true again in a new process.
        /// </summary>
        public static bool IsSysGPSAvailable
        {
            get
            {
                if (MemoryCache.ContainsKey("IsSysGPSAvailable"))
                {
                    return (bool)MemoryCache["IsSysGPSAvailable"];
                }
                else
                {
                    return true;
                }
            }
            private set
            {
                if (MemoryCache.ContainsKey("IsSysGPSAvailable"))
                {
                    MemoryCache["IsSysGPSAvailable"] = value;
                }
                else
                {
                    MemoryCache.Add("IsSysGPSAvailable", value);
                }
            }
        }

        public static string HostIP
        {
            get
            {
                // Before OnNetworkChange has resolved the host, or when no endpoint came back,
                // this yields an empty string rather than null.
                if (string.IsNullOrEmpty(_hostIP))
                {
                    return string.Empty;
                }

                return _hostIP;
            }
        }

        public static string NetworkType
        {
            get
            {
                string netType;
                // Both parts must be known; until OnNetworkChange fills them, the result is the
                // literal "unknown".
                if (string.IsNullOrEmpty(_netType) || string.IsNullOrEmpty(_subNetType))
                {
                    return "unknown";
                }

                // Traced: "MobileBroadbandGsm" with subtype S gives "mobile(S)"; "Wireless80211"
                // returns the subtype alone; any other pair, such as "Ethernet" and "Unknown",
                // gives "unknown(Ethernet:Unknown)".
                switch (_netType)
                {
                    case "MobileBroadbandGsm":
                        netType = string.Format("mobile({0})", _subNetType);
                        break;
                    case "Wireless80211":
                        netType = _subNetType;
                        break;
                    default:
                        netType = string.Format("unknown({0}:{1})", _netType,_subNetType);
                        break;
                }

                return netType;
            }
        }

        public static double curLat
        {
            get
            {
                return _lat;
            }
            set
            {
                _lat = value;
            }
        }

        public static double curLng
        {
            get
            {
                return _lng;
            }
            set
            {
                _lng = value;
            }
        }

        public static double curAccu
        {
            get
            {
                return _accu;
            }
            set
            {
                _accu = value;
            }
        }

        public static string curAddress
        {
            set
            {
                _address = value;
            }
            get
            {
                return _address;
            }
        }


        /// <summary>
        /// Each MemoryCache-backed property has this shape. The setter adds the key the first time
        /// and replaces the value afterwards, so setting twice never raises a duplicate-key error.
        /// When nothing is stored, this getter returns a fresh Discount with Price 0 rather than
        /// null; that object is not cached.
        /// </summary>
        public static Discount curDiscount
        {
            set
            {
                if (!MemoryCache.ContainsKey("curDiscount"))
                {
                    MemoryCache.Add("curDiscount", value);
                }
                else
                {
                    MemoryCache["curDiscount"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("curDiscount"))
                {
                    return new Discount { Title = "不使用优惠", Price = 0 };
                }
                else
                {
                    return (Discount)MemoryCache["curDiscount"];
                }
            }
        }

        /// <summary>
        /// Returns null until set, so callers must check before use; the value lasts only as long
        /// as the process.
        /// </summary>
        public static PaymentInfo curPaymentInfo
        {
            set
            {
                if (!MemoryCache.ContainsKey("curPaymentInfo"))
                {
                    MemoryCache.Add("curPaymentInfo", value);
                }
                else
                {
                    MemoryCache["curPaymentInfo"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("curPaymentInfo"))
                {
                    return null;
                }
                else
                {
                    return (PaymentInfo)MemoryCache["curPaymentInfo"];
                }
            }
        }

        public static Promo curPromo
        {
            set
            {
                if (!MemoryCache.ContainsKey("curPromo"))
                {
                    MemoryCache.Add("curPromo", value);
                }
                else
                {
                    MemoryCache["curPromo"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("curPromo"))
                {
                    return null;
                }
                else
                {
                    return (Promo)MemoryCache["curPromo"];
                }
            }
        }


        /// <summary>
        /// Null until assigned; like the other cur* entries, it lives only in MemoryCache and is
        /// gone after the process restarts.
        /// </summary>
        public static Shop curShop
        {
            set
            {
                if (!MemoryCache.ContainsKey("curShop"))
                {
                    MemoryCache.Add("curShop", value);
                }
                else
                {
                    MemoryCache["curShop"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("curShop"))
                {
                    return null;
                }
                else
                {
                    return (Shop)MemoryCache["curShop"];
                }
            }
        }


        /// <summary>
        /// Null until assigned; the getter casts to PairNode, so storing another type makes the
        /// read throw InvalidCastException.
        /// </summary>
        public static PairNode DeliveryArea
        {
            set
            {
                if (!MemoryCache.ContainsKey("DeliveryArea"))
                {
                    MemoryCache.Add("DeliveryArea", value);
                }
                else
                {
                    MemoryCache["DeliveryArea"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("DeliveryArea"))
                {
                    return null;
                }
                else
                {
                    return (PairNode)MemoryCache["DeliveryArea"];
                }
            }
        }

        public static Delivery curDelivery
        {
            set
            {
                if (!MemoryCache.ContainsKey("curDelivery"))
                {
                    MemoryCache.Add("curDelivery", value);
                }
                else
                {
                    MemoryCache["curDelivery"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("curDelivery"))
                {
                    return null;
                }
                else
                {
                    return (Delivery)MemoryCache["curDelivery"];
                }
            }
        }

        /// <summary>
        /// Created on the first read with the CurCity ID current at that moment, so later changes
        /// to CurCity do not replace this instance. CurCity must be non-null on that first read.
        /// </summary>
        public static VMIconList LocalCategoryListView 
        {
            get
            {
                if (_localCategoryListView == null)
                    _localCategoryListView = new VMIconList("local", App.CurCity.ID);
                return _localCategoryListView;
            }
        }
        public static VMIconList ShopTypeListView 
        {
            get
            {
                if (_shopTypeListView == null)
                    _shopTypeListView = new VMIconList("shopType", App.CurCity.ID);
                return _shopTypeListView;
            }
        }

        public static VMIconList HotRegionListView 
        {
            get
            {
                if (_hotRegionListView == null)
                    _hotRegionListView = new VMIconList("hotRegion", App.CurCity.ID);
                return _hotRegionListView;
            }
        }

        public static VMIconList LocalDishListView 
        {
            get
            {
                if (_localDishListView == null)
                    _localDishListView = new VMIconList("localDish", App.CurCity.ID);
                return _localDishListView;
            }
        }
        
        public static VMIconList PairListView 
        {
            get
            {
                if (_pairListView == null)
                    _pairListView = new VMIconList("promocategory", App.CurCity.ID);
                return _pairListView;
            }
        }


        public static VMIconList RankCategoryListView 
	    {
		    get
		    { 
                if (_rankCategoryListView == null)
                    _rankCategoryListView = new VMIconList("rankcategory", App.CurCity.ID);
                return _rankCategoryListView; 
            }
        }

        /// <summary>
        /// Unlike the icon lists, this view model and those below it take no city and are built
        /// with their parameterless constructors.
        /// </summary>
        public static VMShopList ShopListView
        {
            get 
            {
                if (_shopListView == null) 
                    _shopListView = new VMShopList();
                return _shopListView;
            }
        }


        public static VMMayorList MayorListView
        {
            get
            {
                if (_mayorListView == null)
                    _mayorListView = new VMMayorList();
                return _mayorListView;
            }
        }

        public static VMNotificationList NotificationListView
        {
            get
            {
                if (_notificationListView == null)
                    _notificationListView = new VMNotificationList();
                return _notificationListView;
            }
        }

        public static VMReviewList ReviewListView
        {
            get
            {
                if (_reviewListView == null)
                    _reviewListView = new VMReviewList();
                return _reviewListView;
            }
        }

        public static VMCheckinList CheckinListView
        {
            get
            {
                if (_checkinListView == null)
                    _checkinListView = new VMCheckinList();
                return _checkinListView;
            }
        }

        /// <summary>
        /// Same lazy pattern as the icon lists; the hot and plain promo views differ only in the
        /// list name passed with the city ID.
        /// </summary>
        public static VMPromoList HotPromoListView
        {
            get 
            {
                if (_hotPromoListView == null)
                    _hotPromoListView = new VMPromoList("hotpromolist",App.CurCity.ID);
                return _hotPromoListView;
            }
        }

        public static VMPromoList PromoListView
        {
            get
            {
                if (_promoListView == null)
                    _promoListView = new VMPromoList("promolist", App.CurCity.ID);
                return _promoListView;
            }
        }

        /// <summary>
        /// The empty List returned when nothing is cached is not stored, so items added to it are
        /// lost. Assign the list through the setter to keep it.
        /// </summary>
        public static List<Deal> DealList
        {
            set 
            {
                if (!MemoryCache.ContainsKey("DealList"))
                {
                    MemoryCache.Add("DealList", value);
                }
                else 
                {
                    MemoryCache["DealList"] = value;
                }
            }
            get 
            {
                if (!MemoryCache.ContainsKey("DealList"))
                {
                    return new List<Deal>();
                }
                else 
                {
                    return (List<Deal>)MemoryCache["DealList"];
                }
            }
        }


        public static VMDealList DealListView
        {
            get
            {
                if (_dealListView == null)
                    _dealListView = new VMDealList();
                return _dealListView;
            }
        }

        /// <summary>
        /// Backing field for DealItem; the single VMDealItem is created on the first read and then
        /// reused.
        /// </summary>
        private static VMDealItem _dealItem = null;
        public static VMDealItem DealItem
        {
            get
            {
                if (_dealItem == null)
                    _dealItem = new VMDealItem();
                return _dealItem;
            }
        }

        public static VMCouponList CouponListView
        {
            get
            {
                if (_couponListView == null)
                    _couponListView = new VMCouponList();
                return _couponListView;
            }
        }

        public static VMOrderList OrderListView
        {
            get
            {
                if (_orderListView == null)
                    _orderListView = new VMOrderList();
                return _orderListView;
            }
        }

        public static VMDealInfoList DealInfoList
        {
            get
            {
                if (_dealInfoListView == null)
                    _dealInfoListView = new VMDealInfoList();
                return _dealInfoListView;
            }
        }

        /// <summary>
        /// Set first from the raw fix in UpdateLocation, then replaced by the server's Location in
        /// NotifyLocationChanged; null until the first fix. The Track* methods handle null here by
        /// using city ID 0.
        /// </summary>
        public static Location CurLocation 
        {
            set
            {
                if (!MemoryCache.ContainsKey("CurLocation"))
                {
                    MemoryCache.Add("CurLocation", value);
                }
                else
                {
                    MemoryCache["CurLocation"] = value;
                }
            }
            get 
            {
                if (!MemoryCache.ContainsKey("CurLocation"))
                {
                    return null;
                }
                else 
                {
                    return (Location)MemoryCache["CurLocation"];
                }
            }
        }

        /// <summary>
        /// Stored under the MemoryCache key "DisableFedd"; reads 0 when never set.
        /// </summary>
        public static int DisableFeed 
        {
            set 
            {
                if (!MemoryCache.ContainsKey("DisableFedd"))
                {
                    MemoryCache.Add("DisableFedd", value);
                }
                else
                {
                    MemoryCache["DisableFedd"] = value;
                }
            }
            get 
            {
                if (!MemoryCache.ContainsKey("DisableFedd"))
                {
                    return 0;
                }
                else 
                {
                    return (int)MemoryCache["DisableFedd"];
                }
            }
        }

        /// <summary>
        /// Unlike the other cached getters, this one stores a default Config on the first read.
        /// Later reads therefore return that same instance, and changes made to it last for the
        /// process.
        /// </summary>
        public static Mobile.WindowsPhone.WPLib.Entity.Config Config
        {
            get 
            {
                if (!MemoryCache.ContainsKey("Config"))
                {
                    MemoryCache.Add("Config", new Mobile.WindowsPhone.WPLib.Entity.Config());
                }
                return (Mobile.WindowsPhone.WPLib.Entity.Config)MemoryCache["Config"];
            }
            set 
            {
                if (!MemoryCache.ContainsKey("Config"))
                {
                    MemoryCache.Add("Config", value);
                }
                else 
                {
                    MemoryCache["Config"] = value;
                }
            }
        }

        /// <summary>
        /// Logged in means a serialized user is present in settings. This check neither loads nor
        /// parses CurUser.
        /// </summary>
        public static bool IsUserLogin
        {
            get 
            {
                return IsolatedStorageSettings.ApplicationSettings.Contains("CurUser");
            }
        }

        /// <summary>
        /// Builds an AssemblyName from GetCallingAssembly, so it reports the version of the
        /// assembly whose method called this getter.
        /// </summary>
        public static Version ClientVersion
        {
            get
            {
                AssemblyName assy = new AssemblyName(System.Reflection.Assembly.GetCallingAssembly().FullName);
                return assy.Version;
            }
        }

        /// <summary>
        /// The first read stores true and saves, so the default is to show; the setter persists
        /// each change at once. IsShowUpdate, TengXunWeiboFlag and SinaWeiboFlag follow the same
        /// pattern.
        /// </summary>
        public static bool IsShowAnnounce
        {
            get
            {
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("IsShowAnnounce"))
                {
                    IsolatedStorageSettings.ApplicationSettings["IsShowAnnounce"] = true;
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                return (bool)IsolatedStorageSettings.ApplicationSettings["IsShowAnnounce"];
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["IsShowAnnounce"] = value;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        public static bool IsShowUpdate
        {
            get
            {
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("IsShowUpdate"))
                {
                    IsolatedStorageSettings.ApplicationSettings["IsShowUpdate"] = true;
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                return (bool)IsolatedStorageSettings.ApplicationSettings["IsShowUpdate"];
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["IsShowUpdate"] = value;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        /// <summary>
        /// Defaults to an empty string, stored and saved on the first read; AccountChanged resets
        /// it to empty on logout.
        /// </summary>
        public static string PhoneNumber
        {
            get
            {
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("PhoneNumber"))
                {
                    IsolatedStorageSettings.ApplicationSettings["PhoneNumber"] = "";
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                return (string)IsolatedStorageSettings.ApplicationSettings["PhoneNumber"];
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["PhoneNumber"] = value;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        /// <summary>
        /// Parses the stored JSON only once per process. If parsing throws, a placeholder city with
        /// ID 0 is used instead. If no setting exists, the result stays null, so callers that read
        /// CurCity.ID need a city to have been set first.
        /// </summary>
        public static City CurCity
        {
            get
            {
                if (_curCity == null && IsolatedStorageSettings.ApplicationSettings.Contains("CurCity"))
                {
                    string cityJson = IsolatedStorageSettings.ApplicationSettings["CurCity"] as string;
                    try
                    {
                        _curCity = City.FromJson(cityJson);
                    }
                    catch
                    {
                        _curCity = new City { ID = 0, Name = "选择城市" };
                    }
                }
                return _curCity;
            }
            // value must not be null, because ToString is called on it. The setting is written
            // without Save; Application_Deactivated and Application_Closing save all settings.
            set
            {
                _curCity = value;
                IsolatedStorageSettings.ApplicationSettings["CurCity"] = _curCity.ToString();
            }
        }

        /// <summary>
        /// Loads from settings on the first read. Unlike CurCity there is no try/catch, so a parse
        /// exception reaches the caller. Returns null when no user is stored.
        /// </summary>
        public static UserProfile CurUser
        {
            get
            {
                if (_curUser == null && IsolatedStorageSettings.ApplicationSettings.Contains("CurUser"))
                {
                    string userJson = IsolatedStorageSettings.ApplicationSettings["CurUser"] as string;
                    _curUser = UserProfile.FromJson(userJson);
                }
                return _curUser;
            }
            // Null logs out by removing the setting, which also makes IsUserLogin false; any other
            // value is stored as its ToString. accountChanged is computed before _curUser is
            // overwritten, so it compares against the previous user, and the event fires after the
            // new value is in place. Setting null while already logged out gives accountChanged
            // false, so no event fires.
            set
            {
                bool accountChanged;
                if (value == null)
                {
                    accountChanged = _curUser != null;
                    IsolatedStorageSettings.ApplicationSettings.Remove("CurUser");
                }
                else 
                {
                    accountChanged = !value.Equals(_curUser);
                    IsolatedStorageSettings.ApplicationSettings["CurUser"] = value.ToString();
                }
                _curUser = value;
                if (accountChanged && onAccountChanged != null)
                {
                    onAccountChanged(Instance, new objEventArgs(value));
                }
            }
        }

        public static bool TengXunWeiboFlag
        {
            get
            {
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("TengXunWeiboFlag"))
                {
                    IsolatedStorageSettings.ApplicationSettings["TengXunWeiboFlag"] = true;
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                return (bool)IsolatedStorageSettings.ApplicationSettings["TengXunWeiboFlag"];
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["TengXunWeiboFlag"] = value;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        public static bool SinaWeiboFlag
        {
            get
            {
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("SinaWeiboFlag"))
                {
                    IsolatedStorageSettings.ApplicationSettings["SinaWeiboFlag"] = true;
                    IsolatedStorageSettings.ApplicationSettings.Save();
                }
                return (bool)IsolatedStorageSettings.ApplicationSettings["SinaWeiboFlag"];
            }
            set
            {
                IsolatedStorageSettings.ApplicationSettings["SinaWeiboFlag"] = value;
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
        }

        /// <summary>
        /// Same add-or-replace pattern. The empty List handed back when nothing is cached is
        /// detached from the cache, so adding to it stores nothing.
        /// </summary>
        public static List<Shop> ShopList 
        {
            set
            {
                if (!MemoryCache.ContainsKey("ShopList"))
                {
                    MemoryCache.Add("ShopList", value);
                }
                else
                {
                    MemoryCache["ShopList"] = value;
                }
            }
            get 
            {
                if (!MemoryCache.ContainsKey("ShopList"))
                {
                    return new List<Shop>();
                }
                else 
                {
                    return (List<Shop>)MemoryCache["ShopList"];
                }
            }
        }

        public static List<Mayor> MayorList
        {
            set
            {
                if (!MemoryCache.ContainsKey("MayorList"))
                {
                    MemoryCache.Add("MayorList", value);
                }
                else
                {
                    MemoryCache["MayorList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("MayorList"))
                {
                    return new List<Mayor>();
                }
                else
                {
                    return (List<Mayor>)MemoryCache["MayorList"];
                }
            }
        }

        public static List<Notification> NotificationList
        {
            set
            {
                if (!MemoryCache.ContainsKey("NotificationList"))
                {
                    MemoryCache.Add("NotificationList", value);
                }
                else
                {
                    MemoryCache["NotificationList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("NotificationList"))
                {
                    return new List<Notification>();
                }
                else
                {
                    return (List<Notification>)MemoryCache["NotificationList"];
                }
            }
        }

        public static List<Promo> PromoList
        {
            set
            {
                if (!MemoryCache.ContainsKey("PromoList"))
                {
                    MemoryCache.Add("PromoList", value);
                }
                else
                {
                    MemoryCache["PromoList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("PromoList"))
                {
                    return new List<Promo>();
                }
                else
                {
                    return (List<Promo>)MemoryCache["PromoList"];
                }
            }
        }

        public static List<Pair> PromoCategory
        {
            set
            {
                if (!MemoryCache.ContainsKey("PromoCategory"))
                {
                    MemoryCache.Add("PromoCategory", value);
                }
                else
                {
                    MemoryCache["PromoCategory"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("PromoCategory"))
                {
                    return new List<Pair>();
                }
                else
                {
                    return (List<Pair>)MemoryCache["PromoCategory"];
                }
            }
        }

        public static List<PublicGroup<string,Pair>> RankCategory
        {
            set
            {
                if (!MemoryCache.ContainsKey("RankCategory"))
                {
                    MemoryCache.Add("RankCategory", value);
                }
                else
                {
                    MemoryCache["RankCategory"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("RankCategory"))
                {
                    return new List<PublicGroup<string, Pair>>();
                }
                else
                {
                    return (List<PublicGroup<string, Pair>>)MemoryCache["RankCategory"];
                }
            }
        }

        /// <summary>
        /// Plain int entry in the cache; reads 0 when never assigned.
        /// </summary>
        public static int RankCategoryCity
        {
            set
            {
                if (!MemoryCache.ContainsKey("RankCategoryCity"))
                {
                    MemoryCache.Add("RankCategoryCity", value);
                }
                else
                {
                    MemoryCache["RankCategoryCity"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("RankCategoryCity"))
                {
                    return 0;
                }
                else
                {
                    return (int)MemoryCache["RankCategoryCity"];
                }
            }
        }

        public static List<Region> HotRegionList
        {
            set
            {
                if (!MemoryCache.ContainsKey("HotRegionList"))
                {
                    MemoryCache.Add("HotRegionList", value);
                }
                else
                {
                    MemoryCache["HotRegionList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("HotRegionList"))
                {
                    return new List<Region>();
                }
                else
                {
                    return (List<Region>)MemoryCache["HotRegionList"];
                }
            }
        }
        public static List<Region> RegionList
        {
            set
            {
                if (!MemoryCache.ContainsKey("RegionList"))
                {
                    MemoryCache.Add("RegionList", value);
                }
                else
                {
                    MemoryCache["RegionList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("RegionList"))
                {
                    return new List<Region>();
                }
                else
                {
                    return (List<Region>)MemoryCache["RegionList"];
                }
            }
        }
        public static List<Category> CategoryList
        {
            set
            {
                if (!MemoryCache.ContainsKey("CategoryList"))
                {
                    MemoryCache.Add("CategoryList", value);
                }
                else
                {
                    MemoryCache["CategoryList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("CategoryList"))
                {
                    return new List<Category>();
                }
                else
                {
                    return (List<Category>)MemoryCache["CategoryList"];
                }
            }
        }

        public static List<LocalDish> LocalDishList
        {
            set
            {
                if (!MemoryCache.ContainsKey("LocalDishList"))
                {
                    MemoryCache.Add("LocalDishList", value);
                }
                else
                {
                    MemoryCache["LocalDishList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("LocalDishList"))
                {
                    return new List<LocalDish>();
                }
                else
                {
                    return (List<LocalDish>)MemoryCache["LocalDishList"];
                }
            }
        }

        /// <summary>
        /// When nothing is cached, a new DishList is returned each time without being stored;
        /// DishInfoList, ShopPhotoList and UserPhotoList behave the same with ShopPhotoList.
        /// </summary>
        public static DishList DishList
        {
            set
            {
                if (!MemoryCache.ContainsKey("DishList"))
                {
                    MemoryCache.Add("DishList", value);
                }
                else
                {
                    MemoryCache["DishList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("DishList"))
                {
                    return new DishList();
                }
                else
                {
                    return (DishList)MemoryCache["DishList"];
                }
            }
        }

        public static ShopPhotoList DishInfoList
        {
            set
            {
                if (!MemoryCache.ContainsKey("DishInfoList"))
                {
                    MemoryCache.Add("DishInfoList", value);
                }
                else
                {
                    MemoryCache["DishInfoList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("DishInfoList"))
                {
                    return new ShopPhotoList();
                }
                else
                {
                    return (ShopPhotoList)MemoryCache["DishInfoList"];
                }
            }
        }

        public static ShopPhotoList ShopPhotoList
        {
            set
            {
                if (!MemoryCache.ContainsKey("ShopPhotoList"))
                {
                    MemoryCache.Add("ShopPhotoList", value);
                }
                else
                {
                    MemoryCache["ShopPhotoList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("ShopPhotoList"))
                {
                    return new ShopPhotoList();
                }
                else
                {
                    return (ShopPhotoList)MemoryCache["ShopPhotoList"];
                }
            }
        }

        public static ShopPhotoList UserPhotoList
        {
            set
            {
                if (!MemoryCache.ContainsKey("UserPhotoList"))
                {
                    MemoryCache.Add("UserPhotoList", value);
                }
                else
                {
                    MemoryCache["UserPhotoList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("UserPhotoList"))
                {
                    return new ShopPhotoList();
                }
                else
                {
                    return (ShopPhotoList)MemoryCache["UserPhotoList"];
                }
            }
        }

        public static List<string> ImageList
        {
            set
            {
                if (!MemoryCache.ContainsKey("ImageList"))
                {
                    MemoryCache.Add("ImageList", value);
                }
                else
                {
                    MemoryCache["ImageList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("ImageList"))
                {
                    return new List<string>();
                }
                else
                {
                    return (List<string>)MemoryCache["ImageList"];
                }
            }
        }
        /// <summary>
        /// Plain static fields rather than cache entries; they keep their last assigned value for
        /// the process.
        /// </summary>
        public static PhotoResult photoResult;

        public static ShopPhoto curShopPhoto;

        /// <summary>
        /// A stored null also reads as an empty FavoriteShopList. UnLogin assigns null, and later
        /// reads still get an empty list rather than null.
        /// </summary>
        public static FavoriteShopList FavShopList 
        {
            set
            {
                if (!MemoryCache.ContainsKey("FavShopList"))
                {
                    MemoryCache.Add("FavShopList", value);
                }
                else
                {
                    MemoryCache["FavShopList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("FavShopList"))
                {
                    return new FavoriteShopList();
                }
                else
                {
                    FavoriteShopList result = (FavoriteShopList)MemoryCache["FavShopList"];
                    return result == null ? new FavoriteShopList() : result;
                }
            }
        }

        public static List<City> CityList 
        {
            set
            {
                if (!MemoryCache.ContainsKey("CityList"))
                {
                    MemoryCache.Add("CityList", value);
                }
                else
                {
                    MemoryCache["CityList"] = value;
                }
            }
            get 
            {
                if (!MemoryCache.ContainsKey("CityList"))
                {
                    return new List<City>();
                }
                else 
                {
                    // Uses as rather than a cast, so a stored value of another type reads as null
                    // instead of throwing.
                    return MemoryCache["CityList"] as List<City>;
                }
            }
        }
        
        public static Deal curDeal 
        {
            set
            {
                if (!MemoryCache.ContainsKey("curDeal"))
                {
                    MemoryCache.Add("curDeal", value);
                }
                else
                {
                    MemoryCache["curDeal"] = value;
                }
            }
            get 
            {
                if (!MemoryCache.ContainsKey("curDeal"))
                {
                    return null;
                }
                else 
                {
                    return (Deal)MemoryCache["curDeal"];
                }
            }
        }

        public static CouponList CouponList 
        {
            set
            {
                if (!MemoryCache.ContainsKey("CouponList"))
                {
                    MemoryCache.Add("CouponList", value);
                }
                else
                {
                    MemoryCache["CouponList"] = value;
                }
            }
            get 
            {
                if (!MemoryCache.ContainsKey("CouponList"))
                {
                    return new CouponList();
                }
                else 
                {
                    // As with FavShopList and OrderList, a stored null is replaced by a new empty
                    // list on read.
                    CouponList result = (CouponList)MemoryCache["CouponList"];
                    return result == null ? new CouponList() : result;
                }
            }
        }

        public static Coupon curCoupon
        {
            set
            {
                if (!MemoryCache.ContainsKey("curCoupon"))
                {
                    MemoryCache.Add("curCoupon", value);
                }
                else
                {
                    MemoryCache["curCoupon"] = value;
                }
            }
            get 
            {
                if (!MemoryCache.ContainsKey("curCoupon"))
                {
                    return null;
                }
                else 
                {
                    return (Coupon)MemoryCache["curCoupon"];
                }
            }
        }

        public static OrderList OrderList
        {
            set
            {
                if (!MemoryCache.ContainsKey("OrderList"))
                {
                    MemoryCache.Add("OrderList", value);
                }
                else
                {
                    MemoryCache["OrderList"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("OrderList"))
                {
                    return new OrderList();
                }
                else
                {
                    OrderList result = (OrderList)MemoryCache["OrderList"];
                    return result == null ? new OrderList() : result;
                }
            }
        }

        public static Order curOrder
        {
            set
            {
                if (!MemoryCache.ContainsKey("curOrder"))
                {
                    MemoryCache.Add("curOrder", value);
                }
                else
                {
                    MemoryCache["curOrder"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("curOrder"))
                {
                    return null;
                }
                else
                {
                    return (Order)MemoryCache["curOrder"];
                }
            }
        }

        public static DealSelect curDealSelect
        {
            set
            {
                if (!MemoryCache.ContainsKey("curDealSelect"))
                {
                    MemoryCache.Add("curDealSelect", value);
                }
                else
                {
                    MemoryCache["curDealSelect"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("curDealSelect"))
                {
                    return null;
                }
                else
                {
                    return (DealSelect)MemoryCache["curDealSelect"];
                }
            }
        }

        public static SaleInfo SaleInfo
        {
            set
            {
                if (!MemoryCache.ContainsKey("SaleInfo"))
                {
                    MemoryCache.Add("SaleInfo", value);
                }
                else
                {
                    MemoryCache["SaleInfo"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("SaleInfo"))
                {
                    return new SaleInfo();
                }
                else
                {
                    return (SaleInfo)MemoryCache["SaleInfo"];
                }
            }
        }

        /// <summary>
        /// Returns null until a cart is assigned, unlike SaleInfo, which yields a new empty object.
        /// </summary>
        public static ShoppingCart ShoppingCart
        {
            set
            {
                if (!MemoryCache.ContainsKey("ShoppingCart"))
                {
                    MemoryCache.Add("ShoppingCart", value);
                }
                else
                {
                    MemoryCache["ShoppingCart"] = value;
                }
            }
            get
            {
                if (!MemoryCache.ContainsKey("ShoppingCart"))
                {
                    return null;
                }
                else
                {
                    return (ShoppingCart)MemoryCache["ShoppingCart"];
                }
            }
        }
        public App()
        {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Show graphics profiling information while debugging.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Current.Host.Settings.EnableFrameRateCounter = true;
            }

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Set after both initializers have run. The CurUser setter uses Instance as the sender
            // of onAccountChanged.
            Instance = this;
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            // Assigning the property to itself runs NetworkDAC.UserAgent's getter and then its
            // setter once at launch. Activated repeats this when the instance was not preserved.
            NetworkDAC.UserAgent = NetworkDAC.UserAgent;

            // The consent question is asked only once, because the answer is saved and later
            // launches skip the dialog. The key must exist before the cast below reads it, or the
            // settings indexer would throw.
            if (!IsolatedStorageSettings.ApplicationSettings.Contains("IsGPSAvailable"))
            {
                MessageBoxResult result= MessageBox.Show("好食汇需要使用您的位置信息，请先确定您同意我们获取您的位置", "", MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    IsolatedStorageSettings.ApplicationSettings["IsGPSAvailable"] = true;
                }
                else
                {
                    IsolatedStorageSettings.ApplicationSettings["IsGPSAvailable"] = false;
                }
                IsolatedStorageSettings.ApplicationSettings.Save();
            }
            if ((bool)IsolatedStorageSettings.ApplicationSettings["IsGPSAvailable"])
            {
                StartLocating();
            }
            // With a network, OnNetworkChange runs directly so NetworkType and HostIP get filled
            // early. Without one, they stay unknown until NetworkAddressChanged fires.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                MessageBox.Show(NoNetworkWord);
            }
            else 
            {//第一次打开，获取网络状态
                OnNetworkChange(this,null);
            }

            // A fresh GUID per launch ties together all tracking records of this run; Activated
            // creates another when the instance was not preserved.
            SessionID = Guid.NewGuid().ToString();

            // Fetching favourites needs the stored user's token, so it runs only when a user is
            // saved.
            if (IsUserLogin)
            {
                InitFavShopList();
            }
            // From here on, every change of CurUser updates the share flags through
            // AccountChanged.
            onAccountChanged += AccountChanged;
            
            NetworkChange.NetworkAddressChanged += OnNetworkChange;
            
            // Starts the endless ProcessTrack loop on its own thread.
            TrackService.Start();

            // Map service credentials come from NokiaMapHelper constants; the primary language is
            // set to "zh".
            Nokia.Maps.Services.Configuration.ApplicationId = NokiaMapHelper.NOKIAMAP_APPID;
            Nokia.Maps.Services.Configuration.AuthenticationToken = NokiaMapHelper.NOKIAMAP_TOKEN;
            Nokia.Maps.Services.Configuration.PrimaryLanguage = "zh";

            // IsDebug is reset to false on every launch, after the other startup steps.
            IsDebug = false;
        }

        /// <summary>
        /// Used both as a direct call and as the NetworkAddressChanged handler, so it is static and
        /// ignores its arguments. It resolves the API host asynchronously and keeps the first
        /// returned address plus the type and subtype of the interface that answered. When the
        /// callback gets null, no endpoints or no interface, the previous values stay.
        /// </summary>
        public static void OnNetworkChange(object sender, EventArgs e)
        {
            Uri apiurl = new Uri(NetworkService.APIurl);
            Microsoft.Phone.Net.NetworkInformation.DeviceNetworkInformation.ResolveHostNameAsync(new DnsEndPoint(apiurl.Host, 80), new Microsoft.Phone.Net.NetworkInformation.NameResolutionCallback((result) =>
            {
                if (result != null)
                {
                    if (result.IPEndPoints != null && result.IPEndPoints.Length > 0)
                    {
                        _hostIP = result.IPEndPoints[0].Address.ToString();
                    }

                    var networkInterface = result.NetworkInterface;
                    if (networkInterface != null)
                    {
                        _netType = networkInterface.InterfaceType.ToString();
                        _subNetType = networkInterface.InterfaceSubtype.ToString();
                    }
                }
            }), null);
        }

        /// <summary>
        /// Starts at most one upload at a time. Under trackLock it checks that no batch is in
        /// flight and that records exist, reads them all, and sends them silently. Returns true
        /// only when a send was started; returns false when one is already running or nothing is
        /// stored.
        /// </summary>
        protected static bool TrySendTrackData()
        {
            lock (trackLock)
            {
                if (tTask == null && TrackHelper.GetAllDataCount() != 0)
                {
                    List<string> trackdata = TrackHelper.GetAllData(out lastTrackID);
                    // Records are joined with CRLF into one body: three records A, B and C become
                    // "A\r\nB\r\nC".
                    string rawTxt = string.Join("\r\n", trackdata.ToArray());
                    tTask = new APITrackTask
                    {
                        Failed = RetryTrack,
                        retryType = RetryType.SILENCE,
                        Completed = TrackTaskFinished
                    };
                    tTask.sendTrackData(rawTxt);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Failure handler for both the first silent upload and every later retry, so it chains
        /// until a send succeeds or the task is marked cancelled. Retries use RetryType.HINT bound
        /// to the current page, unlike the silent first attempt.
        /// </summary>
        protected static void RetryTrack(object sender, objEventArgs e)
        {
            APITrackTask task = sender as APITrackTask;
            if (task.isCancled)
            {
                return;
            }

            // Blocks the thread that reported the failure, waking every 500 ms, until some page is
            // set, because the retry needs a Dispatcher.
            while (App.curPage == null)
            {
                Thread.Sleep(500);//休眠
            }
            App.curPage.Dispatcher.BeginInvoke(() =>
            {
                int trackID;
                // Reads all stored records again, so the retry also carries any records tracked
                // since the failed attempt; TrackTaskFinished then deletes up to the newest of them.
                List<string> trackdata = TrackHelper.GetAllData(out trackID);
                lastTrackID = trackID;
                string rawTxt = string.Join("\r\n", trackdata.ToArray());
                tTask = new APITrackTask
                {
                    retryType = RetryType.HINT,
                    Page = App.curPage,
                    Failed = RetryTrack,
                    Completed = TrackTaskFinished
                };
                tTask.sendTrackData(rawTxt);
            });

        }

        /// <summary>
        /// Clearing tTask lets the next send start. The delete uses the ID stored when the batch
        /// was read in TrySendTrackData or RetryTrack.
        /// </summary>
        protected static void TrackTaskFinished(object sender, objEventArgs e)
        {
            // While a failed batch is being retried, tTask stays non-null, so TrySendTrackData
            // starts no second batch in the meantime.
            tTask = null;
            TrackHelper.DelData(lastTrackID);
        }

        /// <summary>
        /// Does nothing while a request is running. After GPSUnavailable, StopLocating or
        /// Application_Deactivated has cleared pTask, a call starts a new request.
        /// </summary>
        internal void StartLocating()
        {
            if (pTask == null)
            {
                pTask = new PositionTask
                {
                    Completed = UpdateLocation,
                    Failed = GPSUnavailable
                };
                pTask.getLocation();
            }
        }

        internal void StopLocating()
        {
            if (pTask != null)
            {
                pTask.Cancle();
                pTask = null;
            }
        }

        /// <summary>
        /// Marks the system service as off for this process and drops the task, so a later
        /// StartLocating can try again. Then it shows the message about enabling location.
        /// </summary>
        protected void GPSUnavailable(object sender, objEventArgs e)
        {
            IsSysGPSAvailable = false;
            pTask.Cancle();
            pTask = null;
            MessageBox.Show(SysGPSUnavailableWord);
        }

        /// <summary>
        /// e.msg must be a GeoPosition&lt;GeoCoordinate&gt;. CurLocation is set from the raw fix at
        /// once, so readers have coordinates while the server lookup runs. Accuracy is cast to int,
        /// truncating 35.7 to 35. A failure of this first lookup goes silently to
        /// RetryLocationTask.
        /// </summary>
        protected void UpdateLocation(object sender, objEventArgs e)
        {
            GeoPosition<GeoCoordinate> position = (GeoPosition<GeoCoordinate>)e.msg;
            CurLocation = new Location
            {
                Lat = position.Location.Latitude,
                Lng = position.Location.Longitude,
                Accuracy = (int)position.Location.HorizontalAccuracy
            };
            APILocationTask lTask = new APILocationTask
            {
                Completed = NotifyLocationChanged,
                Failed = RetryLocationTask,
                retryType = RetryType.SILENCE
            };
            lTask.getLocation(position.Location.Latitude, position.Location.Longitude, (int)position.Location.HorizontalAccuracy);
        }

        /// <summary>
        /// Ignores results from cancelled tasks. Otherwise the server's Location replaces the raw
        /// fix in CurLocation and then listeners are notified.
        /// </summary>
        protected void NotifyLocationChanged(object sender, objEventArgs e)
        {
            APILocationTask task = sender as APILocationTask;
            if (task.isCancled)
            {
                return;
            }

            CurLocation = (Location)e.msg;
            if (onLocationChanged != null)
            {
                onLocationChanged(this, e);
            }
        }


        /// <summary>
        /// Retries with the coordinates UpdateLocation stored in CurLocation, which must therefore
        /// be non-null. It switches to hint-style retry on the current page, and further failures
        /// come back here.
        /// </summary>
        protected void RetryLocationTask(object sender, objEventArgs e)
        {
            APILocationTask task = sender as APILocationTask;
            if (task.isCancled)
            {
                return;
            }

            while (App.curPage == null)
            {
                Thread.Sleep(500);//休眠
            }
            App.curPage.Dispatcher.BeginInvoke(() =>
                        {
                        APILocationTask cTask = new APILocationTask
                        {
                            Completed = NotifyLocationChanged,
                            retryType = RetryType.HINT,
                            Page = App.curPage,
                            Failed = RetryLocationTask
                        };
                            cTask.getLocation(CurLocation.Lat, CurLocation.Lng, CurLocation.Accuracy); 
                        });
        }



        /// <summary>
        /// Matches exactly 11 digits starting with 1, that is "1" followed by ten digits; because
        /// of the anchors, 10- or 12-digit strings fail. A null argument makes Regex.IsMatch throw
        /// ArgumentNullException.
        /// </summary>
        public static bool IsValidCellNo(string txt)
        {
            Regex telRegex = new Regex(@"^1\d{10}$");
            return telRegex.IsMatch(txt);
        }

        /// <summary>
        /// Accepts 0, two or three more digits, a dash, then seven or eight digits, as in
        /// "010-1234567"; the same digits without the dash fail.
        /// </summary>
        public static bool IsValidTeleNo(string txt)
        {
            Regex telRegex = new Regex(@"^0\d{2,3}-\d{7,8}$");
            return telRegex.IsMatch(txt);
        }

        /// <summary>
        /// Exactly six digits, such as "100000"; any other character or length fails.
        /// </summary>
        public static bool IsValidPostCode(string txt)
        {
            Regex postCodeRegex = new Regex(@"^\d{6}$");
            return postCodeRegex.IsMatch(txt);
        }

        /// <summary>
        /// Needs word characters, optionally joined by -, + or ., before the @, then word parts
        /// joined by - or . with at least one dot; a string with no dot after the @ fails.
        /// </summary>
        public static bool IsValidEmail(string txt)
        {
            Regex emailRegex = new Regex(@"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");
            return emailRegex.IsMatch(txt);
        }

        /// <summary>
        /// Clearing CurUser first raises onAccountChanged, which resets the share flags and phone
        /// number. Next the home URL is handled, then the favourites are cleared; the FavShopList
        /// getter turns that stored null into an empty list.
        /// </summary>
        public static void UnLogin(DPPageBase page)
        {
            App.CurUser = null;
            URLHelper.Instance.HandleURL(new Uri("lantero://home"), page);
            App.FavShopList = null;
        }

        /// <summary>
        /// Needs CurUser to be non-null for its Token. At launch curPage may still be null, so the
        /// task can be created with no page.
        /// </summary>
        public static void InitFavShopList()
        {
            favShopTask = new APIFavoriteShopTask
            {
                Completed = UpdateFavShopList,
                Page = App.curPage,
                retryType = RetryType.HINT,
                Failed = RetryFavShop
            };
            favShopTask.getFavoriteShop(App.CurUser.Token);
        }

        protected static void RetryFavShop(object sender, objEventArgs e)
        {
            // Tests the favShopTask field, which refers to the failed task because only this
            // method and InitFavShopList replace it.
            if (favShopTask.isCancled)
            {
                return;
            }

            // Same blocking wait for a page as RetryTrack: a failure at launch can come before
            // any page exists.
            while (App.curPage == null)
            {
                Thread.Sleep(500);//休眠
            }
            // The login check runs on the dispatcher just before retrying, so logging out while
            // waiting ends the retry chain.
            App.curPage.Dispatcher.BeginInvoke(() =>
            {
                if (!IsUserLogin)
                {
                    return;
                }
                favShopTask = new APIFavoriteShopTask
                {
                    Completed = UpdateFavShopList,
                    Page = App.curPage,
                    retryType = RetryType.HINT,
                    Failed = RetryFavShop
                };
                favShopTask.getFavoriteShop(App.CurUser.Token);
            });
        }

        /// <summary>
        /// Checks the current favShopTask rather than the sender. When e.msg is not a
        /// FavoriteShopList, the as-cast stores null and the getter then reports an empty list.
        /// </summary>
        private static void UpdateFavShopList(object sender, objEventArgs e)
        {
            if (favShopTask.isCancled)
            {
                return;
            }
            App.FavShopList = e.msg as FavoriteShopList;
        }

        public static bool NavigateAfterLogin(Uri url, DPPageBase page)
        {
            if (url == null)
                return false;
            if (IsUserLogin)
            {
                return URLHelper.Instance.HandleURL(url, page);
            }

            string redirectUrl = String.Format("/DPLoginSignupPage.xaml?page=login&after={0}", Uri.EscapeDataString(url.OriginalString));

            return page.NavigationService.Navigate(new Uri(redirectUrl, UriKind.Relative));
        }

        /// <summary>
        /// Copies share settings from the user's FeedFlag bits. FeedFlag 5 turns both flags on, 1
        /// turns on only SinaWeiboFlag, and 2 turns on neither, since KaiXinFlag is not tested
        /// here. On logout both flags and PhoneNumber are cleared; each assignment saves settings.
        /// </summary>
        protected void AccountChanged(object sender, objEventArgs e)
        {
            if (IsUserLogin)
            {
                if ((App.CurUser.FeedFlag & SinaFlag) == SinaFlag)
                {
                    App.SinaWeiboFlag = true;
                }
                else 
                {
                    App.SinaWeiboFlag = false;
                }
                if ((App.CurUser.FeedFlag & TengXunFlag) == TengXunFlag)
                {
                    App.TengXunWeiboFlag = true;
                }
                else 
                {
                    App.TengXunWeiboFlag = false;
                }
            }
            else 
            {
                App.SinaWeiboFlag = false;
                App.TengXunWeiboFlag = false;
                App.PhoneNumber = "";
            }
        }

        /// <summary>
        /// Runs for the life of the process on its own thread. Every TrackReportTime it posts
        /// TrySendTrackData to the current page's dispatcher, so uploads start on the UI thread; a
        /// pass with no page set is skipped.
        /// </summary>
        private static void ProcessTrack()
        {
            while (true)
            {
                if (App.curPage != null)
                    App.curPage.Dispatcher.BeginInvoke(() =>
                    {
                        TrySendTrackData();//每次唤醒都尝试发送埋点数据
                    });

                Thread.Sleep(TrackReportTime);
            }
        }

        /// <summary>
        /// Records one event with the session, the chosen city and the located city; the located
        /// city is 0 when there is no location or no city in it. CurCity must be set. Once more
        /// than TrackReportCount records are stored, an upload is tried at once instead of waiting
        /// for ProcessTrack.
        /// </summary>
        public static void TrackEvent(string category, string action, string label = null, int value = 0)
        {
            int cityid = ((null == CurLocation)||(null == CurLocation.City)) ? 0 : CurLocation.City.ID;
            TrackHelper.TrackEvent(category, action, label, value, SessionID, CurCity.ID, cityid, ClientVersion, Source);
            if (TrackHelper.GetAllDataCount() > TrackReportCount)
            {
                TrySendTrackData();//批量尝试发送埋点数据
            }
        }

        /// <summary>
        /// Like TrackEvent, but also records network type, elapsed time, result tag and resolved
        /// host IP; tag defaults to "200" and elapse to 0.
        /// </summary>
        public static void TrackUrl(string url, int elapse = 0, string tag = "200")
        {
            int cityid = ((null == CurLocation) || (null == CurLocation.City)) ? 0 : CurLocation.City.ID;
            TrackHelper.TrackUrl(//字符串计算同网络时间埋点
                url, 
                SessionID, 
                CurCity.ID, 
                cityid, 
                ClientVersion, 
                Source,
                NetworkType,
                elapse,
                tag,
                HostIP);

            if (TrackHelper.GetAllDataCount() > TrackReportCount)
            {
                TrySendTrackData();//批量尝试发送埋点数据
            }
        }

        /// <summary>
        /// Same as TrackUrl except that no host IP is recorded and elapse and tag must be given.
        /// </summary>
        public static void TrackWUrl(string wurl,int elapse,string tag)
        {
            int cityid = ((null == CurLocation) || (null == CurLocation.City)) ? 0 : CurLocation.City.ID;
            TrackHelper.TrackWUrl(
                wurl, 
                SessionID, 
                CurCity.ID, 
                cityid, 
                ClientVersion, 
                Source,
                NetworkType,
                elapse,
                tag);

            if (TrackHelper.GetAllDataCount() > TrackReportCount)
            {
                TrySendTrackData();//批量尝试发送埋点数据
            }
        }

        /// <summary>
        /// Records a URL with its utm value using the same session and city fields, then applies
        /// the same batch threshold.
        /// </summary>
        public static void TrackUtm(string durl, string utm)
        {
            int cityid = ((null == CurLocation) || (null == CurLocation.City)) ? 0 : CurLocation.City.ID;

            TrackHelper.TrackUtm(durl, utm, SessionID, CurCity.ID, cityid, ClientVersion, Source);
            if (TrackHelper.GetAllDataCount() > TrackReportCount)
            {
                TrySendTrackData();//批量尝试发送埋点数据
            }
        }
        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // When the instance was not preserved, static state has been initialized anew. So the
            // user agent is reapplied, a new SessionID begins, and the new, unstarted TrackService
            // thread can be started. A preserved instance keeps its running thread and its
            // session.
            if (!e.IsApplicationInstancePreserved)
            {
                IsPreserved = true;

                NetworkDAC.UserAgent = NetworkDAC.UserAgent;

                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    MessageBox.Show(NoNetworkWord, "", MessageBoxButton.OK);
                }
                SessionID = Guid.NewGuid().ToString();
                TrackService.Start();
            }

            // Location is started again on every activation because Application_Deactivated
            // cancelled pTask; stored consent decides whether to start.
            if (IsGPSAvailable)
            {
                StartLocating();
            }
            // Paired with the removal in Application_Deactivated, so after a deactivate-and-resume
            // cycle one handler is attached again.
            onAccountChanged += AccountChanged;
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // stop locating
            if (pTask != null)
            {
                // Cancelling here lets StartLocating in Application_Activated create a fresh task.
                pTask.Cancle();
                pTask = null;
            }
            // update CurUser
            App.CurUser = App.CurUser;

            // Unhooked before the final save; Application_Activated attaches it again.
            onAccountChanged -= AccountChanged;
            // Ensure that required application state is persisted here.
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            // update CurUser
            App.CurUser = App.CurUser;

            // Mirrors the end of Application_Deactivated but does not cancel pTask.
            onAccountChanged -= AccountChanged;
            // Ensure that required application state is persisted here.
            IsolatedStorageSettings.ApplicationSettings.Save();
        }

        /// <summary>
        /// Throws QuitException. Unless a caller catches Exception, it reaches
        /// Application_UnhandledException, which shows its message and leaves it unhandled.
        /// </summary>
        public static void Quit()
        {
            throw new QuitException();
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // Shows the exception message. e.Handled is not set, so the exception stays unhandled
            // after the dialog closes.
            MessageBox.Show(e.ExceptionObject.Message);
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }
        // The root frame of the Silverlight application
        public PhoneApplicationFrame RootFrame { get; private set; }
        /// <summary>
        /// Assigned once in the constructor and read as the sender of onAccountChanged.
        /// </summary>
        public static App Instance { get; private set; }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            // CompleteInitializePhoneApplication runs on the first Navigated event, assigns
            // RootVisual and then detaches itself, so it runs only once.
            RootFrame.Navigated += CompleteInitializePhoneApplication;
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }
        #endregion

        /// <summary>
        /// Private exception type thrown only by Quit; being nested and private, it can be caught
        /// by type only inside App.
        /// </summary>
        private class QuitException : Exception
        {
            public QuitException()
            {
            }
        }
    }
}
