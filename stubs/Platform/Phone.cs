// Stand-in for the Windows Phone 7.1 parts of the platform (Microsoft.Phone.Controls and .Shell,
// System.Windows.Navigation, Microsoft.Devices with its camera, the phone's network information
// and IsolatedStorageSettings): only what the app, its XAML, the scanner and the host use.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object content)
        {
            Content = content;
        }

        public object Content { get; private set; }
    }

    /// <summary>
    /// Has no Cancel property here, unlike the phone's class, so a Navigating handler cannot stop a
    /// navigation.
    /// </summary>
    public class NavigatingCancelEventArgs : EventArgs
    {
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);
    public delegate void NavigatingCancelEventHandler(object sender, NavigatingCancelEventArgs e);
    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame _frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            _frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return _frame.Navigate(source);
        }

        public void GoBack()
        {
            _frame.GoBack();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : ContentControl
    {
        public NavigationService NavigationService { get; internal set; }

        public ApplicationBar ApplicationBar { get; set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }
    }

    /// <summary>
    /// Navigation completes later on the UI thread, as on the phone: Navigating, the page that the
    /// URI's XAML names in x:Class is created, Navigated, then the page's OnNavigatedTo.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<PhoneApplicationPage> _backStack = new Stack<PhoneApplicationPage>();

        public PhoneApplicationFrame()
        {
            Root = Root ?? this;
        }

        /// <summary>The app's first frame, the one the phone navigates to the start page.</summary>
        internal static PhoneApplicationFrame Root { get; private set; }

        public event NavigatingCancelEventHandler Navigating;
        public event NavigatedEventHandler Navigated;
        public event NavigationFailedEventHandler NavigationFailed;

        public bool CanGoBack
        {
            get { return _backStack.Count > 0; }
        }

        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() =>
            {
                Navigating?.Invoke(this, new NavigatingCancelEventArgs());
                PhoneApplicationPage page;
                try
                {
                    var xaml = XDocument.Load(Application.GetResourceStream(source).Stream);
                    var type = XamlLoader.FindType((string)xaml.Root.Attribute(XamlLoader.X + "Class"));
                    page = (PhoneApplicationPage)Activator.CreateInstance(type);
                }
                catch (Exception e)
                {
                    var failed = new NavigationFailedEventArgs();
                    NavigationFailed?.Invoke(this, failed);
                    if (failed.Handled)
                        return;
                    throw new InvalidOperationException("Navigation to " + source + " failed", e);
                }
                if (Content is PhoneApplicationPage)
                    _backStack.Push((PhoneApplicationPage)Content);
                Show(page);
            });
            return true;
        }

        public void GoBack()
        {
            Dispatcher.BeginInvoke(() =>
            {
                Navigating?.Invoke(this, new NavigatingCancelEventArgs());
                Show(_backStack.Pop());
            });
        }

        private void Show(PhoneApplicationPage page)
        {
            // The page being left gets no OnNavigatedFrom here, which the phone calls before the
            // new page is shown.
            Content = page;
            page.NavigationService = new NavigationService(this);
            var args = new NavigationEventArgs(page);
            Navigated?.Invoke(this, args);
            page.OnNavigatedTo(args);
        }
    }

    public class Panorama : ItemsControl
    {
        private int _selectedIndex;

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            internal set
            {
                _selectedIndex = value;
                // The arguments carry no added or removed items, unlike Silverlight's
                // SelectionChangedEventArgs.
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }

        public event SelectionChangedEventHandler SelectionChanged;
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
    }
}

namespace Microsoft.Phone.Shell
{
    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    /// <summary>Declared in App.xaml's ApplicationLifetimeObjects; the phone raises its events.</summary>
    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void RaiseLaunching()
        {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        internal void RaiseClosing()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
        }
    }

    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), null);
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.RegisterAttached("Opacity", typeof(double), typeof(SystemTray), null);
        public static readonly DependencyProperty BackgroundColorProperty = DependencyProperty.RegisterAttached("BackgroundColor", typeof(System.Windows.Media.Color), typeof(SystemTray), null);
        public static readonly DependencyProperty ForegroundColorProperty = DependencyProperty.RegisterAttached("ForegroundColor", typeof(System.Windows.Media.Color), typeof(SystemTray), null);
        public static readonly DependencyProperty ProgressIndicatorProperty = DependencyProperty.RegisterAttached("ProgressIndicator", typeof(ProgressIndicator), typeof(SystemTray), null);
    }

    public class ProgressIndicator : DependencyObject
    {
        private string _text;

        /// <summary>Tells the phone's screen each text that the status bar is given.</summary>
        internal static event Action<string> TextShown;

        public bool IsVisible { get; set; }
        public bool IsIndeterminate { get; set; }

        public string Text
        {
            get { return _text; }
            set
            {
                if (value != _text && !string.IsNullOrEmpty(value))
                    TextShown?.Invoke(value);
                _text = value;
            }
        }
    }

    public class ApplicationBar
    {
        /// <summary>
        /// Starts as false here, where the phone's ApplicationBar is visible by default, so a bar
        /// made in code is hidden until IsVisible is set.
        /// </summary>
        public bool IsVisible { get; set; }

        public List<object> Buttons { get; } = new List<object>();
    }

    public class ApplicationBarIconButton
    {
        public string Text { get; set; }

        public event EventHandler Click;

        internal void OnClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Microsoft.Devices
{
    public enum DeviceType
    {
        Emulator,
        Device
    }

    public static class Environment
    {
        /// <summary>A device, so the app checks the real network.</summary>
        public static DeviceType DeviceType
        {
            get { return DeviceType.Device; }
        }
    }

    /// <summary>
    /// The camera sees the picture file that the host points it at: a binary PGM (P5), whose
    /// grey levels are the preview's luminance (Y). With no picture it has a 0 x 0 preview.
    /// </summary>
    public class PhotoCamera
    {
        internal static string PictureFile;
        private readonly byte[] _luminance = new byte[0];

        public PhotoCamera()
        {
            if (PictureFile == null)
                return;
            var data = File.ReadAllBytes(PictureFile);
            int position = 0;
            Func<string> field = () =>
            {
                while (char.IsWhiteSpace((char)data[position]) || data[position] == '#')
                    position = data[position] == '#' ? Array.IndexOf(data, (byte)'\n', position) : position + 1;
                int start = position;
                while (!char.IsWhiteSpace((char)data[position]))
                    position++;
                return System.Text.Encoding.ASCII.GetString(data, start, position - start);
            };
            if (field() != "P5")
                throw new InvalidDataException(PictureFile + " is not a binary PGM picture");
            int width = int.Parse(field()), height = int.Parse(field());
            field();
            _luminance = new byte[width * height];
            Array.Copy(data, position + 1, _luminance, 0, _luminance.Length);
            PreviewResolution = new Size(width, height);
        }

        public Size PreviewResolution { get; private set; }

        public void GetPreviewBufferY(byte[] pixelData)
        {
            Array.Copy(_luminance, pixelData, _luminance.Length);
        }
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    public static class NetworkInterface
    {
        /// <summary>The type of the machine's first interface that is up, loopback aside.</summary>
        public static System.Net.NetworkInformation.NetworkInterfaceType NetworkInterfaceType
        {
            get
            {
                // Gives the desktop's own interface type, and Unknown when no interface is up,
                // where the phone's property gives its own enum, with None when there is no
                // network.
                return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(i => i.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                                && i.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    .Select(i => i.NetworkInterfaceType)
                    .DefaultIfEmpty(System.Net.NetworkInformation.NetworkInterfaceType.Unknown)
                    .First();
            }
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>Kept in the app's isolated store, each value with its type, so a saved value is there on the next run.</summary>
    public sealed class IsolatedStorageSettings
    {
        private const string FileName = "__ApplicationSettings";
        private static IsolatedStorageSettings _applicationSettings;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        private IsolatedStorageSettings()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(FileName))
                    return;
                using (var stream = store.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                    foreach (var entry in JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream))
                        _values[entry.Key] = entry.Value[0] == null ? null : JsonSerializer.Deserialize(entry.Value[1], Type.GetType(entry.Value[0]));
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return _applicationSettings ?? (_applicationSettings = new IsolatedStorageSettings()); }
        }

        public object this[string key]
        {
            get { return _values[key]; }
            set { _values[key] = value; }
        }

        public bool Contains(string key)
        {
            return _values.ContainsKey(key);
        }

        /// <summary>
        /// The phone also saves these settings by itself when the app exits; here the file is
        /// written only when Save is called.
        /// </summary>
        public void Save()
        {
            var saved = _values.ToDictionary(entry => entry.Key, entry => entry.Value == null
                ? new string[] { null, null }
                : new[] { entry.Value.GetType().AssemblyQualifiedName, JsonSerializer.Serialize(entry.Value, entry.Value.GetType()) });
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var stream = store.OpenFile(FileName, FileMode.Create, FileAccess.Write))
                JsonSerializer.Serialize(stream, saved);
        }
    }
}
