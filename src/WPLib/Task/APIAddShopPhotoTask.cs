/*
 * Uploads a new shop photo as multipart form data through addshopphoto. updatephoto changes an
 * uploaded photo's name, star, tag and price without sending the image again. Both calls expect a
 * SimpleMsg.
 */
using System.IO;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    public class APIAddShopPhotoTask : NetworkService
    {
        public void addShopPhoto(string token, int shopId, string name, Stream photo, string callId, int sync, int star, int tag, string price)
        {
            // A seekable photo stream is rewound and copied in whole into memory before sending.
            PostFile("addshopphoto", typeof(SimpleMsg), photo, "token", token, "shopid", shopId, "name", name, "callid", callId, "sync", sync,
                "star", star, "tag", tag, "price", price);
        }

        public void updatePhoto(int photoId, int shopId, string name, string token, int star, int tag, string price)
        {
            Post("updatephoto", typeof(SimpleMsg), "photoid", photoId, "shopid", shopId, "name", name, "token", token, "star", star, "tag", tag,
                "price", price);
        }
    }
}
