namespace Lantero.Mobile.WindowsPhone.WPLib.Entity
{
    /// <summary>
    /// Short server message: the error of a failed request, or the text of a simple success.
    /// </summary>
    public class SimpleMsg
    {
        public string Title { get; set; }

        public string Content { get; set; }
    }
}
