namespace Cutsom.Net
{
    public delegate void HttpServerReceivedDelegate(object sender, HttpServerReceivedArgs e);
}
