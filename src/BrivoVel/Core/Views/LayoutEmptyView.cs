/*
 * Base for screens without the main menu: GetContent passes the layout_empty resource through
 * PrepareCssAndJs, and subclasses wrap the result with PrepareContent.
 */
namespace BrivoVel.Core.Views
{
    public abstract class LayoutEmptyView : LayoutView
    {
        public LayoutEmptyView() : base()
        {
            Id = 0;
            Name = "layout_empty";
        }

        public override string GetContent()
        {
            return base.PrepareCssAndJs(View.ResourceManager.GetString("layout_empty"));
        }
    }
}
