/*
 * Describes one queued web service call: a target URL, the form values to post and a
 * caller-defined Tag.
 */
using System;
using System.Collections.Specialized;

namespace Custom.Net
{
    public class WebServiceQueueRequest
    {
        #region Public vars

        public Uri Url { get; private set; }
	    public NameValueCollection Parameters { get; set; }

        public object Tag { get; set; }

        #endregion
 
        #region Constructor

        public WebServiceQueueRequest(string url)
        {
            // The Uri constructor throws on a malformed or relative address, so a bad URL fails
            // here.
            Url = new Uri(url);
            Parameters = new NameValueCollection();
        }

        #endregion
    }
}
