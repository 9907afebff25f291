/*
 * Lets the signed-in user edit their own profile on the shared UserFormView form. Init fills the
 * inputs from LayoutView.LoggedUser and, for employees, fills the unit list. SaveAction validates
 * with GetValidUser, copies the unit or provider from the signed-in user, writes the row with
 * Save, and replaces LoggedUser on success. RedirectAction returns to the profile view.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Data.SQLite;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public class ProfileEditView : UserFormView
    {
        public ProfileEditView() : base()
        {
            Id = 5;
            Name = ProfileEditName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "profile_form");
        }

        public override void Init()
        {
            base.Init();

            SetEmptyUser(LayoutView.LoggedUser.Role, true);

            SetInputValueById("username", LayoutView.LoggedUser.Username);
            SetInputValueById("first_name", LayoutView.LoggedUser.FirstName);
            SetInputValueById("last_name", LayoutView.LoggedUser.LastName);
            SetInputValueById("email", LayoutView.LoggedUser.Email);
            SetInputValueById("phone_number", LayoutView.LoggedUser.PhoneNumber);

            if (LayoutView.LoggedUser.Role == UserRole.Employee)
            {
                HtmlElement unit = HTMLView.Document.GetElementById("unit");

                // Each option's value is its index in Units, not a unit id; the option whose id
                // matches the signed-in user's unit is preselected. This reads LoggedUser.Unit
                // without a null check, so employees need a unit set.
                for (int i = 0; i < Units.Count; i++)
                {
                    AppendOption(unit, Units[i].Name, i.ToString(), LayoutView.LoggedUser.Unit.Id == Units[i].Id);
                }
            }
            else
            {
                HTMLView.Document.GetElementById("unit_row").Hide();
            }
        }

        protected override void RedirectAction()
        {
            OnChangeView(ProfileName);
        }

        protected override bool SaveAction()
        {
            User user;

            if (GetValidUser(out user, LayoutView.LoggedUser.Id))
            {
                // The unit and provider always come from the signed-in user, not from the user
                // object returned by GetValidUser.
                if (LayoutView.LoggedUser.Role == UserRole.Provider)
                {
                    user.Provider = LayoutView.LoggedUser.Provider;
                }
                else if (LayoutView.LoggedUser.Role == UserRole.Employee)
                {
                    user.Unit = LayoutView.LoggedUser.Unit;
                }

                if (Save(user))
                {
                    // LoggedUser is replaced only after a successful save, so the menu and profile
                    // views show the stored values.
                    LayoutView.LoggedUser = user;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds one UPDATE. It adds unit_id only for employees and provider_id only for
        /// providers. It adds password and salt only when user.Password is not null; otherwise the
        /// stored password and salt are kept. Any exception rolls back, logs and returns false, and
        /// the connection is closed in finally.
        /// </summary>
        private bool Save(User user)
        {
            View.Connection.Open();

            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE user SET " +
                                          "username=@username, " +
                                          "first_name=@first_name, " +
                                          "last_name=@last_name, " +
                                          "email=@email, " +
                                          "phone_number=@phone_number";
                    if (user.Role == UserRole.Employee)
                    {
                        command.CommandText += ", unit_id=@unit_id";
                        command.Parameters.AddWithValue("unit_id", user.Unit.Id);
                    }
                    else if (user.Role == UserRole.Provider)
                    {
                        command.CommandText += ", provider_id=@provider_id";
                        command.Parameters.AddWithValue("provider_id", user.Provider.Id);
                    }

                    if (user.Password != null)
                    {
                        command.CommandText += ", password=@password, " +
                                               "salt=@salt";
                        command.Parameters.AddWithValue("password", user.Password);
                        command.Parameters.AddWithValue("salt", user.Salt);
                    }

                    // WHERE is appended after all optional SET columns so the statement stays
                    // valid. Parameters are bound by name, so the order in which they are added
                    // does not matter.
                    command.CommandText += " WHERE id = @id";
                    command.Parameters.AddWithValue("username", user.Username);
                    command.Parameters.AddWithValue("first_name", user.FirstName);
                    command.Parameters.AddWithValue("last_name", user.LastName);
                    command.Parameters.AddWithValue("email", user.Email);
                    command.Parameters.AddWithValue("phone_number", user.PhoneNumber);
                    command.Parameters.AddWithValue("id", user.Id);
                    command.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction.Rollback();
                LogFile.Write(e);
                return false;
            }
            finally
            {
                View.Connection.Close();
            }

            return true;
        }
    }
}
