using Custom.Net;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Net.Http;
using System.Net.Security;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
#pragma warning disable CS0612
namespace Custom.Net
{
    // delegate - WebServiceRequestBeforeSendDelegate
    public delegate void WebServiceRequestBeforeSendDelegate(object sender);
    // delegate - WebServiceRequestCompletedDelegate
    public delegate void WebServiceRequestCompletedDelegate(object sender, WebServiceRequestCompletedArgs e);
    // delegate - WebServiceQueueRequestBeforeSendDelegate
    public delegate void WebServiceQueueRequestBeforeSendDelegate(object sender);
    // delegate - WebServiceQueueRequestCompletedDelegate
    public delegate void WebServiceQueueRequestCompletedDelegate(object sender, WebServiceQueueRequestCompletedArgs e);
}
