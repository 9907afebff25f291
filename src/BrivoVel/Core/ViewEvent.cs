/*
 * Callback signature for named view events that carry up to three untyped tags.
 */
namespace BrivoVel.Core
{
    public delegate void ViewEvent(object sender, string name, object tag, object tag2, object tag3);
}
