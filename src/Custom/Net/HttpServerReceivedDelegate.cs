/*
 * Handler signature that takes the sender and the arguments of a received HTTP request.
 */
namespace Custom.Net
{
    public delegate void HttpServerReceivedDelegate(object sender, HttpServerReceivedArgs e);
}
