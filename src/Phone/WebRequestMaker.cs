/*
 * Issues one GET, or one form-encoded POST, with a deadline and reports the outcome through
 * callbacks. Each start method checks connectivity, starts the request asynchronously and arms a
 * DispatcherTimerHelper timer. The response callback and the timer share one RequestState:
 * whichever path reaches it first calls back, and later paths only set flags. onCompleted receives
 * the open response stream on whatever thread ran the response callback. The failure callback runs
 * from the response callback, from the timer, or synchronously on the caller's thread when
 * offline.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Threading;

namespace Doubaner.Phone
{
    /// <summary>
    /// The request is held in an instance field, so each request needs its own WebRequestMaker.
    /// </summary>
    public class WebRequestMaker
    {
        /// <summary>
        /// The callbacks and the timer read this field when they run; they do not keep the request
        /// object that was created at start.
        /// </summary>
        public HttpWebRequest HttpWebRequest;
        public NetworkStatusProvider NetworkStatusProvider { get; set; }

        public void StartWithTimeout(
            string requestUri,
            TimeSpan timeout,
            Action<Stream> onCompleted,
            Action onTimeoutOrFailed
        )
        {
            // Checked before anything is created; when offline the failure callback runs
            // synchronously and no timer is armed.
            NetworkStatusProvider = new NetworkStatusProvider();
            if (!NetworkStatusProvider.IsConnected)
            {
                onTimeoutOrFailed();
                return;
            }
            // One RequestState per call, captured by both the response callback and the timer
            // closure.
            var state = new RequestState();

            HttpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            HttpWebRequest.Method = "GET";
            HttpWebRequest.BeginGetResponse(
                result =>
                {
                    // No response arrived, for example after the timer's Abort; reports failure
                    // unless an outcome was already reported.
                    if (!HttpWebRequest.HaveResponse)
                    {
                        if (!state.WasFailureOrCompleteInvoked)
                        {
                            onTimeoutOrFailed();
                        }
                        // The flag is set even when the callback was skipped, so the state records
                        // that this path ran.
                        state.WasFailureInvoked = true;
                        return;
                    }
                    try
                    {
                        // EndGetResponse throws for HTTP error statuses and for aborted requests;
                        // the catch below reports those as failures.
                        var response = HttpWebRequest.EndGetResponse(result);
                        var responseStream = response.GetResponseStream();
                        if (responseStream.CanRead)
                        {
                            if (!state.WasFailureOrCompleteInvoked)
                            {
                                // The stream is passed on open; nothing here closes the stream or
                                // the response.
                                onCompleted(responseStream);
                            }
                            state.WasCompletedInvoked = true;
                        }
                        else
                        {
                            if (!state.WasFailureOrCompleteInvoked)
                            {
                                onTimeoutOrFailed();
                            }
                            state.WasFailureInvoked = true;
                        }
                    }
                    catch (Exception)
                    {
                        if (!state.WasFailureOrCompleteInvoked)
                        {
                            onTimeoutOrFailed();
                        }
                        state.WasFailureInvoked = true;
                    }
                },
            null
        );

            // Armed after the request is already in flight, so the timeout is measured from this
            // point.
            DispatcherTimerHelper.On(
                timeout,
                () =>
                {
                    // A request that already has a response, or whose outcome was reported, is
                    // left alone, so reading a slow body past the deadline is not cut off.
                    if (!HttpWebRequest.HaveResponse && !state.WasFailureOrCompleteInvoked)
                    {
                        // Marked first: the abort may run the response callback at once.
                        state.WasFailureInvoked = true;
                        HttpWebRequest.Abort();
                        onTimeoutOrFailed();
                    }
                }
            );
        }

        /// <summary>
        /// Same outcome rules as StartWithTimeout, but postStr is written as the body first;
        /// BeginGetResponse is issued only after that write, and the one timer covers both steps.
        /// </summary>
        public void StartWithPostAndTimeout(
            string requestUri,
            TimeSpan timeout,
            Action<Stream> onCompleted,
            Action onTimeoutOrTechFail,
            string postStr
        )
        {
            NetworkStatusProvider = new NetworkStatusProvider();
            if (!NetworkStatusProvider.IsConnected)
            {
                onTimeoutOrTechFail();
                return;
            }
            var state = new RequestState();

            HttpWebRequest = (HttpWebRequest)WebRequest.Create(requestUri);
            HttpWebRequest.Method = "POST";
            // postStr is written verbatim, so it must already be form-encoded, as in
            // key=value&key2=value2.
            HttpWebRequest.ContentType = "application/x-www-form-urlencoded";
            HttpWebRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; rv:9.0.1) Gecko/20100101 Firefox/9.0.1";
            HttpWebRequest.Accept = "utf-8";

            HttpWebRequest.BeginGetRequestStream(new AsyncCallback(
                delegate(IAsyncResult requestStreamResult)
                {
                    // Runs on a background thread, or inside Abort when the timer aborts first; a
                    // failure here is reported like a failed response.
                    try
                    {
                        Stream postStream = HttpWebRequest.EndGetRequestStream(requestStreamResult);
                        // StreamWriter encodes as UTF-8 by default, and closing it also closes the
                        // request stream, which must happen before the response is requested.
                        var writer = new StreamWriter(postStream);
                        writer.Write(postStr);
                        writer.Close();
                    }
                    catch (Exception)
                    {
                        if (!state.WasFailureOrCompleteInvoked)
                        {
                            onTimeoutOrTechFail();
                        }
                        state.WasFailureInvoked = true;
                        return;
                    }

                    // Reached only after the body was written without an exception.
                    HttpWebRequest.BeginGetResponse(
                        resultBeginGetResponse =>
                        {
                            // From here on the outcome handling matches the GET callback.
                            if (!HttpWebRequest.HaveResponse)
                            {
                                if (!state.WasFailureOrCompleteInvoked)
                                {
                                    onTimeoutOrTechFail();
                                }
                                state.WasFailureInvoked = true;
                                return;
                            }
                            try
                            {
                                var response = HttpWebRequest.EndGetResponse(resultBeginGetResponse);
                                Stream stream = response.GetResponseStream();
                                if (stream.CanRead)
                                {
                                    if (!state.WasFailureOrCompleteInvoked)
                                    {
                                        onCompleted(stream);
                                    }
                                    state.WasCompletedInvoked = true;
                                }
                                else
                                {
                                    if (!state.WasFailureOrCompleteInvoked)
                                    {
                                        onTimeoutOrTechFail();
                                    }
                                    state.WasFailureInvoked = true;
                                }
                            }
                            catch (Exception)
                            {
                                if (!state.WasFailureOrCompleteInvoked)
                                {
                                    onTimeoutOrTechFail();
                                }
                                state.WasFailureInvoked = true;
                            }
                        },
                        null
                    );
                }
            ), null);

            DispatcherTimerHelper.On(
                timeout,
                delegate
                {
                    // Only HaveResponse is checked, so a deadline reached during the body upload
                    // aborts the request as well.
                    if (!HttpWebRequest.HaveResponse && !state.WasFailureOrCompleteInvoked)
                    {
                        // Marked first: the abort may run the response callback at once.
                        state.WasFailureInvoked = true;
                        HttpWebRequest.Abort();
                        onTimeoutOrTechFail();
                    }
                }
            );
        }
    }
}
