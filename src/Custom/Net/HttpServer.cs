using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace Custom.Net
{
    /// <summary>
    /// Wraps an HttpListener that starts in the constructor. Start only begins the accept loop,
    /// which serves one request at a time on a worker thread.
    /// </summary>
    public class HttpServer : IDisposable
    {
        #region Constants

        public const string METHOD_GET = "GET";
        public const string METHOD_POST = "POST";
        public const string METHOD_PUT = "PUT";
        public const string METHOD_DELETE = "DELETE";

        #endregion

        #region Private vars

        private HttpListener Listener;
        private SynchronizationContext _synchronizationContext;
        private bool CancellationPending;
        private bool WaitingForResponse;

        #endregion

        #region Public vars

        public bool IsBusy { get; private set; }

        #endregion

        #region Constructors and destructor

        public HttpServer(string hostname, int port, string[] prefixes)
        {
            if(!HttpListener.IsSupported)
                throw new Exception("System is not supported HttpListener class. Windows XP SP2 or Server 2003 is required to use the HttpListener class.");
            Listener = new HttpListener();
            foreach (string prefix in prefixes) Listener.Prefixes.Add(prefix + "://" + hostname + ':' + port + "/");
            Listener.Start();
        }

        public HttpServer() : this("localhost", 8080, new string[]{"http"}) { }
        
        #endregion

        #region Public methods

        public void Start()
        {
            if(IsBusy) return;
            // Start must be called on the thread that should run Received handlers, such as the UI
            // thread.
            _synchronizationContext = SynchronizationContext.Current; //add this row for use event Received in main thread
            StartListening();
        }

        public void Stop()
        {
            if (!IsBusy) return;
            // Set first: Abort makes the waiting GetContext throw, and the loop ends on it quietly
            // only when cancellation is pending.
            CancellationPending = true;
            Listener.Abort();
        }

        #endregion

        #region Private methods

        private async void StartListening()
        {
            IsBusy = true;
            CancellationPending = false;

            // Start listening in a separate thread
            await ListeningProcess();

            IsBusy = false;
        }

        private async Task ListeningProcess()
        {
            await Task.Run(() =>
            {
                while (!CancellationPending)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = Listener.GetContext();
                    }
                    catch (Exception) when (CancellationPending)
                    {
                        break;
                    }
                    HttpListenerRequest request = context.Request;
                    HttpListenerResponse response = context.Response;

                    // Mono answers some requests itself (411 for a PUT without Content-Length) and
                    // still hands them on, their response already closed. Such a request is
                    // skipped: setting StatusCode on its response throws ObjectDisposedException.
                    try
                    {
                        response.StatusCode = 200;
                    }
                    catch (ObjectDisposedException)
                    {
                        continue;
                    }

                    HttpServerReceivedArgs args = new HttpServerReceivedArgs(request);

                    // When the handler is posted, OnReceived returns before it runs. The wait
                    // below holds the reply until the handler has set StatusCode and ResponseBody.
                    OnReceived(args);

                    // Sleep if response not ready
                    while (WaitingForResponse) Thread.Sleep(100);

                    // Send response
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(args.ResponseBody);
                    // The length is the UTF-8 byte count, not the character count. "é" is 1 char
                    // but 2 bytes.
                    response.ContentLength64 = buffer.Length;
                    response.StatusCode = args.StatusCode;
                    System.IO.Stream output = response.OutputStream;
                    output.Write(buffer, 0, buffer.Length);
                    // Closing the stream sends the response before the loop accepts the next
                    // request.
                    output.Close();
                }
            });
        }

        private void OnReceived(HttpServerReceivedArgs args)
        {
            // This is set before dispatch, so the loop waits even if the posted callback has not
            // run yet.
            WaitingForResponse = true;
            // If Start ran with no context, both sides are null on the worker thread, so the
            // handler runs inline there.
            if(_synchronizationContext == SynchronizationContext.Current)
            {
                Received?.Invoke(this, args);
                WaitingForResponse = false;
            }   
            else _synchronizationContext.Post(p =>
            {
                // Cleared even when the handler throws, so the loop sends the reply and goes on.
                try
                {
                    Received?.Invoke(this, args);
                }
                finally
                {
                    WaitingForResponse = false;
                }
            }, null);
        }
        #endregion

        #region Events

        /// <summary>
        /// Raised once per request. Handlers reply by setting StatusCode and ResponseBody on the
        /// args.
        /// </summary>
        public event HttpServerReceivedDelegate Received;
 
        public void Dispose()
        {
            // Abort disposes the listener, so it is followed by Close (which a closed listener
            // ignores), not Stop (which throws on it).
            CancellationPending = true;
            Listener.Abort();
            Listener.Close();
        }
        #endregion
    }
}
