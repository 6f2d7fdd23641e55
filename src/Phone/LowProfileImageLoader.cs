using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using System.Windows.Threading;

namespace Doubaner.Phone
{

    /// <summary>
    /// Sets Image sources from a single background thread instead of the UI thread. Absolute URIs
    /// are served from an isolated-storage cache under "Images" or else from the web; relative URIs
    /// come from app resources. Attach it through the UriSource property.
    /// </summary>
    public static class LowProfileImageLoader
    {

        /// <summary>
        /// Limits both the new requests started and the responses ended in one loop pass. Whatever
        /// is left waits in the worker's local queues for the next pass.
        /// </summary>
        private const int WorkItemQuantum = 5; // Max work items processed per loop
        private static readonly Thread _thread;
        /// <summary>
        /// The shared queues are filled by UriSource changes and by web callbacks. They are only
        /// touched while holding _syncBlock.
        /// </summary>
        private static readonly Queue<PendingRequest> _pendingRequests;
        private static readonly Queue<IAsyncResult> _pendingResponses;
        /// <summary>
        /// Guards both shared queues. It is also the monitor the worker waits on and the producers
        /// pulse.
        /// </summary>
        private static readonly object _syncBlock;
        /// <summary>
        /// Checked at the top of every pass and again after each wake-up from Wait.
        /// </summary>
        private static bool _exiting;

        /// <summary>
        /// DependencyProperty for the UriSource of an Image. The existing Image.UriSource
        /// DependendencyProperty cannot be used.
        /// </summary>
        public static readonly DependencyProperty UriSourceProperty = DependencyProperty.RegisterAttached(
            "UriSource",
            typeof(Uri),
            typeof(LowProfileImageLoader),
            new PropertyMetadata(OnUriSourceChanged));


        /// <summary>
        /// Get the LowProfileUriSource of an Image.
        /// </summary>
        /// <param name="obj">The Image.</param>
        public static Uri GetUriSource(Image obj)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            return (Uri)obj.GetValue(UriSourceProperty);
        }


        /// <summary>
        /// Set the LowProfileUriSource of an Image.
        /// </summary>
        /// <param name="obj">Image to set the UriSource on.</param>
        /// <param name="value">UriSource value.</param>
        public static void SetUriSource(Image obj, Uri value)
        {
            if (obj == null)
                throw new ArgumentNullException("obj");

            obj.SetValue(UriSourceProperty, value);
        }

        /// <summary>
        /// Enables/disables low profile loading.
        /// </summary>
        public static bool IsEnabled { get; set; }


        /// <summary>
        /// Static constructor.
        /// </summary>
        static LowProfileImageLoader()
        {
            // Construct and initialize settable state
            _thread = new Thread(WorkerThreadProc);
            // The thread object is created first but started only after the queues and the lock
            // exist, because the worker uses them at once.
            _pendingRequests = new Queue<PendingRequest>();
            _pendingResponses = new Queue<IAsyncResult>();
            _syncBlock = new object();

            // Start asynchronous processing
            _thread.Start();

            // Shutdown thread on application exit
            Application.Current.Exit += HandleApplicationExit;

            // By default, low profile loading is enabled
            IsEnabled = true;
        }


        /// <summary>
        /// Signal the worker thread to exit.
        /// </summary>
        private static void HandleApplicationExit(object sender, EventArgs e)
        {
            // Shutdown the worker thread
            _exiting = true;

            // Waits at most 100 ms for the lock. If the worker holds it, the pulse is skipped and
            // the worker sees _exiting at its next loop check.
            if (Monitor.TryEnter(_syncBlock, 100))
            {
                Monitor.Pulse(_syncBlock);
                Monitor.Exit(_syncBlock);
            }
        }


        /// <summary>
        /// Continuously processes image load requests by pulling images from the cache or
        /// fetching the image using a web request. Called on a low priority background thread.
        /// </summary>
        /// <param name="unused">Unused.</param>
        private static void WorkerThreadProc(object unused)
        {
            // Local queues are used to accumulate pending requests and responses
            // so that the shared ones don't have to be locked as often
            var pendingRequests = new Queue<PendingRequest>();
            // These local queues belong to the worker thread alone, so they need no lock.
            var pendingResponses = new Queue<IAsyncResult>();

            // Continuously process image loads until exiting
            while (!_exiting)
            {
                // Check for work
                lock (_syncBlock)
                {
                    // If there's no work, wait until there is
                    if (_pendingRequests.Count == 0 &&
                        _pendingResponses.Count == 0 &&
                        pendingRequests.Count == 0 &&
                        pendingResponses.Count == 0)
                    {
                        // Wait releases _syncBlock so producers can enqueue. Each enqueue pulses,
                        // which ends the wait.
                        Monitor.Wait(_syncBlock);
                        // An exit pulse also wakes the worker; it returns here without draining
                        // the queued work.
                        if (_exiting)
                            return;
                    }

                    // Grab incoming requests
                    while (0 < _pendingRequests.Count)
                    {
                        // All shared work is moved out at once, so the lock is held only for the
                        // transfer.
                        pendingRequests.Enqueue(_pendingRequests.Dequeue());
                    }

                    // Grab incoming responses
                    while (0 < _pendingResponses.Count)
                    {
                        pendingResponses.Enqueue(_pendingResponses.Dequeue());
                    }
                }

                // Process the pending completions
                var pendingCompletions = new Queue<PendingCompletion>();

                // Start up to WorkItemQuantum new requests
                for (int i = 0; i < pendingRequests.Count && i < WorkItemQuantum; ++i)
                {
                    var request = pendingRequests.Dequeue();
                    // A null UriSource is dropped without a completion, and the Image keeps its
                    // current Source.
                    if (request.Uri == null)
                        continue;

                    // Handle absolute URLs
                    if (request.Uri.IsAbsoluteUri)
                    {
                        // Try to pull the image from the cache first
                        if (IsImageCached(request.Uri))
                        {
                            // A cache hit needs no web request. The stream is decoded later on the
                            // UI thread.
                            var cachedStream = LoadCachedImage(request.Uri);
                            if (cachedStream != null)
                            {
                                // Notify the image completed event once we exit the lock
                                pendingCompletions.Enqueue(new PendingCompletion(request.Image, request.Uri, cachedStream));
                            }
                        }
                        // Pull the image from a web request
                        else
                        {
                            // Build request
                            var webRequest = WebRequest.CreateHttp(request.Uri);
                            // Buffers the whole response body, so the stream has a known Length,
                            // which CacheImage needs. The BeginGetResponse callback only hands the
                            // result back to this thread.
                            webRequest.AllowReadStreamBuffering = true;

                            // Start serving image
                            webRequest.BeginGetResponse(HandleGetResponseResult, new ResponseState(webRequest, request.Image, request.Uri));
                        }
                    }
                    // Handle relative URLs
                    else
                    {
                        // Convert relative URLs into absolute ones from the Application directory
                        var uriString = request.Uri.OriginalString;
                        // Leading slashes are stripped before the resource lookup. For example,
                        // "/img/a.png" becomes the relative "img/a.png".
                        var newUri = uriString.StartsWith("/", StringComparison.Ordinal) ? new Uri(uriString.TrimStart(new[] { '/' }), UriKind.Relative) : request.Uri;
                        StreamResourceInfo sri = Application.GetResourceStream(newUri);
                        // A missing resource yields null, and the request is dropped silently.
                        if (sri != null)
                        {
                            // Notify the image completed event once we exit the lock
                            pendingCompletions.Enqueue(new PendingCompletion(request.Image, request.Uri, sri.Stream));
                        }
                    }

                    // Yield to other threads after each item is processed
                    Thread.Sleep(1);
                }


                // End up to WorkItemQuantum pending responses
                for (int i = 0; i < pendingResponses.Count && i < WorkItemQuantum; ++i)
                {
                    var response = pendingResponses.Dequeue();
                    // AsyncState is the ResponseState passed to BeginGetResponse, which carries
                    // the request, the Image and the Uri.
                    var state = (ResponseState)response.AsyncState;
                    try
                    {
                        // Get the web response and pull the content from a the stream, notify the image
                        // completed event to process the stream once we exit the lock.
                        var webResponse = state.WebRequest.EndGetResponse(response);
                        // Ownership of the response stream passes to the completion; the UI thread
                        // disposes it.
                        pendingCompletions.Enqueue(new PendingCompletion(state.Image, state.Uri, webResponse.GetResponseStream()));
                    }
                    catch (WebException)
                    {
                        // This exception is most likely a 404 error, just eat it for now as the image
                        // is most likely broken and thus we shouldn't let it crash the app
                    }

                    // Yield to other threads after each item is processed
                    Thread.Sleep(1);
                }

                // Process any pending completions
                if (0 < pendingCompletions.Count)
                {
                    // pendingCompletions is a fresh queue on each pass. The dispatched lambda owns
                    // it alone, and the worker never touches it again.
                    Dispatcher dispatcher = Deployment.Current.Dispatcher;
                    dispatcher.BeginInvoke(() =>
                        {
                            // Process each pending completion, updating the image object's UriSource with the
                            // one passed, because the DependencyValue may have changed while we were
                            // processing (because ListBoxItems are reused for one).
                            while (0 < pendingCompletions.Count)
                            {
                                var completion = pendingCompletions.Dequeue();

                                // If the image is still pointing at the same URL caused us to start
                                // processing it, then set the UriSource to that data
                                if (GetUriSource(completion.Image) == completion.Uri)
                                {
                                    // Cache the image if it isn't cached yet
                                    if (!IsImageCached(completion.Uri))
                                    {
                                        CacheImage(completion.Stream, completion.Uri);
                                        // Caching read the stream to its end; the picture is read
                                        // again from its start.
                                        completion.Stream.Position = 0;
                                    }

                                    // Decoding errors are swallowed, leaving the Image's previous
                                    // Source in place.
                                    try
                                    {
                                        var bitmapImage = new BitmapImage();
                                        bitmapImage.SetSource(completion.Stream);
                                        completion.Image.Source = bitmapImage;
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                // Disposed whether or not the Image still wanted this URI, so a
                                // stale completion does not keep a file or response open.
                                completion.Stream.Dispose();
                            }
                        });
                }
            }
        }

        /// <summary>
        /// 把URL转换成 isolatedstoragefilesystem 支持的文件路径格式
        /// </summary>
        /// <param name="url"></param>
        private static string GetParsePath(string url)
        {
            return url.Replace("://", "").Replace("/", "_");
        }

        private static bool IsImageCached(Uri u)
        {
            bool cacheExists = false;
            // Every cache file lives directly in the "Images" directory.
            string filePath = Path.Combine("Images", GetParsePath(u.ToString()));
            using (IsolatedStorageFile appStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (appStorage.FileExists(filePath))
                    cacheExists = true;
            }
            return cacheExists;
        }

        /// <summary>
        /// Returns an open read stream that the caller must dispose, or null when the file is
        /// absent.
        /// </summary>
        private static Stream LoadCachedImage(Uri u)
        {
            var filePath = Path.Combine("Images", GetParsePath(u.ToString()));
            using (IsolatedStorageFile appStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (appStorage.FileExists(filePath))
                {
                    return appStorage.OpenFile(filePath, FileMode.Open, FileAccess.Read);
                }

                return null;
            }
        }

        /// <summary>
        /// Storage errors come back as false instead of being thrown; the only caller ignores the
        /// result.
        /// </summary>
        private static bool CacheImage(Stream source, Uri u)
        {
            var filePath = Path.Combine("Images", GetParsePath(u.ToString()));
            using (IsolatedStorageFile appStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (!appStorage.DirectoryExists("Images"))
                    {
                        appStorage.CreateDirectory("Images");
                    }
                    // Reached only after IsImageCached returned false for this URI.
                    using (IsolatedStorageFileStream destStream = appStorage.OpenFile(filePath, FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        // Needs a source stream with a known Length, such as the buffered web
                        // response or a cache file stream.
                        var bytes = new byte[source.Length];
                        source.Read(bytes, 0, (int)(source.Length));
                        destStream.Write(bytes, 0, (int)(source.Length));
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Called when the Image's UriSource is changed. This queues a load to get the image.
        /// </summary>
        /// <param name="o">Image with a changed UriSource.</param>
        /// <param name="e">EventArgs describing the UriSource changed event.</param>
        private static void OnUriSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            // The attached property must be set only on Image elements; any other target throws at
            // this cast.
            var image = (Image)o;
            var uri = (Uri)e.NewValue;

            // If disabled or in design mode, don't do any special low profile loading
            if (!IsEnabled || DesignerProperties.IsInDesignTool)
            {
                // When disabled or in the designer, the image loads directly through BitmapImage
                // on the UI thread and skips the cache.
                image.Source = new BitmapImage(uri);
            }
            // Else enqueue a request for the image to start loading during idle cycles
            else
            {
                // Every change queues a new request, even if one for the same Image is still
                // pending. Stale results are filtered on completion by comparing UriSource.
                lock (_syncBlock)
                {
                    // Queue up the new request
                    _pendingRequests.Enqueue(new PendingRequest(image, uri));

                    // Notify the loader in the idle cycles that new work has made it in
                    Monitor.Pulse(_syncBlock);
                }
            }
        }

        /// <summary>
        /// Called when an async web request returns.
        /// This method stores the async result and notifies the loader
        /// to resume processing the reponse.
        /// </summary>
        /// <param name="result">Result.</param>
        private static void HandleGetResponseResult(IAsyncResult result)
        {
            // Runs on a network callback thread. It only queues the result, so EndGetResponse is
            // called on the worker.
            lock (_syncBlock)
            {
                // Queue up the new request
                _pendingResponses.Enqueue(result);

                // Notify the loader in the idle cycles that new work has made it in
                Monitor.Pulse(_syncBlock);
            }
        }


        /// <summary>
        /// Pending request.
        /// </summary>
        private class PendingRequest
        {

            /// <summary>
            /// Initializes a new instance of the PendingRequest class.
            /// </summary>
            public PendingRequest(Image image, Uri uri)
            {
                Image = image;
                Uri = uri;
            }

            /// <summary>
            /// Gets the image to complete the load with.
            /// </summary>
            public Image Image { get; private set; }

            /// <summary>
            /// Gets the image's UriSource.
            /// </summary>
            public Uri Uri { get; private set; }
        }

        /// <summary>
        /// Response state.
        /// </summary>
        private class ResponseState
        {

            /// <summary>
            /// Initializes a new instance of the ResponseState class.
            /// </summary>
            public ResponseState(WebRequest webRequest, Image image, Uri uri)
            {
                // Carries the request through BeginGetResponse, so EndGetResponse is called on the
                // same WebRequest object.
                WebRequest = webRequest;
                Image = image;
                Uri = uri;
            }

            /// <summary>
            /// Gets the web request.
            /// </summary>
            public WebRequest WebRequest { get; private set; }

            /// <summary>
            /// Gets the image.
            /// </summary>
            public Image Image { get; private set; }

            /// <summary>
            /// Gets the image's UriSource.
            /// </summary>
            public Uri Uri { get; private set; }
        }


        /// <summary>
        /// Pending load completion.
        /// </summary>
        private class PendingCompletion
        {

            /// <summary>
            /// Initializes a new instance of the PendingCompletion class.
            /// </summary>
            public PendingCompletion(Image image, Uri uri, Stream stream)
            {
                // The stream belongs to the completion until the UI thread disposes it.
                Image = image;
                Uri = uri;
                Stream = stream;
            }

            /// <summary>
            /// Gets the image.
            /// </summary>
            public Image Image { get; private set; }

            /// <summary>
            /// Gets the UriSource of the image.
            /// </summary>
            public Uri Uri { get; private set; }

            /// <summary>
            /// Gets the stream containing the image data.
            /// </summary>
            public Stream Stream { get; private set; }
        }
    }
}
