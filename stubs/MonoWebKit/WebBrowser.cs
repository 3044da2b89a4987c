// Stand-in for the "mono-webkit" engine of Mono's WebBrowser control (Mono.WebBrowser loads the
// assembly mono-webkit and creates Mono.WebKit.WebBrowser when MONO_BROWSER_ENGINE=webkit). No browser
// engine is installed here, so without it the control never loads a document. This one renders
// nothing: it parses the HTML it is given into a document of elements (tag name, attributes, inner
// text) and reports the load as complete. Members the Upgrade Utility does not reach throw
// NotSupportedException.
using System;
using System.Text;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser
    {
        private readonly Document m_document;

        public WebBrowser()
        {
            m_document = new Document(this);
        }

        public bool Load(IntPtr handle, int width, int height)
        {
            return true;
        }

        public void Render(string html)
        {
            m_document.Load(html);
        }

        public void Render(string html, string uri, string contentType)
        {
            m_document.Load(html);
        }

        public void Render(byte[] data)
        {
            m_document.Load(Encoding.UTF8.GetString(data));
        }

        public void Shutdown() { }
        public void Resize(int width, int height) { }
        public void Activate() { }
        public void Deactivate() { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }

        public IDocument Document
        {
            get { return m_document; }
        }

        public bool Initialized
        {
            get { return true; }
        }

        public bool Offline { get; set; }

        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;

        /// <summary>
        /// A document has been parsed: the load starts, is committed and finishes at once.
        /// </summary>
        internal void OnLoaded(string uri)
        {
            if (LoadStarted != null) LoadStarted(this, new LoadStartedEventArgs(uri, string.Empty));
            if (LoadCommited != null) LoadCommited(this, new LoadCommitedEventArgs(uri));
            if (LoadFinished != null) LoadFinished(this, new LoadFinishedEventArgs(uri));
        }

        Mono.WebBrowser.DOM.INavigation IWebBrowser.Navigation { get { throw new NotSupportedException(); } }
        Mono.WebBrowser.DOM.IWindow IWebBrowser.Window { get { throw new NotSupportedException(); } }
        void IWebBrowser.ExecuteScript(string script) { throw new NotSupportedException(); }
        event AlertEventHandler IWebBrowser.Alert { add { } remove { } }
        event ContextMenuEventHandler IWebBrowser.ContextMenuShown { add { } remove { } }
        event CreateNewWindowEventHandler IWebBrowser.CreateNewWindow { add { } remove { } }
        event EventHandler IWebBrowser.Focus { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.KeyDown { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.KeyPress { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.KeyUp { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.MouseClick { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.MouseDoubleClick { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.MouseDown { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.MouseEnter { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.MouseLeave { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.MouseMove { add { } remove { } }
        event Mono.WebBrowser.DOM.NodeEventHandler IWebBrowser.MouseUp { add { } remove { } }
        event NavigationRequestedEventHandler IWebBrowser.NavigationRequested { add { } remove { } }
        event ProgressChangedEventHandler IWebBrowser.ProgressChanged { add { } remove { } }
        event SecurityChangedEventHandler IWebBrowser.SecurityChanged { add { } remove { } }
        event StatusChangedEventHandler IWebBrowser.StatusChanged { add { } remove { } }
    }
}
