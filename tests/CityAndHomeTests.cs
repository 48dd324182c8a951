using System.Windows;
using System.Windows.Controls;
using Lantero.Mobile.WindowsPhone;
using Xunit;

namespace Lantero.Tests
{
    [Collection("phone")]
    public class CityAndHomeTests
    {
        private readonly PhoneFixture fx;

        public CityAndHomeTests(PhoneFixture fx)
        {
            this.fx = fx;
        }

        [Fact]
        public void SwitchingCityFromHomeStoresItAndReturnsHome()
        {
            fx.Home();
            string page = fx.Run("tap bt_City", "select lls_CityList 2");
            Assert.Contains("DPMainPage", page);
            Assert.Equal("北京站", fx.Get<Button>("bt_City").Content);
            Assert.Equal("北京", App.CurCity.Name);
            fx.Run("tap bt_City", "select lls_CityList 0");
            Assert.Equal("上海站", fx.Get<Button>("bt_City").Content);
        }
    }
}
