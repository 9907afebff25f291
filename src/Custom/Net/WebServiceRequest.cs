using System;
using System.Collections.Specialized;
using System.Net;
using System.Windows.Forms;

namespace Custom.Net
{
    /// <summary>
    /// Posts its parameters to a web service every interval until it is stopped.
    /// </summary>
    public class WebServiceRequest
    {
        #region Public vars

        public Uri Url { get; set; }
        public NameValueCollection Parameters { get; set; }

        public event WebServiceRequestBeforeSendDelegate BeforeSend;
        public event WebServiceRequestCompletedDelegate Completed;

        #endregion

        #region Private vars

        private Timer timer;
        private WebClient client;
        private string credentials;

        #endregion

        #region Constructor

        public WebServiceRequest(string url, int interval)
        {
            Url = new Uri(url);
            Parameters = new NameValueCollection();
            timer = new Timer();
            // Interval is in seconds, so 5 gives 5000 ms; a value below 1 makes the timer setter
            // throw.
            timer.Interval = interval * 1000;
            timer.Tick += (sender, e) => Send();
        }

        #endregion

        #region Public methods

        public void SetCredentials(string userName, string password)
        {
            credentials = WebService.CreateCredentialsString(userName, password);
        }

        /// <summary>
        /// Sends at once, then every interval.
        /// </summary>
        public void Start()
        {
            // The timer starts first, so the first tick comes one interval after this immediate
            // send.
            timer.Start();
            Send();
        }

        public void Stop()
        {
            timer.Stop();
            // Cancelling still raises the completion handler, which clears client and raises
            // Completed.
            if (client != null) client.CancelAsync();
        }

        #endregion

        #region Private methods

        private void Send()
        {
            // A request still in flight is not doubled.
            if (client != null) return;

            // Runs before the client is made, so handlers may still change Url and Parameters for
            // this post.
            BeforeSend?.Invoke(this);

            client = new WebClient();
            if (credentials != null) client.Headers[HttpRequestHeader.Authorization] = credentials;
            client.UploadValuesCompleted += (sender, e) =>
            {
                client.Dispose();
                // Clearing client lets the next tick send again; until then ticks are skipped.
                client = null;
                Completed?.Invoke(this, new WebServiceRequestCompletedArgs(e));
            };
            client.UploadValuesAsync(Url, "POST", Parameters);
        }

        #endregion
    }
}
