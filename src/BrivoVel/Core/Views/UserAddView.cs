/*
 * Creates a new user of the role given in Tag on the shared user_form page. Init adapts the form
 * to that role: admins see neither a unit nor a provider, employees pick a unit, provider users
 * pick a provider, and each of these roles chooses a status. SaveAction validates the form and
 * inserts the user with the columns its role needs, and RedirectAction returns to the user list.
 */
using System;
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System.Data.SQLite;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    internal class UserAddView : UserFormView
    {
        public UserAddView()
        {
            this.Id = 8;
            this.Name = UserAddName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "user_form");
        }

        public override void Init()
        {
            base.Init();

            // set user role tag value
            UserRole role = (UserRole)this.Tag;

            // set user empty values
            this.SetEmptyUser(role);

            // setup type options
            if (role == UserRole.Admin)
            {
                HTMLView.Document.GetElementById("title").InnerText = "Add admin";
                HTMLView.Document.GetElementById("unit_row").Hide();
                HTMLView.Document.GetElementById("provider_row").Hide();
            }
            else if (role == UserRole.Employee)
            {
                HTMLView.Document.GetElementById("title").InnerText = "Add employee";
                HTMLView.Document.GetElementById("provider_row").Hide();

                // setup units list
                HtmlElement UnitsSelectField = HTMLView.Document.GetElementById("unit");
                for (int i = 0; i < this.Units.Count; i++)
                {
                    // Option values are positions in Units, not unit ids.
                    this.AppendOption(UnitsSelectField, this.Units[i].Name, i.ToString());
                }
            }
            else if (role == UserRole.Provider)
            {
                HTMLView.Document.GetElementById("title").InnerText = "Add provider";
                HTMLView.Document.GetElementById("unit_row").Hide();

                // setup providers list
                HtmlElement ProvidersListField = HTMLView.Document.GetElementById("provider");
                for (int i = 0; i < this.Providers.Count; i++)
                {
                    // As with units, the option value is the index into Providers.
                    this.AppendOption(ProvidersListField, this.Providers[i].Name, i.ToString());
                }
            }

            // setup status options
            HtmlElement StatusSelectField = HTMLView.Document.GetElementById("status");
            for (int i = 0; i < User.StatusIds.Length; i++)
            {
                // Labels come from the resources under "userStatus" followed by the status id, for
                // example userStatus3 when StatusIds holds 3; the option value is the index into
                // StatusIds.
                this.AppendOption(StatusSelectField, View.ResourceManager.GetString("userStatus" + User.StatusIds[i]), i.ToString());
            }
        }

        protected override bool SaveAction()
        {
            // get valid user
            User user;
            // An invalid form returns false without touching the database.
            if (this.GetValidUser(out user))
            {
                // save user
                return this.Add(user);
            }
            return false;
        }

        protected override void RedirectAction()
        {
            this.OnChangeView(UserListName);
        }

        private bool Add(User user)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    // Only employees store unit_id and only provider users store provider_id; any
                    // other role, Admin included, uses the insert without either column.
                    if (user.Role == UserRole.Employee)
                    {
                        command.CommandText = "INSERT INTO user (role_id, status_id, unit_id, username, first_name, last_name, email, phone_number, password, salt) VALUES (@role_id, @status_id, @unit_id, @username, @first_name, @last_name, @email, @phone_number, @password, @salt)";
                        command.Parameters.AddWithValue("unit_id", user.Unit.Id);
                    }
                    else if (user.Role == UserRole.Provider)
                    {
                        command.CommandText = "INSERT INTO user (role_id, status_id, provider_id, username, first_name, last_name, email, phone_number, password, salt) VALUES (@role_id, @status_id, @provider_id, @username, @first_name, @last_name, @email, @phone_number, @password, @salt)";
                        command.Parameters.AddWithValue("provider_id", user.Provider.Id);
                    }
                    else
                    {
                        command.CommandText = "INSERT INTO user (role_id, status_id, username, first_name, last_name, email, phone_number, password, salt) VALUES (@role_id, @status_id, @username, @first_name, @last_name, @email, @phone_number, @password, @salt)";
                    }
                    // The shared parameters are added after the role-specific one; the order does
                    // not matter because parameters are matched by name.
                    command.Parameters.AddWithValue("role_id", (int)user.Role);
                    command.Parameters.AddWithValue("status_id", (int)user.Status);
                    command.Parameters.AddWithValue("username", user.Username);
                    command.Parameters.AddWithValue("first_name", user.FirstName);
                    command.Parameters.AddWithValue("last_name", user.LastName);
                    command.Parameters.AddWithValue("email", user.Email);
                    command.Parameters.AddWithValue("phone_number", user.PhoneNumber);
                    // Password and salt are stored exactly as the user object holds them; this
                    // method transforms neither.
                    command.Parameters.AddWithValue("password", user.Password);
                    command.Parameters.AddWithValue("salt", user.Salt);
                    command.ExecuteNonQuery();
                    // LastInsertRowId is read on the same connection right after the insert and
                    // before commit, giving the new row's id, which is written back into the
                    // caller's user object.
                    user.Id = View.Connection.LastInsertRowId;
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
