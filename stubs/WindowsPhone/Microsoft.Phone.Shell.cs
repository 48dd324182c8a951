// Stand-in for the Windows Phone platform: Microsoft.Phone.Shell (application bar, lifetime service, tiles, tray).
//
// Host API: PhoneApplicationService.Current (the one App.xaml puts in ApplicationLifetimeObjects)
// with RaiseLaunching(), RaiseActivated(preserved), RaiseDeactivated(), RaiseClosing();
// PhoneInput.Click(button) presses an application-bar button or menu item; ShellTile.ActiveTiles
// (secondary tiles are kept in ShellTiles.txt in IsolatedStorageSettings.StorageFolder, as the
// Start screen keeps them from one run to the next).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        bool IsVisible { get; set; }

        IList Buttons { get; }

        IList MenuItems { get; }
    }

    public interface IApplicationBarMenuItem
    {
        bool IsEnabled { get; set; }

        string Text { get; set; }
    }

    public interface IApplicationBarIconButton : IApplicationBarMenuItem
    {
    }

    public sealed class ApplicationBar : IApplicationBar
    {
        private readonly ArrayList buttons = new ArrayList();
        private readonly ArrayList menuItems = new ArrayList();

        public ApplicationBar()
        {
            this.IsVisible = true;
            this.IsMenuEnabled = true;
            }

        public bool IsVisible { get; set; }

        public bool IsMenuEnabled { get; set; }

        public IList Buttons
        {
            get { return this.buttons; }
        }

        public IList MenuItems
        {
            get { return this.menuItems; }
        }
    }

    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem()
        {
            this.IsEnabled = true;
        }

        public ApplicationBarMenuItem(string text)
            : this()
        {
            this.Text = text;
        }

        public bool IsEnabled { get; set; }

        public string Text { get; set; }

        public event EventHandler Click;

        // Used by PhoneInput.Click; a disabled item does nothing.
        internal void RaiseClick()
        {
            if (this.IsEnabled && this.Click != null)
            {
                this.Click(this, EventArgs.Empty);
            }
        }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem, IApplicationBarIconButton
    {
        public ApplicationBarIconButton()
        {
        }

        public ApplicationBarIconButton(Uri iconUri)
        {
            this.IconUri = iconUri;
        }

        public Uri IconUri { get; set; }
    }

    public sealed class LaunchingEventArgs : EventArgs
    {
    }

    public sealed class ActivatedEventArgs : EventArgs
    {
        internal ActivatedEventArgs(bool preserved)
        {
            this.IsApplicationInstancePreserved = preserved;
        }

        public bool IsApplicationInstancePreserved { get; private set; }
    }

    public sealed class DeactivatedEventArgs : EventArgs
    {
    }

    public sealed class ClosingEventArgs : EventArgs
    {
    }

    public class PhoneApplicationService
    {
        private static PhoneApplicationService current;

        public PhoneApplicationService()
        {
            current = this;
        }

        public static PhoneApplicationService Current
        {
            get { return current; }
        }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public event EventHandler<ClosingEventArgs> Closing;

        public void RaiseLaunching()
        {
            this.Raise(this.Launching, new LaunchingEventArgs());
        }

        // preserved: the app was kept in memory while in the background (false: tombstoned, this
        // is a new process).
        public void RaiseActivated(bool preserved)
        {
            this.Raise(this.Activated, new ActivatedEventArgs(preserved));
        }

        public void RaiseDeactivated()
        {
            this.Raise(this.Deactivated, new DeactivatedEventArgs());
        }

        public void RaiseClosing()
        {
            this.Raise(this.Closing, new ClosingEventArgs());
        }

        private void Raise<T>(EventHandler<T> handler, T e)
        {
            Application.Guard(delegate
            {
                if (handler != null)
                {
                    handler(this, e);
                }
            });
        }
    }

    public abstract class ShellTileData
    {
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }

        public Uri BackBackgroundImage { get; set; }
    }

    // Tiles: the primary tile (NavigationUri "/") is always there; Create keeps a secondary tile.
    public sealed class ShellTile
    {
        private static List<ShellTile> tiles;

        private ShellTile(Uri navigationUri, ShellTileData data)
        {
            this.NavigationUri = navigationUri;
            this.Data = data;
        }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { return Tiles.ToArray(); }
        }

        public Uri NavigationUri { get; private set; }

        // The data the tile shows (last Create / Update in this run).
        public ShellTileData Data { get; private set; }

        private static string StoreFile
        {
            get { return System.IO.IsolatedStorage.IsolatedStorageSettings.StorageFolder == null ? null : Path.Combine(System.IO.IsolatedStorage.IsolatedStorageSettings.StorageFolder, "ShellTiles.txt"); }
        }

        private static List<ShellTile> Tiles
        {
            get
            {
                if (tiles == null)
                {
                    tiles = new List<ShellTile> { new ShellTile(new Uri("/", UriKind.Relative), null) };
                    if (StoreFile != null && File.Exists(StoreFile))
                    {
                        foreach (string line in File.ReadAllLines(StoreFile))
                        {
                            tiles.Add(new ShellTile(new Uri(line, UriKind.Relative), null));
                        }
                    }
                }
                return tiles;
            }
        }

        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            foreach (ShellTile t in Tiles)
            {
                if (t.NavigationUri.OriginalString == navigationUri.OriginalString)
                {
                    throw new InvalidOperationException("Tiles can only be created once for the same navigation uri.");
                }
            }
            // Here the tile is only kept and recorded; on the phone, Create also takes the user to
            // the Start screen, deactivating the app.
            tiles.Add(new ShellTile(navigationUri, initialData));
            if (StoreFile != null)
            {
                File.AppendAllLines(StoreFile, new string[] { navigationUri.OriginalString });
            }
            Microsoft.Phone.Tasks.Launchers.Record("ShellTile.Create " + navigationUri.OriginalString);
        }

        public void Update(ShellTileData data)
        {
            this.Data = data;
            Microsoft.Phone.Tasks.Launchers.Record("ShellTile.Update " + this.NavigationUri.OriginalString);
        }
    }

    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.Register("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));

        public static void SetIsVisible(DependencyObject element, bool isVisible)
        {
            element.SetValue(IsVisibleProperty, isVisible);
        }
    }
}
