// Stand-in for Internet Explorer's page engine behind Mono's WebBrowser: it parses and keeps a
// DOM, raises element events, draws nothing and runs no script. This file is the document: one
// object for the browser's whole life, into which every page is loaded.
using System;
using System.Collections.Generic;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    internal class Document : Node, IDocument, mshtml.HTMLDocument
    {
        private const string EmptyPage = "<html><head></head><body></body></html>";
        private readonly WebBrowser browser;

        internal Document(WebBrowser browser) : base(null, NodeType.Document, null)
        {
            this.browser = browser;
            Load(EmptyPage);
        }

        /// <summary>
        /// Replaces the page with html; markup without an html element is put into one.
        /// </summary>
        internal void Load(string html)
        {
            RemoveChildren();
            HtmlParser.Parse(html, this);
            if (DocumentElement == null)
            {
                Element root = new Element(this, "html");
                while (children.Count > 0)
                    root.AppendChild(children[0]);
                AppendChild(root);
            }
        }

        /// <summary>
        /// Loads a new page (WebBrowser.DocumentText) and has the browser report it loaded.
        /// </summary>
        internal void LoadPage(string html)
        {
            Load(html);
            browser.PageLoaded();
        }

        internal void Clear()
        {
            Load(EmptyPage);
        }

        public IElement DocumentElement
        {
            get { return (IElement)children.Find(x => x is Element); }
        }

        public IElement Body
        {
            get
            {
                List<Element> found = new List<Element>();
                Element.Collect(this, "body", found);
                return found.Count > 0 ? found[0] : null;
            }
        }

        public string Title
        {
            get
            {
                List<Element> found = new List<Element>();
                Element.Collect(this, "title", found);
                return found.Count > 0 ? found[0].InnerText : string.Empty;
            }
            // Setting the title throws here; Internet Explorer's document lets it be set.
            set { throw new NotSupportedException(); }
        }

        public string Url
        {
            get { return "about:blank"; }
        }

        /// <summary>
        /// Always utf-8 and the setter throws here, where Internet Explorer reports the page's own
        /// charset and lets it be changed.
        /// </summary>
        public string Charset
        {
            get { return "utf-8"; }
            set { throw new NotSupportedException(); }
        }

        public IElement CreateElement(string tagName)
        {
            return new Element(this, tagName.ToLowerInvariant());
        }

        public IElement GetElementById(string id)
        {
            return Find(this, id);
        }

        object mshtml.HTMLDocument.getElementById(string v)
        {
            return Find(this, v);
        }

        private static Element Find(Node node, string id)
        {
            foreach (Node child in node.children)
            {
                Element element = child as Element;
                if (element == null)
                    continue;
                if (element.Attr("id") == id)
                    return element;
                Element found = Find(element, id);
                if (found != null)
                    return found;
            }
            return null;
        }

        public IElementCollection GetElementsByTagName(string tagName)
        {
            List<Element> found = new List<Element>();
            Element.Collect(this, tagName.ToLowerInvariant(), found);
            return new NodeList(found);
        }

        /// <summary>
        /// Writing to a loaded page starts a new one, as in Internet Explorer.
        /// </summary>
        public void Write(string text)
        {
            Load(text);
        }

        /// <summary>
        /// No script runs; every call returns null.
        /// </summary>
        public string InvokeScript(string script)
        {
            return null;
        }

        public event EventHandler LoadStopped
        {
            add { }
            remove { }
        }

        #region Not reached

        public IElement Active
        {
            get { throw new NotSupportedException(); }
        }

        public string ActiveLinkColor
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IElementCollection Anchors
        {
            get { throw new NotSupportedException(); }
        }

        public IElementCollection Applets
        {
            get { throw new NotSupportedException(); }
        }

        public string Background
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public string BackColor
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public string Cookie
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IDocumentType DocType
        {
            get { throw new NotSupportedException(); }
        }

        public string Domain
        {
            get { throw new NotSupportedException(); }
        }

        public string ForeColor
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IElementCollection Forms
        {
            get { throw new NotSupportedException(); }
        }

        public IElementCollection Images
        {
            get { throw new NotSupportedException(); }
        }

        public IDOMImplementation Implementation
        {
            get { throw new NotSupportedException(); }
        }

        public string LinkColor
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IElementCollection Links
        {
            get { throw new NotSupportedException(); }
        }

        public IStylesheetList Stylesheets
        {
            get { throw new NotSupportedException(); }
        }

        public string VisitedLinkColor
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public IWindow Window
        {
            get { throw new NotSupportedException(); }
        }

        public IAttribute CreateAttribute(string name)
        {
            throw new NotSupportedException();
        }

        public IElement GetElement(int x, int y)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
