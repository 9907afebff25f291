// Stand-in for Internet Explorer's page engine behind Mono's WebBrowser: it parses and keeps a
// DOM, raises element events, draws nothing and runs no script. This file is the element: its
// attributes as Internet Explorer reports them to HtmlElement, its text and markup, and the
// mshtml members HtmlElementExtension.Remove calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    internal class Element : Node, IElement, mshtml.IHTMLDOMNode
    {
        internal readonly string name;
        private readonly List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();

        internal Element(Document owner, string name) : base(owner, NodeType.Element, null)
        {
            this.name = name;
        }

        public override string LocalName
        {
            get { return name; }
        }

        public string TagName
        {
            get { return name.ToUpperInvariant(); }
        }

        #region Attributes

        /// <summary>
        /// "checked", "selected" and "disabled" read "True" or "False"; "value" is the current
        /// value of an input, textarea, select or option; a missing attribute reads "".
        /// </summary>
        public string GetAttribute(string attributeName)
        {
            string key = AttributeKey(attributeName);
            switch (key)
            {
                case "checked":
                case "disabled":
                    return Attr(key) != null ? "True" : "False";
                case "selected":
                    return IsSelected() ? "True" : "False";
                case "value":
                    return CurrentValue();
            }
            return Attr(key) ?? string.Empty;
        }

        /// <summary>
        /// "checked", "selected" and "disabled" are switched off by "" (or "false") and on by any
        /// other value; a textarea's "value" is its text and a select's "value" selects the
        /// option with that value.
        /// </summary>
        public void SetAttribute(string attributeName, string value)
        {
            string key = AttributeKey(attributeName);
            if (key == "checked" || key == "selected" || key == "disabled")
            {
                bool on = !string.IsNullOrEmpty(value) && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
                Element select = Select();
                if (key == "selected" && on && select != null && select.Attr("multiple") == null)
                {
                    foreach (Element option in select.Options())
                        option.SetAttr("selected", null);
                }
                SetAttr(key, on ? key : null);
            }
            else if (key == "value" && name == "textarea")
            {
                InnerText = value;
            }
            else if (key == "value" && name == "select")
            {
                bool found = false;
                foreach (Element option in Options())
                {
                    bool match = !found && option.CurrentValue() == value;
                    option.SetAttr("selected", match ? "selected" : null);
                    found |= match;
                }
            }
            else
            {
                SetAttr(key, value);
            }
        }

        public bool HasAttribute(string attributeName)
        {
            return Attr(AttributeKey(attributeName)) != null;
        }

        public bool Disabled
        {
            get { return Attr("disabled") != null; }
            set { SetAttr("disabled", value ? "disabled" : null); }
        }

        /// <summary>
        /// The inline style; null when the element has none, as Internet Explorer reports it.
        /// </summary>
        public string Style
        {
            get { return string.IsNullOrEmpty(Attr("style")) ? null : Attr("style"); }
            set { SetAttr("style", string.IsNullOrEmpty(value) ? null : value); }
        }

        internal string Attr(string key)
        {
            foreach (KeyValuePair<string, string> attribute in attributes)
            {
                if (attribute.Key == key)
                    return attribute.Value;
            }
            return null;
        }

        /// <summary>
        /// Sets the attribute in place, adds it at the end, or removes it when value is null.
        /// </summary>
        internal void SetAttr(string key, string value)
        {
            int index = attributes.FindIndex(x => x.Key == key);
            if (value == null)
            {
                if (index >= 0)
                    attributes.RemoveAt(index);
            }
            else if (index >= 0)
            {
                attributes[index] = new KeyValuePair<string, string>(key, value);
            }
            else
            {
                attributes.Add(new KeyValuePair<string, string>(key, value));
            }
        }

        private static string AttributeKey(string attributeName)
        {
            string key = attributeName.ToLowerInvariant();
            return key == "classname" ? "class" : key;
        }

        private string CurrentValue()
        {
            switch (name)
            {
                case "textarea":
                    return InnerText;
                case "select":
                    Element selected = SelectedOption();
                    return selected != null ? selected.CurrentValue() : string.Empty;
                case "option":
                    return Attr("value") ?? InnerText.Trim();
            }
            return Attr("value") ?? string.Empty;
        }

        /// <summary>
        /// In a select without "multiple" the selected option is the last one marked selected,
        /// or else the first one; elsewhere an option is selected when it is marked so.
        /// </summary>
        private bool IsSelected()
        {
            Element select = Select();
            if (name == "option" && select != null && select.Attr("multiple") == null)
                return select.SelectedOption() == this;
            return Attr("selected") != null;
        }

        private Element SelectedOption()
        {
            List<Element> options = Options();
            Element selected = options.Count > 0 ? options[0] : null;
            foreach (Element option in options)
            {
                if (option.Attr("selected") != null)
                    selected = option;
            }
            return selected;
        }

        private Element Select()
        {
            Node node = parent;
            while (node is Element && ((Element)node).name != "select")
                node = node.parent;
            return node as Element;
        }

        private List<Element> Options()
        {
            List<Element> options = new List<Element>();
            Collect(this, "option", options);
            return options;
        }

        #endregion

        #region Tree

        public IElement AppendChild(IElement child)
        {
            return (IElement)AppendChild((INode)child);
        }

        public IElementCollection Children
        {
            get { return new NodeList(children.FindAll(x => x is Element)); }
        }

        public IElementCollection All
        {
            get { return GetElementsByTagName("*"); }
        }

        public IElementCollection GetElementsByTagName(string tagName)
        {
            List<Element> found = new List<Element>();
            Collect(this, tagName.ToLowerInvariant(), found);
            return new NodeList(found);
        }

        /// <summary>
        /// Adds the descendants of node with the tag name ("*" for all) in document order.
        /// </summary>
        internal static void Collect(Node node, string tagName, List<Element> found)
        {
            foreach (Node child in node.children)
            {
                Element element = child as Element;
                if (element == null)
                    continue;
                if (tagName == "*" || element.name == tagName)
                    found.Add(element);
                Collect(element, tagName, found);
            }
        }

        #endregion

        #region Text and markup

        public string InnerText
        {
            get
            {
                StringBuilder result = new StringBuilder();
                WriteText(result);
                return result.ToString();
            }
            set
            {
                RemoveChildren();
                if (!string.IsNullOrEmpty(value))
                    AppendChild(new Node(owner, NodeType.Text, value));
            }
        }

        public string InnerHTML
        {
            get
            {
                StringBuilder html = new StringBuilder();
                WriteChildrenHtml(html);
                return html.ToString();
            }
            set
            {
                RemoveChildren();
                HtmlParser.Parse(value, this);
            }
        }

        /// <summary>
        /// Setting it on the document element loads a new page into the same document (that is
        /// what WebBrowser.DocumentText does under Mono); elsewhere the element is replaced by the
        /// parsed markup.
        /// </summary>
        public string OuterHTML
        {
            get
            {
                StringBuilder html = new StringBuilder();
                WriteHtml(html);
                return html.ToString();
            }
            set
            {
                if (parent == null)
                    throw new NotSupportedException();
                if (parent == owner)
                {
                    owner.LoadPage(value);
                    return;
                }
                Element holder = new Element(owner, parent is Element ? ((Element)parent).name : "div");
                HtmlParser.Parse(value, holder);
                while (holder.children.Count > 0)
                    parent.InsertBefore(holder.children[0], this);
                Detach();
            }
        }

        internal override void WriteHtml(StringBuilder html)
        {
            html.Append('<').Append(name);
            foreach (KeyValuePair<string, string> attribute in attributes)
                html.Append(' ').Append(attribute.Key).Append("=\"").Append(attribute.Value.Replace("&", "&amp;").Replace("\"", "&quot;")).Append('"');
            html.Append('>');
            if (HtmlParser.IsVoid(name))
                return;
            WriteChildrenHtml(html);
            html.Append("</").Append(name).Append('>');
        }

        internal override void WriteText(StringBuilder result)
        {
            if (HtmlParser.IsRawText(name))
                return;
            foreach (Node child in children)
                child.WriteText(result);
        }

        #endregion

        #region Focus and events

        /// <summary>
        /// Only runs the focus handlers; nothing takes focus here, unlike Internet Explorer.
        /// </summary>
        public void Focus()
        {
            FireEvent("focus");
        }

        public void Blur()
        {
            FireEvent("blur");
        }

        #endregion

        #region mshtml

        mshtml.IHTMLDOMNode mshtml.IHTMLDOMNode.parentNode
        {
            get { return parent as mshtml.IHTMLDOMNode; }
        }

        /// <summary>
        /// fDeep is ignored and the children always leave with the element; in Internet Explorer
        /// removeNode(false) leaves them in the document.
        /// </summary>
        mshtml.IHTMLDOMNode mshtml.IHTMLDOMNode.removeNode(bool fDeep)
        {
            Detach();
            return this;
        }

        #endregion

        #region Layout (nothing is drawn)

        /// <summary>
        /// Layout sizes and offsets are always 0 here, where Internet Explorer gives the rendered
        /// values.
        /// </summary>
        public int ClientWidth
        {
            get { return 0; }
        }

        public int ClientHeight
        {
            get { return 0; }
        }

        public int ScrollHeight
        {
            get { return 0; }
        }

        public int ScrollWidth
        {
            get { return 0; }
        }

        public int ScrollLeft
        {
            get { return 0; }
            // Assignments are dropped and the getter stays 0; Internet Explorer scrolls the
            // element.
            set { }
        }

        public int ScrollTop
        {
            get { return 0; }
            set { }
        }

        public int OffsetHeight
        {
            get { return 0; }
        }

        public int OffsetWidth
        {
            get { return 0; }
        }

        public int OffsetLeft
        {
            get { return 0; }
        }

        public int OffsetTop
        {
            get { return 0; }
        }

        public IElement OffsetParent
        {
            get { return null; }
        }

        /// <summary>
        /// Does nothing here, where Internet Explorer scrolls the element into view.
        /// </summary>
        public void ScrollIntoView(bool alignWithTop)
        {
        }

        #endregion

        #region Not reached

        /// <summary>
        /// Throws here; Internet Explorer reads and writes an element's outer text.
        /// </summary>
        public string OuterText
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public int TabIndex
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        public Stream ContentStream
        {
            get { throw new NotSupportedException(); }
        }

        #endregion
    }
}
