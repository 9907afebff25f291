// Stand-in for Internet Explorer's page engine behind Mono's WebBrowser: it parses and keeps a
// DOM, raises element events, draws nothing and runs no script. This file holds what every node
// has: its place in the tree and its event handlers (text and comment nodes are plain Nodes).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    /// <summary>
    /// In this stub Attributes throws NotSupportedException for every node, where a DOM node would
    /// give its attribute collection (empty or null for text and comment nodes).
    /// </summary>
    internal class Node : INode
    {
        internal readonly Document owner;
        internal readonly List<Node> children = new List<Node>();
        internal Node parent;
        internal string text;
        private readonly NodeType type;
        private Dictionary<string, List<Delegate>> handlers;

        internal Node(Document owner, NodeType type, string text)
        {
            this.owner = owner;
            this.type = type;
            this.text = text;
        }

        public IAttributeCollection Attributes
        {
            get { throw new NotSupportedException(); }
        }

        public INodeList ChildNodes
        {
            get { return new NodeList(children); }
        }

        public INode FirstChild
        {
            get { return children.Count > 0 ? children[0] : null; }
        }

        public INode LastChild
        {
            get { return children.Count > 0 ? children[children.Count - 1] : null; }
        }

        public virtual string LocalName
        {
            get { return null; }
        }

        public INode Next
        {
            get { return Sibling(1); }
        }

        public IDocument Owner
        {
            get { return owner; }
        }

        public INode Parent
        {
            get { return parent; }
        }

        public INode Previous
        {
            get { return Sibling(-1); }
        }

        public NodeType Type
        {
            get { return type; }
        }

        public string Value
        {
            get { return text; }
            set { text = value; }
        }

        public IntPtr AccessibleObject
        {
            get { return IntPtr.Zero; }
        }

        public INode AppendChild(INode child)
        {
            return InsertBefore(child, null);
        }

        public INode InsertBefore(INode newChild, INode refChild)
        {
            Node node = (Node)newChild;
            node.Detach();
            // InsertBefore first detaches the child from any parent, as the DOM does; a refChild
            // that is not a child here gives IndexOf -1 and an ArgumentOutOfRangeException from
            // List.Insert, where the DOM raises a not-found error.
            children.Insert(refChild == null ? children.Count : children.IndexOf((Node)refChild), node);
            node.parent = this;
            return node;
        }

        public INode ReplaceChild(INode newChild, INode oldChild)
        {
            // ReplaceChild always throws NotSupportedException in this stub, whereas the DOM puts
            // newChild in oldChild's place and returns oldChild.
            throw new NotSupportedException();
        }

        public INode RemoveChild(INode child)
        {
            ((Node)child).Detach();
            return child;
        }

        internal void Detach()
        {
            if (parent != null)
            {
                parent.children.Remove(this);
                parent = null;
            }
        }

        internal void RemoveChildren()
        {
            while (children.Count > 0)
                children[children.Count - 1].Detach();
        }

        private Node Sibling(int step)
        {
            if (parent == null)
                return null;
            int index = parent.children.IndexOf(this) + step;
            return index >= 0 && index < parent.children.Count ? parent.children[index] : null;
        }

        #region Events

        public event NodeEventHandler Click { add { AddHandler("click", value); } remove { RemoveHandler("click", value); } }
        public event NodeEventHandler DoubleClick { add { AddHandler("dblclick", value); } remove { RemoveHandler("dblclick", value); } }
        public event NodeEventHandler KeyDown { add { AddHandler("keydown", value); } remove { RemoveHandler("keydown", value); } }
        public event NodeEventHandler KeyPress { add { AddHandler("keypress", value); } remove { RemoveHandler("keypress", value); } }
        public event NodeEventHandler KeyUp { add { AddHandler("keyup", value); } remove { RemoveHandler("keyup", value); } }
        public event NodeEventHandler MouseDown { add { AddHandler("mousedown", value); } remove { RemoveHandler("mousedown", value); } }
        public event NodeEventHandler MouseEnter { add { AddHandler("mouseenter", value); } remove { RemoveHandler("mouseenter", value); } }
        public event NodeEventHandler MouseLeave { add { AddHandler("mouseleave", value); } remove { RemoveHandler("mouseleave", value); } }
        public event NodeEventHandler MouseMove { add { AddHandler("mousemove", value); } remove { RemoveHandler("mousemove", value); } }
        public event NodeEventHandler MouseOver { add { AddHandler("mouseover", value); } remove { RemoveHandler("mouseover", value); } }
        public event NodeEventHandler MouseUp { add { AddHandler("mouseup", value); } remove { RemoveHandler("mouseup", value); } }
        public event NodeEventHandler OnFocus { add { AddHandler("focus", value); } remove { RemoveHandler("focus", value); } }
        public event NodeEventHandler OnBlur { add { AddHandler("blur", value); } remove { RemoveHandler("blur", value); } }

        public void AttachEventHandler(string eventName, EventHandler handler)
        {
            AddHandler(eventName, handler);
        }

        public void DetachEventHandler(string eventName, EventHandler handler)
        {
            RemoveHandler(eventName, handler);
        }

        public void AttachEventHandler(string eventName, Delegate handler)
        {
            AddHandler(eventName, handler);
        }

        public void DetachEventHandler(string eventName, Delegate handler)
        {
            RemoveHandler(eventName, handler);
        }

        /// <summary>
        /// Raises the named event ("onclick" and "click" are the same) on this node only; the
        /// typed events and the handlers attached by name run alike.
        /// </summary>
        public void FireEvent(string eventName)
        {
            List<Delegate> list;
            if (handlers == null || !handlers.TryGetValue(EventKey(eventName), out list))
                return;

            foreach (Delegate handler in list.ToArray())
            {
                if (handler is NodeEventHandler)
                    ((NodeEventHandler)handler)(this, new NodeEventArgs(this));
                else if (handler is EventHandler)
                    ((EventHandler)handler)(this, EventArgs.Empty);
                else
                    handler.DynamicInvoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A handler already attached is not attached again: Mono's HtmlElement attaches its own
        /// relay once for every handler added to one of its events, and that relay runs all of
        /// them, so a second copy would run each handler twice.
        /// </summary>
        private void AddHandler(string eventName, Delegate handler)
        {
            if (handler == null)
                return;
            if (handlers == null)
                handlers = new Dictionary<string, List<Delegate>>();

            string key = EventKey(eventName);
            List<Delegate> list;
            if (!handlers.TryGetValue(key, out list))
                handlers[key] = list = new List<Delegate>();
            if (!list.Contains(handler))
                list.Add(handler);
        }

        private void RemoveHandler(string eventName, Delegate handler)
        {
            List<Delegate> list;
            if (handlers != null && handlers.TryGetValue(EventKey(eventName), out list))
                list.Remove(handler);
        }

        private static string EventKey(string eventName)
        {
            string key = eventName.ToLowerInvariant();
            return key.StartsWith("on") ? key.Substring(2) : key;
        }

        #endregion

        #region Text and markup

        internal virtual void WriteHtml(StringBuilder html)
        {
            if (type == NodeType.Comment)
                html.Append("<!--").Append(text).Append("-->");
            else if (parent is Element && HtmlParser.IsRawText(((Element)parent).name))
                html.Append(text);
            else
                html.Append(WebUtility.HtmlEncode(text));
        }

        internal virtual void WriteText(StringBuilder result)
        {
            if (type == NodeType.Text)
                result.Append(text);
        }

        internal void WriteChildrenHtml(StringBuilder html)
        {
            foreach (Node child in children)
                child.WriteHtml(html);
        }

        #endregion
    }

    /// <summary>
    /// A snapshot of nodes; serves as ChildNodes, Children, All and the results of
    /// GetElementsByTagName.
    /// </summary>
    internal class NodeList : ArrayList, IElementCollection
    {
        internal NodeList(ICollection nodes) : base(nodes)
        {
        }

        INode INodeList.this[int index]
        {
            get { return (INode)this[index]; }
            set { this[index] = value; }
        }

        IElement IElementCollection.this[int index]
        {
            get { return (IElement)this[index]; }
            set { this[index] = value; }
        }
    }
}
