using System;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    /// <summary>
    /// Base for both page layouts (main and empty). Holds the logged-in user for all views and
    /// fills in the page's CSS and script placeholders.
    /// </summary>
    public abstract class LayoutView : HTMLView
    {
        /// <summary>
        /// Static, so every view reads the same user. It must be set before any view's Init,
        /// because the role checks read it.
        /// </summary>
        public static Classes.User LoggedUser;
        protected int IEVersion;

        public LayoutView() : base()
        {
            // Creating a throwaway WebBrowser is how the installed Internet Explorer major version
            // is read, since the embedded browser control is built on it; it is disposed at once.
            using (WebBrowser browser = new WebBrowser())
            {
                IEVersion = browser.Version.Major;
            }
        }

        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Replaces each __name__ placeholder in the page with the resource of the same name, so
        /// the pages work without files or network access. A placeholder not listed here is left in
        /// the page as is.
        /// </summary>
        protected string PrepareCssAndJs(string content)
        {
            content = content.Replace("__bootstrap_min_css__", View.ResourceManager.GetString("bootstrap_min_css"));
            content = content.Replace("__select2_min_css__", View.ResourceManager.GetString("select2_min_css"));
            content = content.Replace("__datedropper_css__", View.ResourceManager.GetString("datedropper_css"));
            content = content.Replace("__style_css__", View.ResourceManager.GetString("style_css"));
            content = content.Replace("__jquery_min_js__", View.ResourceManager.GetString("jquery_min_js"));
            content = content.Replace("__popper_min_js__", View.ResourceManager.GetString("popper_min_js"));
            content = content.Replace("__bootstrap_min_js__", View.ResourceManager.GetString("bootstrap_min_js"));
            content = content.Replace("__select2_min_js__", View.ResourceManager.GetString("select2_min_js"));
            content = content.Replace("__datedropper_js__", View.ResourceManager.GetString("datedropper_js"));
            content = content.Replace("__main_js__", View.ResourceManager.GetString("main_js"));
            return content;
        }
    }
}
