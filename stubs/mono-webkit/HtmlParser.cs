// Stand-in for Internet Explorer's page engine behind Mono's WebBrowser: it parses and keeps a
// DOM, raises element events, draws nothing and runs no script. This file is its HTML parser:
// elements, attributes, text, void elements, comments and entities; script and style contents
// are kept as raw text. It is enough for the program's pages, not a full HTML5 parser.
using System;
using System.Collections.Generic;
using System.Net;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    internal static class HtmlParser
    {
        private static readonly HashSet<string> VoidTags = new HashSet<string>
        {
            "area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr"
        };

        /// <summary>
        /// A start tag of the key closes the current element while its tag is one of the values
        /// (an unclosed li before the next li, and so on).
        /// </summary>
        private static readonly Dictionary<string, string[]> ImpliedEnds = new Dictionary<string, string[]>
        {
            { "li", new[] { "li" } },
            { "option", new[] { "option" } },
            { "p", new[] { "p" } },
            { "dt", new[] { "dt", "dd" } },
            { "dd", new[] { "dt", "dd" } },
            { "tr", new[] { "td", "th", "tr" } },
            { "td", new[] { "td", "th" } },
            { "th", new[] { "td", "th" } }
        };

        internal static bool IsVoid(string tagName)
        {
            return VoidTags.Contains(tagName);
        }

        /// <summary>
        /// Elements whose content is kept as it is written, without entities or tags.
        /// </summary>
        internal static bool IsRawText(string tagName)
        {
            return tagName == "script" || tagName == "style";
        }

        /// <summary>
        /// Parses html and appends the nodes to root.
        /// </summary>
        internal static void Parse(string html, Node root)
        {
            if (html == null)
                return;

            Document owner = root as Document ?? root.owner;
            List<Node> open = new List<Node> { root };
            int length = html.Length;
            int position = 0;

            while (position < length)
            {
                Node current = open[open.Count - 1];
                int start = NextMarkup(html, position);
                if (start > position)
                    current.AppendChild(new Node(owner, NodeType.Text, Decode(html.Substring(position, start - position))));
                if (start >= length)
                    break;

                char next = html[start + 1];
                if (next == '!' && string.CompareOrdinal(html, start, "<!--", 0, 4) == 0)
                {
                    int end = html.IndexOf("-->", start + 4, StringComparison.Ordinal);
                    if (end < 0)
                        end = length;
                    current.AppendChild(new Node(owner, NodeType.Comment, html.Substring(start + 4, end - start - 4)));
                    position = Math.Min(end + 3, length);
                }
                else if (next == '!' || next == '?')
                {
                    // A doctype or processing instruction is skipped.
                    position = After(html, '>', start);
                }
                else if (next == '/')
                {
                    int end = html.IndexOf('>', start);
                    if (end < 0)
                        end = length;
                    string tagName = html.Substring(start + 2, end - start - 2).Trim().ToLowerInvariant();
                    for (int i = open.Count - 1; i > 0; i--)
                    {
                        if (((Element)open[i]).name == tagName)
                        {
                            open.RemoveRange(i, open.Count - i);
                            break;
                        }
                    }
                    position = Math.Min(end + 1, length);
                }
                else
                {
                    position = StartTag(html, start, owner, open);
                }
            }
        }

        /// <summary>
        /// Reads the start tag at start, adds its element and returns the position after it (and
        /// after the content of a script, style, textarea or title).
        /// </summary>
        private static int StartTag(string html, int start, Document owner, List<Node> open)
        {
            int length = html.Length;
            int position = start + 1;
            while (position < length && !char.IsWhiteSpace(html[position]) && html[position] != '>' && html[position] != '/')
                position++;
            Element element = new Element(owner, html.Substring(start + 1, position - start - 1).ToLowerInvariant());

            bool selfClosing = false;
            while (position < length)
            {
                char c = html[position];
                if (char.IsWhiteSpace(c))
                {
                    position++;
                    continue;
                }
                if (c == '>')
                {
                    position++;
                    break;
                }
                if (c == '/')
                {
                    selfClosing = position + 1 < length && html[position + 1] == '>';
                    position++;
                    continue;
                }

                int nameStart = position;
                while (position < length && !char.IsWhiteSpace(html[position]) && html[position] != '=' && html[position] != '>' && html[position] != '/')
                    position++;
                string attributeName = html.Substring(nameStart, position - nameStart).ToLowerInvariant();
                while (position < length && char.IsWhiteSpace(html[position]))
                    position++;

                string value = string.Empty;
                if (position < length && html[position] == '=')
                {
                    position++;
                    while (position < length && char.IsWhiteSpace(html[position]))
                        position++;
                    if (position < length && (html[position] == '"' || html[position] == '\''))
                    {
                        int end = html.IndexOf(html[position], position + 1);
                        if (end < 0)
                            end = length;
                        value = html.Substring(position + 1, end - position - 1);
                        position = Math.Min(end + 1, length);
                    }
                    else
                    {
                        int valueStart = position;
                        while (position < length && !char.IsWhiteSpace(html[position]) && html[position] != '>')
                            position++;
                        value = html.Substring(valueStart, position - valueStart);
                    }
                }
                if (attributeName.Length > 0 && element.Attr(attributeName) == null)
                    element.SetAttr(attributeName, Decode(value));
            }

            string[] closes;
            if (ImpliedEnds.TryGetValue(element.name, out closes))
            {
                while (open.Count > 1 && Array.IndexOf(closes, ((Element)open[open.Count - 1]).name) >= 0)
                    open.RemoveAt(open.Count - 1);
            }
            open[open.Count - 1].AppendChild(element);

            if (IsRawText(element.name) || element.name == "textarea" || element.name == "title")
            {
                int end = html.IndexOf("</" + element.name, position, StringComparison.OrdinalIgnoreCase);
                if (end < 0)
                    end = length;
                if (end > position)
                {
                    string content = html.Substring(position, end - position);
                    element.AppendChild(new Node(owner, NodeType.Text, IsRawText(element.name) ? content : Decode(content)));
                }
                return end < length ? After(html, '>', end) : length;
            }

            if (!selfClosing && !IsVoid(element.name))
                open.Add(element);
            return position;
        }

        /// <summary>
        /// The position of the next '&lt;' that starts a tag, comment or declaration, or the
        /// length of html; any other '&lt;' is text.
        /// </summary>
        private static int NextMarkup(string html, int position)
        {
            int start = html.IndexOf('<', position);
            while (start >= 0 && start + 1 < html.Length)
            {
                char next = html[start + 1];
                if (char.IsLetter(next) || next == '/' || next == '!' || next == '?')
                    return start;
                start = html.IndexOf('<', start + 1);
            }
            return html.Length;
        }

        private static int After(string html, char c, int position)
        {
            int end = html.IndexOf(c, position);
            return end < 0 ? html.Length : end + 1;
        }

        private static string Decode(string text)
        {
            return text.IndexOf('&') < 0 ? text : WebUtility.HtmlDecode(text);
        }
    }
}
