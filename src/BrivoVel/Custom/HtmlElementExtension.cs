/*
 * Extension methods that edit a WinForms HtmlElement's class list, inline style and disabled
 * attribute by rewriting the attribute text. Class and style edits split the current text into
 * tokens or declarations, drop or replace the matches, and join the rest back. As a result,
 * repeated calls do not pile up duplicates. Show and Hide are built on the style helpers, and
 * Remove deletes a node above the element.
 */
using mshtml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BrivoVel.Custom
{
    public static class HtmlElementExtension
    {
        public static void AddClass(this HtmlElement element, string className)
        {
            // The className attribute holds the space-separated class list. A class already
            // present is not added twice. An empty list gains a leading space, so "" plus "x"
            // gives " x".
            string currentClassName = element.GetAttribute("className").Trim();

            if (Array.Exists(currentClassName.Split(' '), x => x == className) == false)
                currentClassName += " " + className;

            element.SetAttribute("className", currentClassName);
        }

        public static void RemoveClass(this HtmlElement element, string className)
        {
            string[] classNames = element.GetAttribute("className").Trim().Split(' ');
            StringBuilder classes = new StringBuilder();

            // Empty tokens from repeated spaces are skipped, so "a  b c" without "b" becomes "a
            // c".
            for (int i = 0; i < classNames.Length; i++)
            {
                classNames[i] = classNames[i].Trim();

                if (classNames[i].Length > 0 && classNames[i] != className)
                {
                    classes.Append(classNames[i] + " ");
                }
            }

            // Drops the trailing space left by the last append.
            if (classes.Length > 0) classes.Remove(classes.Length - 1, 1);

            element.SetAttribute("className", classes.ToString());
        }

        public static void SetStyle(this HtmlElement element, string styleName, string styleValue)
        {
            styleName = styleName.Trim();
            styleValue = styleValue.Trim();

            // With no inline style, the new declaration becomes the whole style.
            if (element.Style == null)
            {
                element.Style = styleName + ":" + styleValue;
                return;
            }

            List<string> styles = new List<string>();
            string[] currentStyles = element.Style.Trim().Split(';');

            for (int i = 0; i < currentStyles.Length; i++)
            {
                currentStyles[i] = currentStyles[i].Trim();

                if (currentStyles[i].Length > 0)
                {

                    // The name is compared exactly as written before ':'. A declaration written as
                    // "display : block" therefore does not match "display" and is kept.
                    if (currentStyles[i].Split(':')[0] == styleName)
                    {
                        styles.Add(styleName + ":" + styleValue);
                    }
                    else
                    {
                        styles.Add(currentStyles[i]);
                    }
                }
            }

            // The declaration is appended only when none was replaced. For example, "color:red;
            // display:block" with display set to none gives "color:red;display:none".
            if (!styles.Contains(styleName + ":" + styleValue))
                styles.Add(styleName + ":" + styleValue);

            element.Style = String.Join(";", styles);
        }

        public static void RemoveStyle(this HtmlElement element, string styleName)
        {
            if (element.Style != null)
            {
                styleName = styleName.Trim();
                List<string> styles = new List<string>();
                string[] currentStyles = element.Style.Trim().Split(';');

                for (int i = 0; i < currentStyles.Length; i++)
                {
                    currentStyles[i] = currentStyles[i].Trim();

                    if (currentStyles[i].Length > 0 && currentStyles[i].Split(':')[0] != styleName)
                    {
                        styles.Add(currentStyles[i]);
                    }
                }

                element.Style = String.Join(";", styles);
            }
        }


        public static void Show(this HtmlElement element)
        {
            element.RemoveStyle("display");
        }

        public static void Hide(this HtmlElement element)
        {
            // The !important flag makes this hiding win over other display rules, and Show removes
            // the whole display declaration.
            element.SetStyle("display", "none !important");
        }

        public static void Enable(this HtmlElement element)
        {
            element.SetAttribute("disabled", String.Empty);
        }

        public static void Disable(this HtmlElement element)
        {
            element.SetAttribute("disabled", "disabled");
        }

        public static void Remove(this HtmlElement element)
        {
            // Looks the element up again by Id in the underlying mshtml document and removes the
            // node two levels above it, together with all its children.
            try
            {
                ((element.Document.DomDocument as HTMLDocument).getElementById(element.Id) as IHTMLDOMNode).parentNode.parentNode.removeNode(true);
            }
            catch (NotSupportedException)
            {
                // Mono's HtmlDocument gives no mshtml document; the row goes through its own DOM.
                element.Parent.Parent.OuterHtml = string.Empty;
            }
        }
    }
}
