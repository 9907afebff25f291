/*
 * Shows one user's details in an HTML page hosted in a WinForms browser control, with edit,
 * delete, activate and block actions. Init wires the page's links, loads units and providers, then
 * loads the user whose id came in through Tag and fills the page. It hides rows and links that do
 * not apply to the user's role or status or to the logged-in user. Activate and block reopen this
 * same view, so the page is rebuilt from the database.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Linq;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public class UserView : UserBasicView
    {
        HtmlElement BackLink;
        HtmlElement EditLink;
        HtmlElement DeleteLink;
        HtmlElement YesButton;
        HtmlElement ActiveLink;
        HtmlElement BlockLink;
        User User;

        public UserView()
        {
            Id = 10;
            Name = UserName;
        }

        /// <summary>
        /// Passes the base content through PrepareContentWithPopup; Delete_Click and Yes_Click
        /// later call the page scripts showPopup and hidePopup.
        /// </summary>
        public override string GetContent()
        {
            return PrepareContentWithPopup(base.GetContent());
        }

        /// <summary>
        /// Runs base.Init before using HTMLView.Document. Each GetElementById below must find its
        /// element, because a handler is attached to the result without a null check.
        /// </summary>
        public override void Init()
        {
            base.Init();

            BackLink = HTMLView.Document.GetElementById("back");
            BackLink.Click += new HtmlElementEventHandler(Back_Click);

            EditLink = HTMLView.Document.GetElementById("edit");
            EditLink.Click += new HtmlElementEventHandler(Edit_Click);

            DeleteLink = HTMLView.Document.GetElementById("delete");
            DeleteLink.Click += new HtmlElementEventHandler(Delete_Click);

            YesButton = HTMLView.Document.GetElementById("yes");
            YesButton.Click += new HtmlElementEventHandler(Yes_Click);

            ActiveLink = HTMLView.Document.GetElementById("active");
            ActiveLink.Click += new HtmlElementEventHandler(Active_Click);

            BlockLink = HTMLView.Document.GetElementById("block");
            BlockLink.Click += new HtmlElementEventHandler(Block_Click);

            // Units and Providers must be loaded before LoadUser, which resolves the user's unit
            // or provider from these lists.
            LoadUnits();
            LoadProviders();

            User = new User();
            // Tag must hold a boxed long; unboxing any other type, an int included, throws.
            User.Id = (long)Tag;
            // A missing user or a load error sends the view back to the user list and skips the
            // rest.
            if (!LoadUser(User))
            {
                OnChangeView(UserListName);
                return;
            }

            HTMLView.Document.GetElementById("username").InnerText = User.Username;
            HTMLView.Document.GetElementById("name").InnerText = User.ToString();
            HTMLView.Document.GetElementById("email").InnerText = User.Email;
            HTMLView.Document.GetElementById("phone_number").InnerText = User.PhoneNumber;
            // Labels come from resource keys built from the enum's numeric value, such as
            // "userRole" followed by the role number.
            HTMLView.Document.GetElementById("role").InnerText = View.ResourceManager.GetString("userRole" + (int)User.Role);
            HTMLView.Document.GetElementById("status").InnerText = View.ResourceManager.GetString("userStatus" + (int)User.Status);

            // Employees show a unit, providers show a provider, and any other role shows neither
            // row.
            if (User.Role == UserRole.Employee)
            {
                HTMLView.Document.GetElementById("unit").InnerText = User.Unit?.Name;
                HTMLView.Document.GetElementById("provider_row").Hide();
            }
            else if (User.Role == UserRole.Provider)
            {
                HTMLView.Document.GetElementById("unit_row").Hide();
                HTMLView.Document.GetElementById("provider").InnerText = User.Provider?.Name;
            }
            else
            {
                HTMLView.Document.GetElementById("unit_row").Hide();
                HTMLView.Document.GetElementById("provider_row").Hide();
            }

            // The logged-in user cannot edit, block, activate or delete their own account here.
            // Other users can be deleted only when no non-deleted CR names them as employee.
            if (User.Id == LayoutView.LoggedUser.Id)
            {
                EditLink.Hide();
                ActiveLink.Hide();
                BlockLink.Hide();
                DeleteLink.Hide();
            }
            else if (User.NumberOfCRs > 0) DeleteLink.Hide();

            // Only one of activate and block is left visible: an active user can only be blocked,
            // and any other status can only be activated.
            if (User.Status == UserStatus.Active) ActiveLink.Hide();
            else BlockLink.Hide();
        }

        private void Back_Click(object sender, HtmlElementEventArgs e)
        {
            // Cancels the link's default action so the browser does not navigate.
            e.ReturnValue = false;
            OnChangeView(UserListName);
        }

        private void Edit_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(UserEditName, User.Id);
        }

        private void Delete_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            HTMLView.Document.InvokeScript("showPopup");
        }

        private void Yes_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // The result of Delete decides whether to leave. The popup is hidden in either case,
            // so a failed delete keeps the user on this page.
            if (Delete(User.Id)) OnChangeView(UserListName);
            HTMLView.Document.InvokeScript("hidePopup");
        }

        private void Active_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            // Sets the status before ChangeStatus receives the user. Reopening the view then
            // reloads the user from the database rather than showing this in-memory value.
            User.Status = UserStatus.Active;
            ChangeStatus(User);
            OnChangeView(UserName, User.Id);
        }

        private void Block_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            User.Status = UserStatus.Blocked;
            ChangeStatus(User);
            OnChangeView(UserName, User.Id);
        }

        /// <summary>
        /// Reads the row for user.Id, plus a count of non-deleted CRs where the user is the
        /// employee, into the passed object. Returns false, after logging, when no row exists or
        /// anything throws.
        /// </summary>
        private bool LoadUser(User user)
        {
            bool result = false;
            View.Connection.Open();
            try
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand(View.Connection))
                {
                    string subQuery = "SELECT COUNT(*) FROM cr AS c WHERE c.employee_id = u.id" +
                        " AND c.status_id != @c_status_id";

                    // Columns are read by position, so their order here must match the reader
                    // indexes below.
                    cmd.CommandText = "SELECT u.role_id, u.status_id, u.unit_id, u.provider_id, u.username," +
                        " u.first_name, u.last_name, u.email, u.phone_number, (" + subQuery + ")" +
                        " FROM user AS u WHERE u.id = @id GROUP BY u.id";

                    cmd.Parameters.AddWithValue("id", user.Id);
                    cmd.Parameters.AddWithValue("c_status_id", (int)CRStatus.Deleted);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            result = true;
                            user.Role = (UserRole)reader.GetInt32(0);
                            user.Status = (UserStatus)reader.GetInt32(1);
                            user.Username = reader.GetString(4);
                            user.FirstName = reader.GetString(5);
                            user.LastName = reader.GetString(6);
                            user.Email = reader.GetString(7);
                            user.PhoneNumber = reader.GetString(8);
                            user.NumberOfCRs = reader.GetInt32(9);
                            // unit_id is read only for employees and provider_id only for
                            // providers; other roles keep both null.
                            if (user.Role == UserRole.Employee)
                            {
                                // The lambda reads the unit id from the reader for each item, so
                                // the lookup must finish while the reader is on this row. An id
                                // with no match leaves Unit null, which Init shows as empty.
                                user.Unit = Units.FirstOrDefault(x => x.Id == reader.GetInt32(2));
                            }
                            else if (user.Role == UserRole.Provider)
                            {
                                user.Provider = Providers.FirstOrDefault(x => x.Id == reader.GetInt32(3));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
                result = false;
            }
            finally
            {
                View.Connection.Close();
            }
            return result;
        }
    }
}
