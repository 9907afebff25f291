// Stand-in for Internet Explorer's mshtml interop assembly, which no package registry serves.
// It holds only the members that BrivoVel.Custom.HtmlElementExtension.Remove calls; the
// page-engine stand-in (stubs/mono-webkit) implements them on its own DOM.
namespace mshtml
{
    public interface HTMLDocument
    {
        object getElementById(string v);
    }

    public interface IHTMLDOMNode
    {
        IHTMLDOMNode parentNode { get; }

        IHTMLDOMNode removeNode(bool fDeep);
    }
}
