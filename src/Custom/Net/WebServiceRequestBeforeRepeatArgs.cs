/*
 * Event arguments where a handler sets SkipRepeat to true to skip repeating a request.
 */
namespace Custom.Net
{
    public class WebServiceRequestBeforeRepeatArgs
    {
        #region Public vars

        public bool SkipRepeat { get; set; }

        #endregion

        #region Constructors

        public WebServiceRequestBeforeRepeatArgs()
        {
            SkipRepeat = false;
        }
        #endregion
    }
}
