/*
 * Base for screens that show the main menu. GetContent passes the layout_main resource through
 * PrepareCssAndJs. Init looks up each menu link by id, attaches a handler that calls OnChangeView
 * with the matching view name, puts the signed-in username into the profile link, and reveals the
 * admin rows for the Admin role. Release detaches the same eight handlers. Subclasses call
 * base.Init and base.Release, which keeps attach and detach paired.
 */
using BrivoVel.Custom;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public abstract class LayoutMainView : LayoutView
    {
        private HtmlElement DashboardLink;
        private HtmlElement CRsLink;
        private HtmlElement ProvidersLink;
        private HtmlElement UnitsLink;
        private HtmlElement UsersLink;
        private HtmlElement CRArchiving;
        private HtmlElement ProfileLink;
        private HtmlElement LogoutLink;

        public LayoutMainView() : base()
        {
            Id = 0;
            Name = "layout_main";
        }

        public override string GetContent()
        {
            return PrepareCssAndJs(View.ResourceManager.GetString("layout_main"));
        }

        /// <summary>
        /// Init reads LayoutView.LoggedUser directly, so a user must already be signed in before
        /// any view derived from this one is shown.
        /// </summary>
        public override void Init()
        {
            base.Init();

            DashboardLink = HTMLView.Document.GetElementById("menu_dashboard");
            DashboardLink.Click += Dashboard_Click;

            CRsLink = HTMLView.Document.GetElementById("menu_crs");
            CRsLink.Click += CRs_Click;

            ProvidersLink = HTMLView.Document.GetElementById("menu_providers");
            ProvidersLink.Click += Providers_Click;

            UnitsLink = HTMLView.Document.GetElementById("menu_units");
            UnitsLink.Click += Units_Click;

            UsersLink = HTMLView.Document.GetElementById("menu_users");
            UsersLink.Click += Users_Click;

            CRArchiving = HTMLView.Document.GetElementById("menu_cr_archiving");
            CRArchiving.Click += CRArchiving_Click;

            ProfileLink = HTMLView.Document.GetElementById("menu_profile");
            // For example, a signed-in user "jdoe" sees the link text "Profile (jdoe)".
            ProfileLink.InnerText = "Profile (" + LayoutView.LoggedUser.Username + ")";
            ProfileLink.Click += Profile_Click;

            LogoutLink = HTMLView.Document.GetElementById("menu_logout");
            LogoutLink.Click += Logout_Click;

            // Only the Admin role has the provider, unit, user and archiving rows shown here; for
            // other roles these rows keep whatever visibility the markup gives them.
            if (LayoutView.LoggedUser.Role == Classes.UserRole.Admin)
            {
                HTMLView.Document.GetElementById("menu_providers_row").Show();
                HTMLView.Document.GetElementById("menu_units_row").Show();
                HTMLView.Document.GetElementById("menu_users_row").Show();
                HTMLView.Document.GetElementById("menu_cr_archiving_row").Show();
            }
        }

        public override void Release()
        {
            base.Release();

            DashboardLink.Click -= Dashboard_Click;
            CRsLink.Click -= CRs_Click;
            ProvidersLink.Click -= Providers_Click;
            UnitsLink.Click -= Units_Click;
            UsersLink.Click -= Users_Click;
            CRArchiving.Click -= CRArchiving_Click;
            ProfileLink.Click -= Profile_Click;
            LogoutLink.Click -= Logout_Click;
        }

        /// <summary>
        /// Each menu handler cancels the link's default action through ReturnValue and then asks
        /// for the named view.
        /// </summary>
        private void Dashboard_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(DashboardName);
        }

        private void CRs_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(CRListName);
        }

        private void Providers_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(ProviderListName);
        }

        private void Units_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(UnitListName);
        }

        private void Users_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(UserListName);
        }

        private void CRArchiving_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(CRArchivingName);
        }

        private void Profile_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(ProfileName);
        }

        private void Logout_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(LogoutName);
        }
    }
}
