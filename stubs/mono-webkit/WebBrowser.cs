// Stand-in for Internet Explorer's page engine behind Mono's WebBrowser: it parses and keeps a
// DOM, raises element events, draws nothing and runs no script. Mono's
// System.Windows.Forms.WebBrowser creates this class from the assembly mono-webkit beside the exe
// when the environment has MONO_BROWSER_ENGINE=webkit.
using System;
using System.Threading;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private const string Blank = "about:blank";
        private readonly Document document;
        private SynchronizationContext context;
        private bool loadPending;

        public WebBrowser()
        {
            document = new Document(this);
        }

        public bool Initialized
        {
            get { return true; }
        }

        /// <summary>
        /// The same document for every page, so an HtmlDocument handed out once stays valid.
        /// </summary>
        public IDocument Document
        {
            get { return document; }
        }

        public INavigation Navigation
        {
            get { return this; }
        }

        public bool Offline
        {
            get { return false; }
            set { }
        }

        /// <summary>
        /// Called from the WebBrowser control's constructor, after Mono's Control constructor has
        /// installed the Windows Forms synchronization context that PageLoaded posts to.
        /// </summary>
        public bool Load(IntPtr handle, int width, int height)
        {
            context = SynchronizationContext.Current;
            return true;
        }

        /// <summary>
        /// Only about:blank is opened: the page is emptied and the document is ready at once.
        /// Mono's WebBrowser marks its document ready on LoadFinished and then raises
        /// DocumentCompleted with new Uri(e.Uri); Internet Explorer raises no DocumentCompleted
        /// for the blank page that DocumentText replaces, so this LoadFinished has no address and
        /// Mono stops at it (ArgumentNullException) after marking the document ready.
        /// </summary>
        public void Go(string url)
        {
            if (url != Blank)
                throw new NotSupportedException("Only about:blank can be opened.");

            document.Clear();
            try
            {
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(null));
            }
            catch (ArgumentNullException)
            {
            }
        }

        public void Go(string url, LoadFlags flags)
        {
            Go(url);
        }

        /// <summary>
        /// Reports a page loaded through DocumentText. As in Internet Explorer, DocumentCompleted
        /// comes later from the message loop, once for any number of pages set before it runs.
        /// </summary>
        internal void PageLoaded()
        {
            if (loadPending)
                return;
            loadPending = true;
            context.Post(delegate
            {
                loadPending = false;
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(Blank));
            }, null);
        }

        public void Shutdown()
        {
        }

        public void FocusIn(FocusOption focus)
        {
        }

        public void FocusOut()
        {
        }

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void Resize(int width, int height)
        {
        }

        /// <summary>
        /// No script runs.
        /// </summary>
        public void ExecuteScript(string script)
        {
        }

        #region Events (only LoadFinished is raised)

#pragma warning disable 67
        public event NodeEventHandler KeyDown;
        public event NodeEventHandler KeyPress;
        public event NodeEventHandler KeyUp;
        public event NodeEventHandler MouseClick;
        public event NodeEventHandler MouseDoubleClick;
        public event NodeEventHandler MouseDown;
        public event NodeEventHandler MouseEnter;
        public event NodeEventHandler MouseLeave;
        public event NodeEventHandler MouseMove;
        public event NodeEventHandler MouseUp;
        public event EventHandler Focus;
        public event CreateNewWindowEventHandler CreateNewWindow;
        public event AlertEventHandler Alert;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadCommitedEventHandler LoadCommited;
        public event ProgressChangedEventHandler ProgressChanged;
        public event LoadFinishedEventHandler LoadFinished;
        public event StatusChangedEventHandler StatusChanged;
        public event SecurityChangedEventHandler SecurityChanged;
        public event ContextMenuEventHandler ContextMenuShown;
        public event NavigationRequestedEventHandler NavigationRequested;
#pragma warning restore 67

        #endregion

        #region History (there is none)

        public bool CanGoBack
        {
            get { return false; }
        }

        public bool CanGoForward
        {
            get { return false; }
        }

        public int HistoryCount
        {
            get { return 0; }
        }

        public bool Back()
        {
            return false;
        }

        public bool Forward()
        {
            return false;
        }

        public void Home()
        {
        }

        public void Reload()
        {
        }

        public void Reload(ReloadOption option)
        {
        }

        public void Stop()
        {
        }

        #endregion

        #region Not reached

        public IWindow Window
        {
            get { throw new NotSupportedException(); }
        }

        public void Go(int index)
        {
            throw new NotSupportedException();
        }

        public void Go(int index, bool relative)
        {
            throw new NotSupportedException();
        }

        public void Render(byte[] data)
        {
            throw new NotSupportedException();
        }

        public void Render(string html)
        {
            throw new NotSupportedException();
        }

        public void Render(string html, string uri, string contentType)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
