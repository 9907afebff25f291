/*
 * Sign-in screen. Init wires the sign-in button and the Enter key in both fields, and fills in the
 * username when another view passes one as Tag. On submit, it checks the fields, loads the
 * matching user that is not deleted, compares the stored hash with GetHashedPassword of the typed
 * password, and rejects blocked accounts. On success it stores the user in LayoutView.LoggedUser
 * and moves to the dashboard. The username is lowered before the lookup and compared against
 * LOWER(u.username), so case does not matter.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Data.SQLite;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    public class LoginView : LayoutEmptyView
    {
        private HtmlElement LoginButton;
        private HtmlElement UsernameInput;
        private HtmlElement PasswordInput;

        public LoginView() : base()
        {
            Id = 2;
            Name = LoginName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent());
        }

        public override void Init()
        {
            base.Init();

            // The button is looked up by the value of LoginName, so the button id in the markup
            // must equal that name.
            LoginButton = HTMLView.Document.GetElementById(LoginName);
            LoginButton.Click += LoginButton_Click;

            UsernameInput = HTMLView.Document.GetElementById("username");
            // Enter in either field submits the form, as the sign-in button does.
            UsernameInput.KeyUp += Input_KeyUp;

            PasswordInput = HTMLView.Document.GetElementById("password");
            PasswordInput.KeyUp += Input_KeyUp;

            if (Tag != null)
            {
                // Tag is cast to string; CreateFirstUserView passes the new username here.
                SetInputValueById("username", (string)Tag);
            }
        }

        private void Input_KeyUp(object sender, HtmlElementEventArgs e)
        {
            if (e.KeyPressedCode == (int)Keys.Enter)
            {
                // The shared click handler receives null event arguments from this path, which is
                // why it checks e before using it.
                LoginButton_Click(sender, null);
            }
        }

        public override void Release()
        {
            base.Release();

            LoginButton.Click -= LoginButton_Click;
        }

        private void LoginButton_Click(object sender, HtmlElementEventArgs e)
        {
            // e is null when the call comes from Input_KeyUp.
            if (e != null)
            {
                e.ReturnValue = false;
            }

            User user = null;
            HtmlElement usernameError = HTMLView.Document.GetElementById("username_error");
            HtmlElement passwordError = HTMLView.Document.GetElementById("password_error");
            HtmlElement formError = HTMLView.Document.GetElementById("form_error");

            // The username is trimmed and lowered before the lookup, while the password is used
            // exactly as typed.
            string username = GetInputValueById("username").Trim().ToLower();
            string password = GetInputValueById("password");
            // The user lookup and sign-in run only while no error was found.
            bool hasErrors = false;

            if (username.Length == 0)
            {
                UsernameInput.AddClass("is-invalid");
                usernameError.InnerText = View.ResourceManager.GetString("requiredError");
            }
            else
            {
                UsernameInput.RemoveClass("is-invalid");
            }

            if (password.Length == 0)
            {
                PasswordInput.AddClass("is-invalid");
                passwordError.InnerText = View.ResourceManager.GetString("requiredError");
                hasErrors = true;
            }
            else
            {
                PasswordInput.RemoveClass("is-invalid");
            }

            if (!hasErrors)
            {
                user = GetUserByUsername(username);

                // An unknown user and a wrong password show the same loginError message, so the
                // form does not reveal which of the two failed.
                if (user == null || user.Password != user.GetHashedPassword(password))
                {
                    formError.AddClass("d-block");
                    formError.InnerText = View.ResourceManager.GetString("loginError");
                    hasErrors = true;
                }
                else if (user.Status == UserStatus.Blocked)
                {
                    formError.AddClass("d-block");
                    formError.InnerText = View.ResourceManager.GetString("userBlockedError");
                    hasErrors = true;
                }
            }

            if (!hasErrors)
            {
                // LoggedUser is shared through LayoutView and read by LayoutMainView and the
                // profile views.
                LayoutView.LoggedUser = user;
                OnChangeView(DashboardName);
            }
        }

        /// <summary>
        /// Runs a query with left joins to unit and provider, so users that have neither still
        /// match. Only the first row is read. Returns null when no row matches or when the query
        /// throws; the exception is logged and the connection is closed in finally.
        /// </summary>
        private User GetUserByUsername(string username)
        {
            User user = null;
            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.CommandText = "SELECT " +
                                          " u.id " +
                                          ", u.status_id " +
                                          ", u.role_id " +
                                          ", u.username " +
                                          ", u.password " +
                                          ", u.salt " +
                                          ", u.first_name " +
                                          ", u.last_name " +
                                          ", u.phone_number " +
                                          ", u.email " +
                                          ", uu.id " +
                                          ", uu.name " +
                                          ", p.id " +
                                          ", p.name " +
                                          "FROM user AS u " +
                                          "LEFT JOIN unit AS uu ON uu.id = u.unit_id " +
                                          "LEFT JOIN provider AS p ON p.id = u.provider_id " +
                                          "WHERE LOWER(u.username) = @username AND  u.status_id != @status_id " +
                                          "GROUP BY u.id";
                    // The value is lowered again here, so the match does not depend on the caller
                    // lowering it first.
                    command.Parameters.AddWithValue("username", username.ToLower());
                    command.Parameters.AddWithValue("status_id", (int)UserStatus.Deleted);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            user = new User();
                            user.Id = reader.GetInt32(0);
                            user.Status = (UserStatus)reader.GetInt32(1);
                            user.Role = (UserRole)reader.GetInt32(2);
                            user.Username = reader.GetString(3);
                            user.Password = reader.GetString(4);
                            user.Salt = reader.GetString(5);
                            user.FirstName = reader.GetString(6);
                            user.LastName = reader.GetString(7);
                            user.PhoneNumber = reader.GetString(8);
                            user.Email = reader.GetString(9);
                            // The unit columns are NULL when the user has no unit; Unit then stays
                            // null. Provider at columns 12 and 13 works the same way.
                            if (!reader.IsDBNull(10))
                            {
                                user.Unit = new Unit();
                                user.Unit.Id = reader.GetInt32(10);
                                user.Unit.Name = reader.GetString(11);
                            }
                            if (!reader.IsDBNull(12))
                            {
                                user.Provider = new Provider();
                                user.Provider.Id = reader.GetInt32(12);
                                user.Provider.Name = reader.GetString(13);
                            }
                        }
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

            return user;
        }
    }
}
