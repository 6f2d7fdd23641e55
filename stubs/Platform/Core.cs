// Stand-in for Silverlight's core types on Windows Phone 7.1 (System.Windows and its Media,
// Resources and Interop parts, DesignerProperties): only what the app, its XAML and the host use.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Interop;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(object newValue)
        {
            NewValue = newValue;
        }

        public object NewValue { get; private set; }
    }

    public class PropertyMetadata
    {
        internal readonly PropertyChangedCallback Changed;

        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback)
        {
            Changed = propertyChangedCallback;
        }
    }

    public class DependencyProperty
    {
        internal Type PropertyType { get; private set; }
        internal PropertyMetadata Metadata { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            // The name and owner type are ignored, so registering the same name twice on one owner
            // does not throw here, unlike Silverlight.
            return new DependencyProperty { PropertyType = propertyType, Metadata = typeMetadata };
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata)
        {
            return Register(name, propertyType, ownerType, defaultMetadata);
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> _values = new Dictionary<DependencyProperty, object>();

        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            // An unset property gives null here, where Silverlight gives the property's default
            // value, for example false for a bool.
            return _values.TryGetValue(dp, out value) ? value : null;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            _values[dp] = value;
            if (!Equals(old, value) && dp.Metadata != null && dp.Metadata.Changed != null)
                dp.Metadata.Changed(this, new DependencyPropertyChangedEventArgs(value));
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public static class MessageBox
    {
        /// <summary>Message boxes shown since the screen was last printed.</summary>
        internal static readonly List<string> Shown = new List<string>();

        /// <summary>
        /// Only records the text and returns at once, unlike Silverlight's MessageBox.Show, which
        /// blocks until the user closes the box and returns a MessageBoxResult.
        /// </summary>
        public static void Show(string messageBoxText)
        {
            lock (Shown)
                Shown.Add(messageBoxText);
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        public UIElement RootVisual { get; set; }

        public SilverlightHost Host { get; } = new SilverlightHost();

        public event EventHandler Exit;

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        internal void RaiseExit()
        {
            Exit?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseUnhandledException(ApplicationUnhandledExceptionEventArgs args)
        {
            UnhandledException?.Invoke(this, args);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }

        /// <summary>
        /// "/Assembly;component/path" reads that assembly's resource, any other URI the app's own
        /// file; null when there is none.
        /// </summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var path = uriResource.OriginalString.TrimStart('/');
            var assembly = Current.GetType().Assembly;
            int component = path.IndexOf(";component/", StringComparison.Ordinal);
            if (component >= 0)
            {
                assembly = Assembly.Load(path.Substring(0, component));
                path = path.Substring(component + ";component/".Length);
            }
            var stream = assembly.GetManifestResourceStream(path);
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }
    }

    public class DataTemplate
    {
        internal Func<object> Create;

        public DependencyObject LoadContent()
        {
            return (DependencyObject)Create();
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream, string contentType)
        {
            // The content type is dropped here, where the real class keeps it in ContentType.
            Stream = stream;
        }

        public Stream Stream { get; private set; }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public abstract class ImageSource : DependencyObject
    {
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>Nothing is decoded or drawn: the picture's bytes are kept and counted.</summary>
    public class BitmapImage : ImageSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }

        internal byte[] Bytes { get; private set; }

        /// <summary>Reads the picture from the stream's current position, as the phone does.</summary>
        public void SetSource(Stream streamSource)
        {
            var copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Bytes = copy.ToArray();
        }
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        public static bool IsInDesignTool
        {
            get { return false; }
        }
    }
}
