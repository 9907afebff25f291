/*
 * Read-only profile page for the signed-in user. Init writes the fields of LayoutView.LoggedUser
 * into text elements, shows the unit row only for employees and the provider row only for
 * providers, and wires the edit link to the profile edit view. Release detaches that link's
 * handler.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public class ProfileView : LayoutMainView
    {
        private HtmlElement EditLink;

        public ProfileView() : base()
        {
            Id = 4;
            Name = ProfileName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent());
        }

        public override void Init()
        {
            base.Init();

            EditLink = HTMLView.Document.GetElementById("edit");
            EditLink.Click += Edit_Click;

            HTMLView.Document.GetElementById("username").InnerText = LayoutView.LoggedUser.Username;
            HTMLView.Document.GetElementById("first_name").InnerText = LayoutView.LoggedUser.FirstName;
            HTMLView.Document.GetElementById("last_name").InnerText = LayoutView.LoggedUser.LastName;
            HTMLView.Document.GetElementById("email").InnerText = LayoutView.LoggedUser.Email;
            HTMLView.Document.GetElementById("phone_number").InnerText = LayoutView.LoggedUser.PhoneNumber;

            // Employees read Unit.Name and providers read Provider.Name directly, so these roles
            // need the linked record loaded on LoggedUser.
            if (LayoutView.LoggedUser.Role == UserRole.Employee)
            {
                HTMLView.Document.GetElementById("unit").InnerText = LayoutView.LoggedUser.Unit.Name;
                HTMLView.Document.GetElementById("provider_row").Hide();
            }
            else if (LayoutView.LoggedUser.Role == UserRole.Provider)
            {
                HTMLView.Document.GetElementById("unit_row").Hide();
                HTMLView.Document.GetElementById("provider").InnerText = LayoutView.LoggedUser.Provider.Name;
            }
            else
            {
                HTMLView.Document.GetElementById("unit_row").Hide();
                HTMLView.Document.GetElementById("provider_row").Hide();
            }
        }

        public override void Release()
        {
            base.Release();

            EditLink.Click -= Edit_Click;
        }

        private void Edit_Click(object sender, HtmlElementEventArgs e)
        {
            OnChangeView(ProfileEditName);
        }
    }
}
