/*
 * Captures an incoming HTTP request for a Received handler: the raw URL and its slash-separated
 * parts, the method, the headers and the form-encoded body parameters. The handler sets StatusCode
 * and ResponseBody for the reply.
 */
using System;
using System.Net;
using System.Collections.Specialized;

namespace Custom.Net
{
    public class HttpServerReceivedArgs
    {
        #region Public vars

        public string SubUrl { get; private set; }
        public string[] SubUrlParts {  get; private set; }
        public string HttpMethod { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public NameValueCollection Parameters { get; private set; } = new NameValueCollection();

        public int StatusCode { get; set; } = 200;
        public string ResponseBody { get; set; } = "";

        #endregion

        public HttpServerReceivedArgs(HttpListenerRequest request)
        {
            SubUrl = request.RawUrl;
            // Outer slashes are trimmed first, so "/api/items/" gives ["api","items"] and "/"
            // gives one empty string; RawUrl keeps any query string in the last part.
            SubUrlParts = SubUrl.Trim('/').Split('/');
            HttpMethod = request.HttpMethod;
            Headers = request.Headers;

            // Parse parameters
            string Content = "";
            using (System.IO.Stream body = request.InputStream)
            {
                using(System.IO.StreamReader reader = new System.IO.StreamReader(body, System.Text.Encoding.UTF8))
                {
                    Content = reader.ReadToEnd().Trim();
                }
            }
            // Bodies of two or fewer characters are skipped; the shortest pair, "a=b", has three.
            if(Content.Length > 2)
            {
                string[] splitContent = Content.Split('&');
                foreach(string item in splitContent)
                {
                    string[] keyValue = item.Split('=');
                    // Pieces without exactly one '=' are dropped, such as "flag" or "a=b=c"; a
                    // repeated key adds another value under the same name.
                    if(keyValue.Length == 2) Parameters.Add(System.Web.HttpUtility.UrlDecode(keyValue[0], System.Text.Encoding.UTF8), System.Web.HttpUtility.UrlDecode(keyValue[1], System.Text.Encoding.UTF8));
                }
            }
        }
    }
}
