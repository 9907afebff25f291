/*
 * Handler signatures for single and queued web service requests: a before-send callback that takes
 * only the sender, and a completion callback that also takes result arguments.
 */
namespace Custom.Net
{
    public delegate void WebServiceRequestBeforeSendDelegate(object sender);
    public delegate void WebServiceRequestCompletedDelegate(object sender, WebServiceRequestCompletedArgs e);
    public delegate void WebServiceQueueRequestBeforeSendDelegate(object sender);
    public delegate void WebServiceQueueRequestCompletedDelegate(object sender, WebServiceQueueRequestCompletedArgs e);
}
