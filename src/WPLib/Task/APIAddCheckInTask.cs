/*
 * Posts a check-in to addcheckin as a plain form or, with a photo, to addphotocheckin as a
 * multipart upload, and expects a SimpleMsg back. Every argument becomes one field: null strings
 * such as tips, phone or callId are left out, while every number is sent even when it is zero.
 */
using System.IO;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIAddCheckInTask : NetworkService
    {
        public void addCheckin(int shopId, string token, double lat, double lng, int accuracy, int star, string tips, int shared, int feed, string phone, string callId, int queuing)
        {
            Post("addcheckin", typeof(SimpleMsg), "shopid", shopId, "token", token, "lat", lat, "lng", lng, "accuracy", accuracy, "star", star,
                "tips", tips, "shared", shared, "feed", feed, "phone", phone, "callid", callId, "queuing", queuing);
        }

        public void addPhotoCheckIn(int shopId, string token, double lat, double lng, int accuracy, int star, string tips, int shared, int feed, string phone, string callId, int queuing, Stream photo)
        {
            // The photo goes in a part named photo after the fields; a null stream sends only the
            // fields.
            PostFile("addphotocheckin", typeof(SimpleMsg), photo, "shopid", shopId, "token", token, "lat", lat, "lng", lng, "accuracy", accuracy,
                "star", star, "tips", tips, "shared", shared, "feed", feed, "phone", phone, "callid", callId, "queuing", queuing);
        }
    }
}
