// Part of the "mono-webkit" engine stand-in (see WebBrowser.cs): the parsed document, its elements
// and element lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class Node : INode
    {
        internal readonly List<Node> m_children = new List<Node>();
        internal Node m_parent;
        internal Document m_owner;
        internal string m_text;

        /// <summary>
        /// Each call copies the current children into a new list, unlike a browser DOM, whose
        /// childNodes is live; GetElementsByTagName also returns such a snapshot.
        /// </summary>
        public INodeList ChildNodes { get { return new ElementCollection(m_children); } }
        public INode FirstChild { get { return m_children.Count > 0 ? m_children[0] : null; } }
        public INode LastChild { get { return m_children.Count > 0 ? m_children[m_children.Count - 1] : null; } }
        public virtual string LocalName { get { return "#text"; } }
        public INode Parent { get { return m_parent; } }
        public IDocument Owner { get { return m_owner; } }
        public string Value { get { return m_text; } set { m_text = value; } }

        public INode AppendChild(INode child)
        {
            Node node = (Node)child;
            node.m_parent = this;
            m_children.Add(node);
            return child;
        }

        /// <summary>
        /// The text of this node and all below it, in document order.
        /// </summary>
        internal void CollectText(StringBuilder text)
        {
            if (m_text != null) text.Append(m_text);
            foreach (Node child in m_children) child.CollectText(text);
        }

        /// <summary>
        /// The elements below this node with the tag name ("*" for all), in document order.
        /// </summary>
        public IElementCollection GetElementsByTagName(string id)
        {
            List<Node> found = new List<Node>();
            CollectElements(id, found);
            return new ElementCollection(found);
        }

        internal void CollectElements(string tagName, List<Node> found)
        {
            foreach (Node child in m_children)
            {
                Element element = child as Element;
                if (element != null && (tagName == "*" || string.Equals(element.TagName, tagName, StringComparison.OrdinalIgnoreCase)))
                    found.Add(element);
                child.CollectElements(tagName, found);
            }
        }

        /// <summary>
        /// Here and in Element and Document, the members that throw NotSupportedException are
        /// supported by a browser DOM, and the event accessors accept handlers but never raise
        /// them.
        /// </summary>
        IntPtr INode.AccessibleObject { get { throw new NotSupportedException(); } }
        IAttributeCollection INode.Attributes { get { throw new NotSupportedException(); } }
        INode INode.Next { get { throw new NotSupportedException(); } }
        INode INode.Previous { get { throw new NotSupportedException(); } }
        NodeType INode.Type { get { throw new NotSupportedException(); } }
        void INode.AttachEventHandler(string eventName, Delegate handler) { throw new NotSupportedException(); }
        void INode.AttachEventHandler(string eventName, EventHandler handler) { throw new NotSupportedException(); }
        void INode.DetachEventHandler(string eventName, Delegate handler) { throw new NotSupportedException(); }
        void INode.DetachEventHandler(string eventName, EventHandler handler) { throw new NotSupportedException(); }
        void INode.FireEvent(string eventName) { throw new NotSupportedException(); }
        INode INode.InsertBefore(INode newChild, INode refChild) { throw new NotSupportedException(); }
        INode INode.RemoveChild(INode child) { throw new NotSupportedException(); }
        INode INode.ReplaceChild(INode newChild, INode oldChild) { throw new NotSupportedException(); }
        event NodeEventHandler INode.Click { add { } remove { } }
        event NodeEventHandler INode.DoubleClick { add { } remove { } }
        event NodeEventHandler INode.KeyDown { add { } remove { } }
        event NodeEventHandler INode.KeyPress { add { } remove { } }
        event NodeEventHandler INode.KeyUp { add { } remove { } }
        event NodeEventHandler INode.MouseDown { add { } remove { } }
        event NodeEventHandler INode.MouseEnter { add { } remove { } }
        event NodeEventHandler INode.MouseLeave { add { } remove { } }
        event NodeEventHandler INode.MouseMove { add { } remove { } }
        event NodeEventHandler INode.MouseOver { add { } remove { } }
        event NodeEventHandler INode.MouseUp { add { } remove { } }
        event NodeEventHandler INode.OnBlur { add { } remove { } }
        event NodeEventHandler INode.OnFocus { add { } remove { } }
    }

    public class Element : Node, IElement
    {
        private readonly string m_tagName;
        internal readonly Dictionary<string, string> m_attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal string m_source = string.Empty;

        public Element(Document owner, string tagName)
        {
            m_owner = owner;
            m_tagName = tagName.ToUpperInvariant();
        }

        public override string LocalName { get { return m_tagName.ToLowerInvariant(); } }
        public string TagName { get { return m_tagName; } }

        public string GetAttribute(string name)
        {
            string value;
            return m_attributes.TryGetValue(name, out value) ? value : null;
        }

        public bool HasAttribute(string name)
        {
            return m_attributes.ContainsKey(name);
        }

        public IElementCollection All { get { return GetElementsByTagName("*"); } }

        public IElementCollection Children
        {
            get { return new ElementCollection(m_children.FindAll(n => n is Element)); }
        }

        public string InnerText
        {
            get { StringBuilder text = new StringBuilder(); CollectText(text); return text.ToString(); }
            set { m_children.Clear(); AppendChild(new Node { m_text = value, m_owner = m_owner }); }
        }

        public string InnerHTML
        {
            // Only the element that Load makes the root gets m_source, so every other element
            // returns an empty string, and the root returns the whole loaded source. A browser DOM
            // serialises the element's own content.
            get { return m_source; }
            // Replaces the whole document instead of only this element's children, unlike a
            // browser DOM.
            set { m_owner.Load(value); }
        }

        /// <summary>
        /// Setting the document element's HTML loads a new document, as DocumentText does.
        /// </summary>
        public string OuterHTML
        {
            get { return m_source; }
            set { m_owner.Load(value); }
        }

        IElement IElement.AppendChild(IElement child) { AppendChild(child); return child; }
        void IElement.SetAttribute(string name, string value) { m_attributes[name] = value; }

        int IElement.ClientHeight { get { throw new NotSupportedException(); } }
        int IElement.ClientWidth { get { throw new NotSupportedException(); } }
        System.IO.Stream IElement.ContentStream { get { throw new NotSupportedException(); } }
        bool IElement.Disabled { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        int IElement.OffsetHeight { get { throw new NotSupportedException(); } }
        int IElement.OffsetLeft { get { throw new NotSupportedException(); } }
        IElement IElement.OffsetParent { get { throw new NotSupportedException(); } }
        int IElement.OffsetTop { get { throw new NotSupportedException(); } }
        int IElement.OffsetWidth { get { throw new NotSupportedException(); } }
        string IElement.OuterText { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        int IElement.ScrollHeight { get { throw new NotSupportedException(); } }
        int IElement.ScrollLeft { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        int IElement.ScrollTop { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        int IElement.ScrollWidth { get { throw new NotSupportedException(); } }
        string IElement.Style { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        int IElement.TabIndex { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        void IElement.Blur() { throw new NotSupportedException(); }
        void IElement.Focus() { throw new NotSupportedException(); }
        void IElement.ScrollIntoView(bool alignWithTop) { throw new NotSupportedException(); }
    }

    public class Document : Node, IDocument
    {
        private static readonly Regex Token = new Regex(@"<!--.*?-->|<(/?)([A-Za-z][\w:-]*)((?:[^>""']|""[^""]*""|'[^']*')*)>|([^<]+)", RegexOptions.Singleline);
        private static readonly Regex Attribute = new Regex(@"([\w:-]+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+)))?");
        private static readonly HashSet<string> Empty = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "area", "base", "br", "col", "hr", "img", "input", "link", "meta", "param" };
        private readonly WebBrowser m_browser;
        private Element m_root;

        public Document(WebBrowser browser)
        {
            m_browser = browser;
            m_owner = this;
            m_root = new Element(this, "html");
            AppendChild(m_root);
        }

        /// <summary>
        /// Parses the HTML into elements and text, then reports the load complete.
        /// </summary>
        internal void Load(string html)
        {
            m_children.Clear();
            m_root = null;
            Node current = this;
            // A regular-expression tokenizer, not an HTML parser: a closing tag with no open match
            // is dropped, implied end tags are not inferred, and no html, head or body elements
            // are added. As a result, the first element found becomes DocumentElement even when it
            // is not html.
            foreach (Match token in Token.Matches(html ?? string.Empty))
            {
                if (token.Groups[4].Success)
                {
                    current.AppendChild(new Node { m_text = WebUtility.HtmlDecode(token.Value), m_owner = this });
                }
                else if (token.Groups[2].Success && token.Groups[1].Value == "/")
                {
                    for (Node open = current; open != this; open = open.m_parent)
                    {
                        if (string.Equals(((Element)open).TagName, token.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                        {
                            current = open.m_parent;
                            break;
                        }
                    }
                }
                else if (token.Groups[2].Success)
                {
                    Element element = new Element(this, token.Groups[2].Value);
                    foreach (Match attribute in Attribute.Matches(token.Groups[3].Value.TrimEnd('/')))
                    {
                        element.m_attributes[attribute.Groups[1].Value] = WebUtility.HtmlDecode(
                            attribute.Groups[2].Success ? attribute.Groups[2].Value : attribute.Groups[3].Success ? attribute.Groups[3].Value : attribute.Groups[4].Value);
                    }
                    current.AppendChild(element);
                    if (m_root == null) m_root = element;
                    if (!Empty.Contains(element.TagName) && !token.Groups[3].Value.EndsWith("/")) current = element;
                }
            }
            if (m_root == null)
            {
                m_root = new Element(this, "html");
                AppendChild(m_root);
            }
            m_root.m_source = html;
            m_browser.OnLoaded(Url);
        }

        public IElement DocumentElement { get { return m_root; } }
        /// <summary>
        /// Always "about:blank", whatever was loaded, unlike a browser document, which reports its
        /// address.
        /// </summary>
        public string Url { get { return "about:blank"; } }
        public IElement Body { get { return (IElement)FirstOf("body"); } }

        public string Title
        {
            get { Node title = FirstOf("title"); return title == null ? string.Empty : ((Element)title).InnerText; }
            // Setting is ignored in this stub, whereas setting a DOM document's title changes it.
            set { }
        }

        public IElementCollection Links { get { return GetElementsByTagName("a"); } }
        public IElementCollection Anchors { get { return GetElementsByTagName("a"); } }

        private Node FirstOf(string tagName)
        {
            IElementCollection found = GetElementsByTagName(tagName);
            return found.Count > 0 ? (Node)found[0] : null;
        }

        IElement IDocument.Active { get { throw new NotSupportedException(); } }
        string IDocument.ActiveLinkColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IElementCollection IDocument.Applets { get { throw new NotSupportedException(); } }
        string IDocument.BackColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        string IDocument.Background { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        string IDocument.Charset { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        string IDocument.Cookie { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IDocumentType IDocument.DocType { get { throw new NotSupportedException(); } }
        string IDocument.Domain { get { throw new NotSupportedException(); } }
        string IDocument.ForeColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IElementCollection IDocument.Forms { get { throw new NotSupportedException(); } }
        IElementCollection IDocument.Images { get { throw new NotSupportedException(); } }
        IDOMImplementation IDocument.Implementation { get { throw new NotSupportedException(); } }
        string IDocument.LinkColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IStylesheetList IDocument.Stylesheets { get { throw new NotSupportedException(); } }
        string IDocument.VisitedLinkColor { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        IWindow IDocument.Window { get { throw new NotSupportedException(); } }
        IAttribute IDocument.CreateAttribute(string name) { throw new NotSupportedException(); }
        IElement IDocument.CreateElement(string tagName) { throw new NotSupportedException(); }
        IElement IDocument.GetElement(int x, int y) { throw new NotSupportedException(); }
        IElement IDocument.GetElementById(string id) { throw new NotSupportedException(); }
        string IDocument.InvokeScript(string script) { throw new NotSupportedException(); }
        void IDocument.Write(string text) { throw new NotSupportedException(); }
        event EventHandler IDocument.LoadStopped { add { } remove { } }
    }

    /// <summary>
    /// A list of nodes; the elements of a document are read through it.
    /// </summary>
    public class ElementCollection : ArrayList, IElementCollection
    {
        public ElementCollection(IEnumerable<Node> nodes)
        {
            foreach (Node node in nodes) Add(node);
        }

        IElement IElementCollection.this[int index] { get { return (IElement)base[index]; } set { base[index] = value; } }
        INode INodeList.this[int index] { get { return (INode)base[index]; } set { base[index] = value; } }
    }
}
