/*
 * Edit form for an existing user whose id arrives in Tag. Init loads the user row and goes back if
 * the row cannot be read. Otherwise it fills the inputs and the status select, and shows only the
 * unit or provider select that fits the role. Saving validates through GetValidUser with the same
 * id, then writes one UPDATE in a transaction. RedirectAction returns to the previous view with
 * its stored tags, or to the user list when there is none.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Data.SQLite;
using System.Linq;

namespace BrivoVel.Core.Views
{
    class UserEditView : UserFormView
    {
        public UserEditView()
        {
            Id = 9;
            Name = UserEditName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "user_form");
        }

        public override void Init()
        {
            base.Init();

            // Tag must hold the user id as a boxed long, or this cast throws.
            var user = new User { Id = (long)Tag };

            // A user that cannot be read is not offered for editing; the page goes back instead.
            if (!LoadUser(user))
            {
                RedirectAction();
                return;
            }
            // Runs after LoadUser so the role it sets is the one read from the row.
            SetEmptyUser(user.Role);

            // Password fields may stay empty when editing, so their required markers are hidden.
            HTMLView.Document.GetElementById("password_required").Hide();
            HTMLView.Document.GetElementById("confirm_password_required").Hide();

            SetInputValueById("username", user.Username);
            SetInputValueById("first_name", user.FirstName);
            SetInputValueById("last_name", user.LastName);
            SetInputValueById("email", user.Email);
            SetInputValueById("phone_number", user.PhoneNumber);

            // A role other than these three leaves the title and both rows as the page has them.
            switch (user.Role)
            {
                case UserRole.Admin:
                    HTMLView.Document.GetElementById("title").InnerText = "Edit admin";
                    HTMLView.Document.GetElementById("unit_row").Hide();
                    HTMLView.Document.GetElementById("provider_row").Hide();
                    break;

                case UserRole.Employee:
                    HTMLView.Document.GetElementById("title").InnerText = "Edit employee";
                    HTMLView.Document.GetElementById("provider_row").Hide();

                    var unitSelected = HTMLView.Document.GetElementById("unit");
                    for (var i = 0; i < Units.Count; i++)
                    {
                        // Option values are list indexes, not unit ids, so the third unit gets
                        // value "2". The user's own unit is preselected by comparing ids.
                        AppendOption(unitSelected, Units[i].Name, i.ToString(), user.Unit?.Id == Units[i].Id);
                    }
                    break;

                case UserRole.Provider:
                    HTMLView.Document.GetElementById("title").InnerText = "Edit provider";
                    HTMLView.Document.GetElementById("unit_row").Hide();

                    var providerSelected = HTMLView.Document.GetElementById("provider");
                    for (var i = 0; i < Providers.Count; i++)
                    {
                        AppendOption(providerSelected, Providers[i].Name, i.ToString(), user.Provider?.Id == Providers[i].Id);
                    }
                    break;
            }

            var statusSelected = HTMLView.Document.GetElementById("status");
            // Status options also use the index into User.StatusIds as their value. The option
            // preselected is the one whose entry equals the user's current status.
            for (var i = 0; i < User.StatusIds.Length; i++)
            {
                AppendOption(
                    statusSelected,
                    View.ResourceManager.GetString("userStatus" + User.StatusIds[i]),
                    i.ToString(),
                    User.StatusIds[i] == (int)user.Status
                );
            }
        }

        protected override bool SaveAction()
        {
            // The && short-circuits, so Save runs only when GetValidUser accepts the form.
            return GetValidUser(out var user, (long)Tag) && Save(user);
        }

        protected override void RedirectAction()
        {
            if (PrevName is null)
            {
                OnChangeView(UserListName);
            }
            else
            {
                // Passes back the previous view's tags so that it reopens on the same record or
                // filter it showed.
                OnChangeView(PrevName, PrevTag, PrevTag2, PrevTag3);
            }
        }

        /// <summary>
        /// Fills the passed user in place and returns whether the row with its id was read; on
        /// failure the user may be partly filled.
        /// </summary>
        private bool LoadUser(User user)
        {
            var returnValue = false;

            View.Connection.Open();

            try
            {
                using var commandLoadUser = new SQLiteCommand(View.Connection)
                {
                    CommandText = "SELECT role_id, status_id, unit_id, provider_id, username, first_name, last_name, email, phone_number FROM user WHERE id = @id"
                };
                commandLoadUser.Parameters.AddWithValue("id", user.Id);
                using var reader = commandLoadUser.ExecuteReader();

                // If no row has this id, returnValue stays false and Init redirects.
                if (reader.Read())
                {
                    returnValue = true;

                    // The role decides below which of unit_id and provider_id is read. The other
                    // column is ignored.
                    user.Role = (UserRole)reader.GetInt32(0);
                    user.Status = (UserStatus)reader.GetInt32(1);

                    if (user.Role == UserRole.Employee)
                    {
                        // A unit deleted or otherwise absent from the Units list leaves Unit null,
                        // so no unit is preselected and the form asks for one of the list.
                        user.Unit = Units.FirstOrDefault(x => x.Id == reader.GetInt32(2));
                    }
                    else if (user.Role == UserRole.Provider)
                    {
                        // Same as for units: a provider missing from Providers leaves Provider
                        // null and nothing preselected.
                        user.Provider = Providers.FirstOrDefault(x => x.Id == reader.GetInt32(3));
                    }

                    user.Username = reader.GetString(4);
                    user.FirstName = reader.GetString(5);
                    user.LastName = reader.GetString(6);
                    user.Email = reader.GetString(7);
                    user.PhoneNumber = reader.GetString(8);
                }
            }
            catch (Exception exception)
            {
                LogFile.Write(exception);
                returnValue = false;
            }
            finally
            {
                View.Connection.Close();
            }

            return returnValue;
        }

        private bool Save(User user)
        {
            View.Connection.Open();

            var sqlTransaction = View.Connection.BeginTransaction();

            try
            {
                using var command = new SQLiteCommand(View.Connection) { Transaction = sqlTransaction };

                // The statement is built in parts. Role-specific and password columns are appended
                // before WHERE, and every parameter is added by name afterwards.
                command.CommandText = "UPDATE user SET role_id=@role_id, status_id=@status_id, username=@username, first_name=@first_name, last_name=@last_name, email=@email, phone_number=@phone_number";
                if (user.Role == UserRole.Employee)
                {
                    command.CommandText += ", unit_id=@unit_id";
                    // user.Unit must be set for an employee. A null Unit throws inside the try,
                    // which ends in rollback and false.
                    command.Parameters.AddWithValue("unit_id", user.Unit.Id);
                }
                else if (user.Role == UserRole.Provider)
                {
                    command.CommandText += ", provider_id=@provider_id";
                    command.Parameters.AddWithValue("provider_id", user.Provider.Id);
                }
                // A null Password leaves the stored password and salt columns unchanged.
                if (user.Password != null)
                {
                    command.CommandText += ", password=@password, salt=@salt";
                    command.Parameters.AddWithValue("password", user.Password);
                    command.Parameters.AddWithValue("salt", user.Salt);
                }
                command.CommandText += " WHERE id = @id";

                command.Parameters.AddWithValue("role_id", (int)user.Role);
                command.Parameters.AddWithValue("status_id", (int)user.Status);
                command.Parameters.AddWithValue("username", user.Username);
                command.Parameters.AddWithValue("first_name", user.FirstName);
                command.Parameters.AddWithValue("last_name", user.LastName);
                command.Parameters.AddWithValue("email", user.Email);
                command.Parameters.AddWithValue("phone_number", user.PhoneNumber);
                command.Parameters.AddWithValue("id", user.Id);

                command.ExecuteNonQuery();

                sqlTransaction.Commit();
            }
            catch (Exception exception)
            {
                // Rolling back before logging ends the open transaction before the connection is
                // closed in finally.
                sqlTransaction.Rollback();

                LogFile.Write(exception);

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
