/*
 * A bindable item for an icon list. It holds image, text, tag, tag image and an ID as strings.
 * Each setter raises PropertyChanged with the property's name only when the value really changes,
 * so bound controls refresh without redundant notifications.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Lantero.Mobile.WindowsPhone.ViewModel
{
    public class VMIconItem:INotifyPropertyChanged
    {
          string _iconImage;
          public string IconImage
          {
              get
              {
                  return _iconImage;
              }
              set
              {
                  // String == compares by value, so assigning equal text, or null when it is
                  // already null, raises no notification.
                  if (value != _iconImage)
                  {
                      _iconImage = value;
                      NotifyPropertyChanged("IconImage");
                  }
              }
          }

          string _text;
          public string Text
          {
              get
              {
                  return _text;
              }
              set
              {
                  if (value != _text)
                  {
                      _text = value;
                      NotifyPropertyChanged("Text");
                  }
              }
          }

          string _tag;
          public string Tag
          {
              get
              {
                  return _tag;
              }
              set
              {
                  if (value != _tag)
                  {
                      _tag = value;
                      // The name passed must match the property name exactly, or bindings on Tag
                      // will not refresh.
                      NotifyPropertyChanged("Tag");
                  }
              }
          }

          string _tagImage;
          public string TagImage
          {
              get
              {
                  return _tagImage;
              }
              set
              {
                  if (value != _tagImage)
                  {
                      _tagImage = value;
                      NotifyPropertyChanged("TagImage");
                  }
              }
          }

          public event EventHandler Click;

          string _cID;
          public string CID
          {
              get
              {
                  return _cID;
              }
              set
              {
                  if (value != _cID)
                  {
                      _cID = value;
                      NotifyPropertyChanged("CID");
                  }
              }
          }

          /// <summary>
          /// Raised by every setter through NotifyPropertyChanged; XAML bindings subscribe to it.
          /// </summary>
          public event PropertyChangedEventHandler PropertyChanged;
          // Used to notify Silverlight that a property has changed.
          private void NotifyPropertyChanged(String propertyName)
          {
              // Copying the delegate to a local before the null check means a subscriber that
              // leaves between the check and the call cannot cause a null call.
              PropertyChangedEventHandler handler = PropertyChanged;
              if (null != handler)
              {
                  handler(this, new PropertyChangedEventArgs(propertyName));
              }
          }
        
    }
}
