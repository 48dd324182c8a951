using Newtonsoft.Json;

namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    public class City
    {
        public int ID { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Bit set: 1 coupons, 2 group deals, 4 hot city, 16 nearby coupons, 32 ranking,
        /// 64 nearby dishes.
        /// </summary>
        public int Flag { get; set; }

        /// <summary>
        /// Character code of the letter the city list groups by.
        /// </summary>
        public int FirstChar { get; set; }

        public string AreaCode { get; set; }

        public static City FromJson(string json)
        {
            return JsonConvert.DeserializeObject<City>(json);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
