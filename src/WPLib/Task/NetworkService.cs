/*
 * Sends each API call as an HTTP POST and turns the answer into a typed result or a failure
 * message. A task subclass calls Post or PostFile, which encode the fields. Send stores the
 * request on the instance and queues BeginSend on the thread pool, and BeginSend posts the body
 * under a 20-second timer. The answer goes to OnResponse, a lost connection to OnNoResponse and an
 * expired timer to OnTimeOut, which resends the stored body as often as retryType allows. The
 * request field marks the live attempt, so callbacks of aborted or replaced attempts drop out, and
 * Cancel silences every later event.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Phone.Controls;
using Lantero.Mobile.WindowsPhone.WPLib.Entity;

namespace Lantero.Mobile.WindowsPhone.WPLib.Task
{
    /// <summary>
    /// Carries one result for every event: the parsed answer for Completed, a SimpleMsg for Failed
    /// and the retry number as text for Retring.
    /// </summary>
    public class objEventArgs : EventArgs
    {
        public object msg;

        public objEventArgs(object msg)
        {
            this.msg = msg;
        }
    }

    /// <summary>
    /// What a task does when a request gets no answer in time. Auto is the default.
    /// </summary>
    public enum RetryType
    {
        /// <summary>
        /// Auto is the value an unset retryType holds. Like every member MaxRetry does not list, it
        /// allows two resends after a time-out.
        /// </summary>
        Auto,
        Retry,
        /// <summary>
        /// RetryOnce allows a single resend.
        /// </summary>
        RetryOnce,
        retry2TT,
        TimeOut,
        ByNoResponse,
        /// <summary>
        /// HINT and Toast also show a toast before each retry and on failure, when Page is set.
        /// </summary>
        HINT,
        Toast,
        ShowErrorUI,
        /// <summary>
        /// AskForRetry resends only while the user answers OK in the dialog.
        /// </summary>
        AskForRetry,
        /// <summary>
        /// SILENCE, None and Disable give up at the first time-out.
        /// </summary>
        SILENCE,
        None,
        Disable
    }

    /// <summary>
    /// Base of every API task: one instance sends one request to APIurl + method and raises
    /// Completed, Failed or Retring on a worker thread.
    /// </summary>
    public abstract class NetworkService
    {
        private const string NetErrorTitle = "网络错误";

        private const string NetErrorWord = "网络连接失败，请稍后再试";

        private const string DataErrorWord = "服务器返回的数据有误";

        /// <summary>
        /// Base address of every call. The method name is appended with no separator, so the value
        /// must end with a slash.
        /// </summary>
        private static string _apiUrl = "http://m.api.lantero.com/";

        /// <summary>
        /// Completed, Failed and Retring are plain delegate fields, not events, so assigning one
        /// with = replaces any handler set before. A null field is simply skipped.
        /// </summary>
        public EventHandler<objEventArgs> Completed;

        public EventHandler<objEventArgs> Failed;

        public EventHandler<objEventArgs> Retring;

        /// <summary>
        /// Only ShowHint uses Page, for its dispatcher. Without a page no toast appears, but the
        /// events still fire.
        /// </summary>
        public PhoneApplicationPage Page;

        /// <summary>
        /// retryType is read at each time-out and failure, so a change made while a request runs
        /// still takes effect for that request.
        /// </summary>
        public RetryType retryType;

        /// <summary>
        /// Milliseconds one attempt may take before it counts as a time-out.
        /// </summary>
        private const int TimeOutTime = 20000;

        /// <summary>
        /// Set only by Cancel and never cleared, so a cancelled instance also drops any later Post.
        /// </summary>
        private bool _isCancled;

        /// <summary>
        /// Counts the resends made so far on this instance. OnTimeOut compares it with the limit,
        /// and Retring reports it.
        /// </summary>
        private int retryCount;

        /// <summary>
        /// The attempt now in flight. Each callback compares its own request with this field and
        /// returns when they differ. The field is set to null when an attempt ends by time-out or
        /// lost connection.
        /// </summary>
        private HttpWebRequest request;

        /// <summary>
        /// method, resultType, body and contentType keep the last call, so a retry can resend the
        /// same bytes without the original arguments.
        /// </summary>
        private string method;

        private Type resultType;

        private byte[] body;

        private string contentType;

        public static string APIurl
        {
            get
            {
                return _apiUrl;
            }
            set
            {
                _apiUrl = value;
            }
        }

        public bool isCancled
        {
            get
            {
                return _isCancled;
            }
        }

        public void Cancel()
        {
            _isCancled = true;
            // Read once into a local, so a callback that sets request to null between the check
            // and Abort cannot cause a null dereference.
            HttpWebRequest req = request;
            if (req != null)
            {
                try
                {
                    req.Abort();
                }
                catch (Exception)
                {
                    // .NET's Abort throws on a request whose sending is half set up; the phone's does not.
                    // Such a request goes on, and _isCancled keeps its answer from being raised.
                }
            }
        }

        #region Request

        /// <summary>
        /// Builds a URL-encoded form from alternating names and values. Pairs with a null value are
        /// skipped, and a trailing name without a value is ignored. For example, "cityid", 2,
        /// "keyword", null gives the body cityid=2. Names and values are both escaped, so a space
        /// becomes %20.
        /// </summary>
        protected void Post(string method, Type resultType, params object[] nameValuePairs)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
            {
                string value = FormatValue(nameValuePairs[i + 1]);
                if (value == null)
                {
                    continue;
                }
                if (sb.Length > 0)
                {
                    sb.Append('&');
                }
                sb.Append(Uri.EscapeDataString((string)nameValuePairs[i])).Append('=').Append(Uri.EscapeDataString(value));
            }
            Send(method, resultType, Encoding.UTF8.GetBytes(sb.ToString()), "application/x-www-form-urlencoded");
        }

        /// <summary>
        /// Builds a multipart body in memory: one part for each field with a non-null value, then
        /// the photo part if a stream is given, then the closing boundary. Field values are written
        /// as UTF-8 text without escaping.
        /// </summary>
        protected void PostFile(string method, Type resultType, Stream file, params object[] nameValuePairs)
        {
            // A fresh random boundary on each call keeps it from matching bytes in the photo or
            // the field text by chance.
            string boundary = "----lantero" + Guid.NewGuid().ToString("N");
            MemoryStream ms = new MemoryStream();
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
            {
                string value = FormatValue(nameValuePairs[i + 1]);
                if (value == null)
                {
                    continue;
                }
                WriteText(ms, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + nameValuePairs[i] + "\"\r\n\r\n" + value + "\r\n");
            }
            if (file != null)
            {
                WriteText(ms, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"photo\"; filename=\"photo.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n");
                // Rewinding a seekable stream sends the whole photo even if it was read before. A
                // non-seekable stream is copied from where it stands.
                if (file.CanSeek)
                {
                    file.Position = 0;
                }
                file.CopyTo(ms);
                WriteText(ms, "\r\n");
            }
            // The closing boundary ends with two dashes, and it is written even when there are no
            // fields and no file.
            WriteText(ms, "--" + boundary + "--\r\n");
            Send(method, resultType, ms.ToArray(), "multipart/form-data; boundary=" + boundary);
        }

        private static void WriteText(Stream s, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Null maps to null, so the callers skip that field. The invariant culture writes numbers
        /// the same way on every phone: 31.2 stays 31.2, not 31,2 under a comma locale, and 12.5m
        /// becomes 12.5.
        /// </summary>
        private static string FormatValue(object value)
        {
            if (value == null)
            {
                return null;
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns at once. Because the request is stored on the instance, one instance carries one
        /// request at a time, and a second Post overwrites the stored body.
        /// </summary>
        private void Send(string method, Type resultType, byte[] body, string contentType)
        {
            this.method = method;
            this.resultType = resultType;
            this.body = body;
            this.contentType = contentType;
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object state) { BeginSend(); }));
        }

        private void BeginSend()
        {
            // A Cancel made before the queued work starts stops the request here, and no event is
            // raised.
            if (_isCancled)
            {
                return;
            }
            // The debug delay applies before every attempt, retries included, because OnTimeOut
            // calls BeginSend again.
            if (NetworkDAC.Delay > 0)
            {
                Thread.Sleep(NetworkDAC.Delay * 1000);
            }
            // The fake error fails at once, with no network use and no retry.
            if (NetworkDAC.isFakeError)
            {
                RaiseFailed(NetError(NetErrorWord));
                return;
            }
            HttpWebRequest req;
            try
            {
#pragma warning disable SYSLIB0014
                req = (HttpWebRequest)WebRequest.Create(new Uri(APIurl + method));
#pragma warning restore SYSLIB0014
                req.Method = "POST";
                req.ContentType = contentType;
                req.UserAgent = NetworkDAC.UserAgent;
                request = req;
                // answered is shared by the timer and both callbacks. Once an answer or a write
                // error arrives, the timer callback does nothing.
                bool[] answered = new bool[1];
                // A one-shot timer: it fires once after TimeOutTime and never repeats.
                Timer timer = new Timer(delegate(object state)
                {
                    if (!answered[0])
                    {
                        OnTimeOut(req);
                    }
                }, null, TimeOutTime, Timeout.Infinite);
                req.BeginGetRequestStream(new AsyncCallback(delegate(IAsyncResult ar)
                {
                    try
                    {
                        // The whole body is written in one call, and the response is then awaited
                        // through a second asynchronous callback.
                        using (Stream s = req.EndGetRequestStream(ar))
                        {
                            s.Write(body, 0, body.Length);
                        }
                        req.BeginGetResponse(new AsyncCallback(delegate(IAsyncResult ar2)
                        {
                            answered[0] = true;
                            timer.Dispose();
                            OnResponse(req, ar2);
                        }), null);
                    }
                    catch (WebException)
                    {
                        // A WebException while getting the stream or writing the body counts as a
                        // lost connection, not as a time-out, so it is never retried.
                        answered[0] = true;
                        timer.Dispose();
                        OnNoResponse(req);
                    }
                }), null);
            }
            catch (Exception)
            {
                // Errors while building the request, such as an invalid address from APIurl plus
                // method, fail at once.
                RaiseFailed(NetError(NetErrorWord));
            }
        }

        #endregion

        #region Answers

        /// <summary>
        /// Turns an answer into Completed or Failed. A 200 answer is parsed into resultType, or
        /// passed on as raw text when resultType is string. Any other status, such as 404 or 201,
        /// goes to Failed, carrying the server's SimpleMsg if the body parses as one.
        /// </summary>
        private void OnResponse(HttpWebRequest req, IAsyncResult ar)
        {
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)req.EndGetResponse(ar);
            }
            catch (WebException ex)
            {
                // EndGetResponse throws for error statuses, but the exception still carries the
                // server's response, and its body can be read. Only when there is no response at
                // all is it treated as a lost connection.
                response = ex.Response as HttpWebResponse;
                if (response == null)
                {
                    OnNoResponse(req);
                    return;
                }
            }
            // Answers from an aborted or replaced attempt, or arriving after Cancel, are dropped
            // before the body is read.
            if (request != req || _isCancled)
            {
                return;
            }
            string text;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                SimpleMsg msg = null;
                try
                {
                    msg = Newtonsoft.Json.JsonConvert.DeserializeObject<SimpleMsg>(text);
                }
                catch (Exception)
                {
                }
                // A body that does not parse as a SimpleMsg falls back to the fixed data-error
                // message.
                RaiseFailed(msg ?? NetError(DataErrorWord));
                return;
            }
            object result;
            try
            {
                // A result type of string skips JSON entirely, so callers such as the config and
                // OAuth tasks get the text exactly as it arrived.
                result = resultType == typeof(string) ? text : Newtonsoft.Json.JsonConvert.DeserializeObject(text, resultType);
            }
            catch (Exception)
            {
                // Malformed JSON fails with the data-error message instead of throwing on the
                // worker thread.
                RaiseFailed(NetError(DataErrorWord));
                return;
            }
            if (Completed != null)
            {
                Completed(this, new objEventArgs(result));
            }
        }

        /// <summary>
        /// Runs on the timer's thread. With Auto the limit is 2: retryCount goes from 0 to 1 to 2
        /// over two resends, and the third time-out raises Failed, so there are three attempts and
        /// at least 60 seconds of waiting. With AskForRetry, an OK sets the limit to retryCount
        /// plus 1, so each OK buys one more attempt. Cancel in the dialog makes the limit equal
        /// retryCount, and the request fails.
        /// </summary>
        private void OnTimeOut(HttpWebRequest req)
        {
            if (request != req || _isCancled)
            {
                return;
            }
            // The aborted request reports no answer; OnNoResponse sees it is stale and returns.
            request = null;
            req.Abort();
            int max = MaxRetry();
            if (retryType == RetryType.AskForRetry)
            {
                max = retryCount + (AskForRetry() ? 1 : 0);
            }
            if (retryCount < max)
            {
                retryCount++;
                if (retryType == RetryType.HINT || retryType == RetryType.Toast)
                {
                    ShowHint("超时重试");
                }
                if (Retring != null)
                {
                    // Retring gets the retry number as text, "1" for the first resend.
                    Retring(this, new objEventArgs(retryCount.ToString(CultureInfo.InvariantCulture)));
                }
                // The resend runs on this thread and reuses the stored body. request was already
                // cleared above, so the aborted attempt's callbacks drop out.
                BeginSend();
                return;
            }
            RaiseFailed(NetError("网络连接超时，请稍后再试"));
        }

        /// <summary>
        /// A lost connection fails at once and, unlike a time-out, is never retried. Clearing
        /// request makes any later callback of the same attempt drop out.
        /// </summary>
        private void OnNoResponse(HttpWebRequest req)
        {
            if (request != req || _isCancled)
            {
                return;
            }
            request = null;
            RaiseFailed(NetError(NetErrorWord));
        }

        /// <summary>
        /// How many times a request that timed out is sent again.
        /// </summary>
        private int MaxRetry()
        {
            // Of the thirteen members, the four listed with zero never resend, RetryOnce resends
            // once and the other eight resend twice.
            switch (retryType)
            {
                case RetryType.SILENCE:
                case RetryType.None:
                case RetryType.Disable:
                // AskForRetry starts at zero because OnTimeOut replaces the limit with the user's
                // answer.
                case RetryType.AskForRetry:
                    return 0;
                case RetryType.RetryOnce:
                    return 1;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Shows an OK/Cancel dialog on the UI thread and blocks the calling thread until the
        /// dialog is closed. It must never run on the UI thread itself, which would then wait on
        /// its own dispatcher.
        /// </summary>
        private bool AskForRetry()
        {
            bool retry = false;
            ManualResetEvent done = new ManualResetEvent(false);
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                retry = MessageBox.Show("网络连接超时，是否重试？", "", MessageBoxButton.OKCancel) == MessageBoxResult.OK;
                done.Set();
            });
            done.WaitOne();
            return retry;
        }

        private void ShowHint(string text)
        {
            if (Page == null)
            {
                return;
            }
            // The toast must be shown on the UI thread, so it is posted to the page's dispatcher,
            // and the caller does not wait for it.
            Page.Dispatcher.BeginInvoke(() =>
            {
                new Coding4Fun.Phone.Controls.ToastPrompt { Title = "", Message = text }.Show();
            });
        }

        /// <summary>
        /// Every failure built here carries the same title, with the reason in Content.
        /// </summary>
        private static SimpleMsg NetError(string content)
        {
            return new SimpleMsg { Title = NetErrorTitle, Content = content };
        }

        /// <summary>
        /// Every failure path ends here, and after Cancel nothing is raised. For HINT and Toast,
        /// the message's Content is also shown as a toast before Failed runs.
        /// </summary>
        private void RaiseFailed(SimpleMsg msg)
        {
            if (_isCancled)
            {
                return;
            }
            if (retryType == RetryType.HINT || retryType == RetryType.Toast)
            {
                ShowHint(msg.Content);
            }
            if (Failed != null)
            {
                Failed(this, new objEventArgs(msg));
            }
        }

        #endregion
    }
}
