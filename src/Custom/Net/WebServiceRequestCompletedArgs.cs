/*
 * Wraps the outcome of an UploadValues call as error, cancellation flag and response text.
 */
using System;
using System.Net;

namespace Custom.Net
{
    public class WebServiceRequestCompletedArgs
    {
        #region Public vars

        public Exception Error { get; private set; }
        public bool Cancelled { get; private set; }
        public string Result { get; private set; }

        #endregion

        #region Constructors

        public WebServiceRequestCompletedArgs(UploadValuesCompletedEventArgs args)
        {
            Error = args.Error;
            Cancelled = args.Cancelled;
            // Result is read only on success, since the event args' Result throws otherwise;
            // failures give an empty string.
            if(Error == null && !Cancelled) Result = WebService.GetStringFromResponseData(args.Result);
            else Result = string.Empty;
        }

        #endregion
    }
}
