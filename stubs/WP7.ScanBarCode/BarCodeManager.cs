// Stand-in for the WP7.ScanBarCode barcode scanner library, which can't be had: StartScan opens
// the scanner's own page, which takes the stand-in camera's preview and decodes it with ZXing.Net.
using System;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using ZXing;

namespace WP7.ScanBarCode
{
    public static class BarCodeManager
    {
        internal static Action<string> OnSuccess;
        internal static Action<Exception> OnError;

        /// <summary>
        /// Calls onSuccess with the code's digits, or onError, off the UI thread; the caller leaves
        /// the scanner's page. The app passes null for the last argument, which is not used.
        /// </summary>
        public static void StartScan(Action<string> onSuccess, Action<Exception> onError, object options)
        {
            OnSuccess = onSuccess;
            OnError = onError;
            ((PhoneApplicationFrame)Application.Current.RootVisual).Navigate(new Uri("/WP7.ScanBarCode;component/ScanPage.xaml", UriKind.Relative));
        }
    }

    public partial class ScanPage : PhoneApplicationPage
    {
        public ScanPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var camera = new PhotoCamera();
                    int width = (int)camera.PreviewResolution.Width, height = (int)camera.PreviewResolution.Height;
                    var luminance = new byte[width * height];
                    camera.GetPreviewBufferY(luminance);
                    var result = width == 0 ? null : new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(luminance, width, height, RGBLuminanceSource.BitmapFormat.Gray8));
                    if (result == null)
                        throw new InvalidOperationException("No barcode found in the camera's picture");
                    BarCodeManager.OnSuccess(result.Text);
                }
                catch (Exception error)
                {
                    BarCodeManager.OnError(error);
                }
            });
        }
    }
}
