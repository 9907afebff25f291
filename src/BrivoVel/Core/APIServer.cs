/*
 * Runs a local HTTP server and sends each request through a media-type check, a credential check
 * and then the API views in turn. A request that passes both checks is answered by the first view
 * whose Process claims it, or gets 404. The views are built along with the server, and their base
 * constructor opens the shared database connection, so View.Init must run before this class is
 * constructed.
 */
using Custom.Net;
using System;
using System.Linq;

namespace BrivoVel.Core
{
    public class APIServer
    {
        private HttpServer HttpServer;
        private APIView[] Views = new APIView[] { new API.CRAPI(), new API.UserAPI(), new API.ProviderAPI(), new API.UnitAPI() };

        public APIServer(int port)
        {
            HttpServer = new HttpServer("localhost", port, new string[] { "http" });
            HttpServer.Received += HttpServer_Received;
            HttpServer.Start();
        }

        void HttpServer_Received(object sender, HttpServerReceivedArgs e)
        {
            if (!e.Headers.AllKeys.Contains("Accept") || e.Headers["Accept"].Split(',').Select(type => type.Split(';')[0].Trim()).Contains("application/json"))
            {
                if (e.Headers.AllKeys.Contains("Authorization"))
                {
                    if (!Authorization(e.Headers["Authorization"]))
                    {
                        e.StatusCode = 401;
                        e.ResponseBody = "Unauthorized";
                        return;
                    }
                }
                else
                {
                    e.StatusCode = 401;
                    e.ResponseBody = "Unauthorized";
                    return;
                }


                // 404 is the default and is replaced only when a view handles the request. Views
                // are tried in array order and the first match wins.
                e.StatusCode = 404;
                e.ResponseBody = "Not Found";

                foreach (var view in Views)
                {
                    if (view.Process(e))
                    {
                        e.StatusCode = 200;
                        e.ResponseBody = view.ResponseBody;
                        break;
                    }
                }
            }
            else
            {
                e.StatusCode = 415;
                e.ResponseBody = "Unsupported Media Type";
            }
        }

        private bool Authorization(string authorizationData)
        {
            // The header is expected as two Base64 parts joined by ':'. Invalid Base64 throws, and
            // the catch below turns that into false.
            string[] credentials = authorizationData.Split(':');

            if (credentials.Length == 2)
            {
                try
                {
                    string username = Custom.Text.Base64Decode(credentials[0]);
                    string password = Custom.Text.Base64Decode(credentials[1]);

                    return APIView.Authorization(username, password);
                }
                catch
                { }
            }

            return false;
        }
    }
}
