/*
 * Wraps the outcome of an UploadValues call for a queued request, pairing error, cancellation flag
 * and decoded text with its request.
 */
using System;
using System.Net;

namespace Custom.Net
{
    public class WebServiceQueueRequestCompletedArgs
    {
        #region Public vars

        public Exception Error { get; private set; }
        public bool Cancelled { get; private set; }
        public string Result { get; private set; }

        public bool DequeueRequest { get; set; }

        public WebServiceQueueRequest Request { get; private set; }

        #endregion

        #region Constructors

        public WebServiceQueueRequestCompletedArgs(UploadValuesCompletedEventArgs args, WebServiceQueueRequest request)
        {
            Error = args.Error;
            Cancelled = args.Cancelled;
            Request = request;
            // Starts true; a completion handler may set it false.
            DequeueRequest = true;
            // Result is read only on success, because UploadValuesCompletedEventArgs.Result throws
            // when the call failed or was cancelled; otherwise it is empty.
            if(Error == null && !Cancelled) Result = WebService.GetStringFromResponseData(args.Result);
            else Result = string.Empty;
        }

        #endregion
    }
}
