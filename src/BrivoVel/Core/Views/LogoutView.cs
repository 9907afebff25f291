/*
 * Signs the user out: Init clears LayoutView.LoggedUser and switches to the sign-in view, and
 * GetContent returns an empty string.
 */
namespace BrivoVel.Core.Views
{
    public class LogoutView : LayoutEmptyView
    {
        public LogoutView() : base()
        {
            Id = 3;
        }

        public override string GetContent()
        {
            return string.Empty;
        }

        public override void Init()
        {
            base.Init();

            LayoutView.LoggedUser = null;
            OnChangeView(LoginName);
        }
    }
}
