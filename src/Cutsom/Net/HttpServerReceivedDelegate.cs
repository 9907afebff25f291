using Custom.Component;
using Custom.Net;
using System.Data.SQLite;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Security;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
namespace Cutsom.Net
{    
    // delegate - HttpServerReceivedDelegate
    public delegate void HttpServerReceivedDelegate(object sender, HttpServerReceivedArgs e);
}
