/*
 * First-run screen that creates the initial administrator account. Init wires the save button and,
 * if CountUsers finds any user that is not deleted, switches straight to the sign-in view. A click
 * on save validates the username, password and confirmation in the page and marks each failure. If
 * all three pass, it builds a User, inserts it with CreateUser, and on success opens the sign-in
 * view with the new username. Each database helper opens and closes View.Connection itself.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public class CreateFirstUserView : LayoutEmptyView
    {
        /// <summary>
        /// Assigned in Init and detached in Release.
        /// </summary>
        private HtmlElement SaveButton;

        public CreateFirstUserView() : base()
        {
            Id = 1;
            Name = CreateFirstUserName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent());
        }

        public override void Init()
        {
            base.Init();

            SaveButton = HTMLView.Document.GetElementById("save");
            SaveButton.Click += SaveButton_Click;

            // CountUsers returns 0 when the query throws, so a database error leaves this form
            // showing.
            if(CountUsers() > 0)
            {
                OnChangeView(LoginName);
            }
        }

        public override void Release()
        {
            base.Release();

            SaveButton.Click -= SaveButton_Click;
        }

        /// <summary>
        /// Each field reports only its first failing rule, in the order empty, length, pattern. All
        /// fields are still checked so that every error appears together.
        /// </summary>
        private void SaveButton_Click(object sender, HtmlElementEventArgs e)
        {
            bool isFormValid = true;
            e.ReturnValue = false;

            HtmlElement usernameAcc = HTMLView.Document.GetElementById("username");
            HtmlElement usernameAccError = HTMLView.Document.GetElementById("username_error");

            HtmlElement passwordAcc = HTMLView.Document.GetElementById("password");
            HtmlElement passwordAccError = HTMLView.Document.GetElementById("password_error");

            HtmlElement confirmPasswordAcc = HTMLView.Document.GetElementById("confirm_password");
            HtmlElement confirmPasswordAccError = HTMLView.Document.GetElementById("confirm_password_error");

            // These values are not trimmed, so spaces count toward the length, and a space in the
            // username then fails the pattern test.
            string username = GetInputValueById("username");
            string password = GetInputValueById("password");

            if (username.Length == 0)
            {
                usernameAcc.AddClass("is-invalid");
                usernameAccError.InnerText = View.ResourceManager.GetString("requiredError");
                isFormValid = false;
            }
            else if (username.Length < 5 || username.Length > 20)
            {
                usernameAcc.AddClass("is-invalid");
                usernameAccError.InnerText = string.Format(View.ResourceManager.GetString("rangeOfTextLengthError"), 5, 20);
                isFormValid = false;
            }
            else if (!Regex.IsMatch(username, "^[-_a-z\\d]+$", RegexOptions.IgnoreCase))
            {
                usernameAcc.AddClass("is-invalid");
                usernameAccError.InnerText = View.ResourceManager.GetString("invalidUsernameError");
                isFormValid = false;
            }
            else
            {
                usernameAcc.RemoveClass("is-invalid");
            }

            if (password.Length == 0)
            {
                passwordAcc.AddClass("is-invalid");
                passwordAccError.InnerText = View.ResourceManager.GetString("requiredError");
                isFormValid = false;
            }
            else if (password.Length < 6 || password.Length > 20)
            {
                passwordAcc.AddClass("is-invalid");
                passwordAccError.InnerText = string.Format(View.ResourceManager.GetString("rangeOfTextLengthError"), 6, 20);
                isFormValid = false;
            }
            else if (!Regex.IsMatch(password, "\\d+") || !Regex.IsMatch(password, "[\\!\\@\\#\\$\\%\\?\\.]+"))
            {
                passwordAcc.AddClass("is-invalid");
                passwordAccError.InnerText = View.ResourceManager.GetString("passwordIncorrectError");
                isFormValid = false;
            }
            else
            {
                passwordAcc.RemoveClass("is-invalid");
                // The confirmation is checked only after the password passes; otherwise its
                // earlier error state is left unchanged.
                string confirmPassword = GetInputValueById("confirm_password");

                if (confirmPassword.Length == 0)
                {
                    confirmPasswordAcc.AddClass("is-invalid");
                    confirmPasswordAccError.InnerText = View.ResourceManager.GetString("requiredError");
                    isFormValid = false;
                }
                else if (confirmPassword != password)
                {
                    confirmPasswordAcc.AddClass("is-invalid");
                    confirmPasswordAccError.InnerText = View.ResourceManager.GetString("differentRepeatedPasswordError");
                    isFormValid = false;
                }
                else
                {
                    confirmPasswordAcc.RemoveClass("is-invalid");
                }
            }

            if (isFormValid)
            {
                User admin = new User();
                admin.Username = username;
                // CreateUser reads user.Password and user.Salt, and SetPassword is the only call
                // between creating the User and inserting it.
                admin.SetPassword(password);

                // The new username goes to the sign-in screen as its Tag so the field is filled
                // in; if the insert fails the form stays open.
                if (CreateUser(admin))
                {
                    OnChangeView(LoginName, username);
                }
            }
        }

        /// <summary>
        /// Counts users whose status is not Deleted. The scalar is converted through ToString
        /// because its runtime type comes from the provider. Any exception is logged and 0 is
        /// returned.
        /// </summary>
        private int CountUsers()
        {
            int result = 0;

            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.CommandText = "SELECT COUNT(*) FROM user WHERE status_id != @status_id";
                    command.Parameters.AddWithValue("status_id", (int)UserStatus.Deleted);

                    object count = command.ExecuteScalar();

                    if (count != null)
                    {
                        result = int.Parse(count.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                View.Connection.Close();
            }

            return result;
        }

        /// <summary>
        /// Inserts an active Admin with fixed placeholder first and last names and empty phone and
        /// email; returns false if the insert fails.
        /// </summary>
        private bool CreateUser(User user)
        {
            // The connection is opened here and closed in finally, so it is released even when the
            // insert throws.
            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.CommandText = "INSERT INTO user(" +
                                          "status_id, " +
                                          "role_id, " +
                                          "username, " +
                                          "password, " +
                                          "salt, " +
                                          "first_name, " +
                                          "last_name, " +
                                          "phone_number, " +
                                          "email" +
                                          ")" +
                                          "VALUES(" +
                                          "@status_id, " +
                                          "@role_id, " +
                                          "@username, " +
                                          "@password, " +
                                          "@salt, " +
                                          "'First', " +
                                          "'Admin', " +
                                          "'', " +
                                          "'')";
                    // Status and role are fixed for this insert, so the first account is always an
                    // active Admin, whatever the User object holds.
                    command.Parameters.AddWithValue("status_id", (int)UserStatus.Active);
                    command.Parameters.AddWithValue("role_id", (int)UserRole.Admin);
                    command.Parameters.AddWithValue("username", user.Username);
                    command.Parameters.AddWithValue("password", user.Password);
                    command.Parameters.AddWithValue("salt", user.Salt);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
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
