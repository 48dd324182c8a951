/*
 * Shows one dish photo with its price, star rating, upload time and uploader. Setting Photo pushes
 * each field into the visual elements through write-only private properties and keeps the shop and
 * user ids. Setting ShopName afterwards switches the label to "@" plus the shop name and hides
 * tb_text and grid_icon. Tapping the label opens the shop when ShopName is set and the uploader's
 * page otherwise, so Page must be assigned before any tap, since both routes navigate through it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;
using Lantero.Mobile.WindowsPhone.WPLib;
using Lantero.Mobile.WindowsPhone.Page;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public partial class DPDishInfo : UserControl
    {
        private ShopPhoto _photo;
        /// <summary>
        /// A positive price is shown with a currency sign, e.g. 58 becomes "￥58", and its panel is
        /// made visible; zero or a negative price collapses the panel and clears the text.
        /// </summary>
        private int Price
        {
            set
            {
                if (value > 0)
                {
                    tb_Price.Text = string.Format("￥{0}", value);
                    sp_Price.Visibility = Visibility.Visible;
                }
                else
                {
                    sp_Price.Visibility = Visibility.Collapsed;
                    tb_Price.Text = string.Empty;
                }
            }
        }
        /// <summary>
        /// The value is parsed as an absolute URI, so a relative path is not accepted here.
        /// </summary>
        private string DishImage
        {
            set
            {
                img_Dish.Source = new BitmapImage(new Uri(value, UriKind.Absolute));
            }
        }
        private string UserAvatar
        {
            set
            {
                // A null or empty avatar shows the default one.
                if (!string.IsNullOrEmpty(value))
                {
                    img_User.Source = new BitmapImage(new Uri(value, UriKind.Absolute));
                }
                else
                {
                    img_User.Source = new BitmapImage(new Uri("/Images/avatar_120.png", UriKind.Relative));
                }
            }
        }
        private string UserNick
        {
            set
            {
                tb_UserNick.Text = value;
            }
        }
        /// <summary>
        /// A count N above zero picks the bundled image starN.png from the app's component
        /// resources, e.g. 4 gives star4.png; zero or less hides the star image.
        /// </summary>
        private int DishStar
        {
            set
            {
                if (value > 0)
                {
                    img_Star.Source = new BitmapImage(new Uri(string.Format("/com.lantero.wp;component/Images/star{0}.png", value), UriKind.Relative));
                    img_Star.Visibility = Visibility.Visible;
                }
                else
                {
                    img_Star.Visibility = Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Shown as two-digit year, month and day followed by 24-hour hours and minutes.
        /// </summary>
        private DateTime AddDate
        {
            set
            {
                tb_Time.Text = value.ToString("yy-MM-dd HH:mm");
            }
        }
        /// <summary>
        /// The hosting page; both tap routes navigate through it.
        /// </summary>
        private DPPageBase _page;
        public DPPageBase Page
        {
            get { return _page; }
            set { _page = value; }
        }
        private int _userID;
        public int UserID
        {
            get { return _userID; }
            set { _userID = value; }
        }
        private int _shopID;
        public int ShopID
        {
            get { return _shopID; }
            set { _shopID = value; }
        }
        private string _shopName;
        /// <summary>
        /// Photo's setter also writes the nickname, so ShopName must be set after Photo for the "@"
        /// label to remain.
        /// </summary>
        public string ShopName
        {
            get { return _shopName; }
            set { _shopName = value; UserNick = "@" + value; tb_text.Visibility = Visibility.Collapsed; grid_icon.Visibility = Visibility.Collapsed; }
        }
        /// <summary>
        /// The value and its User must be non-null, since every field is read from them; the copied
        /// ShopID and UserID are what the tap handlers navigate with.
        /// </summary>
        public ShopPhoto Photo
        {
            get { return _photo; }
            set
            {
                _photo = value;

                DishImage = value.Url;
                Price = value.Price;
                UserAvatar = value.User.Avatar;
                UserNick = value.User.NickName;
                DishStar = value.Star;
                AddDate = value.Time;
                ShopID = value.ShopID;
                UserID = value.User.UserID;
            }
        }
        /// <summary>
        /// Builds a custom-scheme link carrying the shop id with pid fixed to 0 and lets URLHelper
        /// resolve it for the hosting page.
        /// </summary>
        private void gotoShop()
        {
            string url = "lantero://shopinfo?id={0}&pid=0";
            url = string.Format(url, ShopID);
            URLHelper.Instance.HandleURL(new Uri(url), Page); 
        }
        /// <summary>
        /// Navigates within the app to the user page with the uploader's id in the query string.
        /// </summary>
        private void gotoUser()
        {
            string url = "/DPUserPage.xaml?userid={0}";
            url = string.Format(url, UserID);
            Page.NavigationService.Navigate(new Uri(url, UriKind.Relative));
        }

        public DPDishInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A non-empty ShopName means the label names a shop, so the tap opens the shop rather than
        /// the user.
        /// </summary>
        private void tb_UserNick_Tap(object sender, GestureEventArgs e)
        {
            if (!string.IsNullOrEmpty(ShopName))
            {
                gotoShop();
            }
            else
            {
                gotoUser();
            }
        }
    }
}
