/*
 * Serves the user endpoints of an HTTP API backed by SQLite: Process matches the first path
 * segment against Name, then dispatches on HTTP method and segment count. Every logged user can
 * read or edit their own profile; only admins can list, view, add, edit, activate, block or delete
 * users. Writes first go through GetValidUser, which builds a User from the request parameters and
 * collects per-field errors, and are then stored by Add, Save or ChangeStatus. Each database
 * method opens the shared View.Connection itself and closes it in finally, and Process calls them
 * one after another. Deleting only sets the status to Deleted, and the read queries skip such
 * rows.
 */
using Custom.Net;
using BrivoVel.Core.Views.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrivoVel.Core.API
{
    /// <summary>
    /// Handles requests whose first path segment equals Name; the profile routes work for any role,
    /// and the remaining routes run only for admins.
    /// </summary>
    public class UserAPI : APIView
    {
        #region Constructors

        public UserAPI()
        {
            Id = 101;
            // Name is also the route prefix that Process compares with parts[0], so changing it
            // changes the URLs this class answers.
            Name = "user";
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns false when no route matches or a lookup or write fails, so the request is left
        /// unhandled rather than answered.
        /// </summary>
        public override bool Process(HttpServerReceivedArgs args)
        {
            // Routes are matched on these segments. For example, a PUT whose parts are user, 42
            // and block blocks user 42, and a GET with only user lists all users.
            string[] parts = args.SubUrlParts;

            if (parts.Length > 0 && parts[0] == Name)
            {
                #region Profile
                // The profile routes are checked before the admin branch, so admins reach them
                // too, and the word profile is never taken as a user id.
                if (args.HttpMethod == "GET" && parts.Length == 2 && parts[1] == "profile")
                {
                    #region GET - profile

                    // Answers with LoggedUser as it is held in memory; it is not reloaded from the
                    // database.
                    return SetResponse(LoggedUser);

                    #endregion
                }
                else if (args.HttpMethod == "PUT" && parts.Length == 2 && parts[1] == "profile")
                {
                    #region PUT - profile

                    User user;
                    // Id, role and status come from LoggedUser, not from the request, so they
                    // cannot be changed here. Because the id is nonzero, a password is optional,
                    // and basicEdit skips the provider_id checks for providers.
                    List<APIResponseError> errors = GetValidUser(args.Parameters, out user, LoggedUser.Id, LoggedUser.Role, LoggedUser.Status, true);

                    if (errors.Count == 0)
                    {
                        // The unit or provider is taken from LoggedUser. A provider's request
                        // never supplies provider_id, and an employee's unit_id must still pass
                        // validation but is replaced here, so neither can be reassigned through
                        // the profile.
                        if (LoggedUser.Role == UserRole.Provider)
                        {
                            user.Provider = LoggedUser.Provider;
                        }
                        else if (LoggedUser.Role == UserRole.Employee)
                        {
                            user.Unit = LoggedUser.Unit;
                        }

                        // Save runs only when there are no errors; if the write fails, the request
                        // goes unanswered instead of returning the submitted values.
                        if (!Save(user))
                        {
                            return false;
                        }
                    }

                    return SetResponse(user, errors);

                    #endregion
                }
                #endregion
                #region Admin
                else if(LoggedUser.Role == UserRole.Admin)
                {
                    // Shared by the GET, PUT and DELETE branches, each of which fills it with
                    // long.TryParse on parts[1].
                    long id;

                    // Each method branch checks its own segment count. A request that matches the
                    // method but not the shape falls through to the final return false.
                    if (args.HttpMethod == "GET")
                    {
                        #region GET
                        if(parts.Length == 1)
                        {
                            #region GET - list

                            List<User> list;
                            // If LoadList fails, nothing is sent here and control reaches the
                            // final return false.
                            if (LoadList(out list))
                            {
                                return SetResponse(list);
                            }

                            #endregion
                        }
                        else if(parts.Length == 2 && long.TryParse(parts[1], out id))
                        {
                            #region GET - details

                            // Load fills the rest of this object in place and returns whether a
                            // non-deleted row with this id was found.
                            User user = new User() { Id = id };

                            if (Load(user))
                            {
                                return SetResponse(user);
                            }

                            #endregion
                        }
                        #endregion
                    }
                    #region POST
                    else if (args.HttpMethod == "POST" && parts.Length == 2)
                    {
                        #region POST - add

                        // The role comes from the path; for example, POST user/provider creates a
                        // Provider. Any other segment leaves the role at None, and the request is
                        // not handled.
                        UserRole role = UserRole.None;

                        if(parts[1] == "admin")
                        {
                            role = UserRole.Admin;                            
                        }
                        else if (parts[1] == "employee")
                        {
                            role = UserRole.Employee;
                        }
                        else if (parts[1] == "provider")
                        {
                            role = UserRole.Provider;
                        }

                        if(role != UserRole.None)
                        {
                            User user;
                            // Id 0 makes the password mandatory in GetValidUser, and every new
                            // user starts Active.
                            List < APIResponseError > errors = GetValidUser(args.Parameters, out user, 0, role, UserStatus.Active, false);

                            // On success, Add sets user.Id to the new row id, so the response
                            // carries it. With errors, the errors and the submitted values are
                            // returned with Id still 0.
                            if (errors.Count == 0 && !Add(user))
                            {
                                return false;
                            }

                            return SetResponse(user, errors);
                        }                        

                        #endregion
                    }
                    #endregion
                    #region PUT
                    else if (args.HttpMethod == "PUT" && parts.Length > 1 && parts.Length < 4 && long.TryParse(parts[1], out id))
                    {                        
                        // Fetches only the role, status and count of open CRs. Null means the user
                        // is missing, deleted or failed to load, and then no PUT route applies.
                        User user = GetUserById(id);

                        if(user != null)
                        {
                            if (parts.Length == 2)
                            {
                                #region PUT - edit

                                User editedUser;
                                // Role and status are kept from the stored user, so an edit cannot
                                // change them. A blank password never calls SetPassword, and Save
                                // writes the password only when one was set.
                                List<APIResponseError> errors = GetValidUser(args.Parameters, out editedUser, id, user.Role, user.Status, false);

                                if (errors.Count == 0 && !Save(editedUser))
                                {
                                    return false;
                                }

                                return SetResponse(editedUser, errors);
                                #endregion
                            }
                            else if (parts[2] == "active" && user.Status == UserStatus.Blocked)
                            {
                                #region PUT - active

                                // Only a Blocked user can be activated and only an Active user
                                // blocked. Any other pairing, or a third segment other than active
                                // or block, falls through unanswered.
                                user.Status = UserStatus.Active;

                                if (!ChangeStatus(user))
                                {
                                    return false;
                                }

                                return SetResponse(user);

                                #endregion
                            }
                            else if (parts[2] == "block" && user.Status == UserStatus.Active)
                            {
                                #region PUT - block

                                user.Status = UserStatus.Blocked;

                                if (!ChangeStatus(user))
                                {
                                    return false;
                                }

                                return SetResponse(user);

                                #endregion
                            }                            
                        }
                    }
                    #endregion
                    #region DELETE
                    else if (args.HttpMethod == "DELETE" && parts.Length == 2 && long.TryParse(parts[1], out id))
                    {
                        #region DELETE - delete

                        User user = GetUserById(id);

                        // Deletion is allowed only while the user is not already deleted and no
                        // non-deleted CR names them as employee. The row is kept with status
                        // Deleted and is hidden by the status filters in the queries below.
                        if (user != null && user.Status != UserStatus.Deleted && user.NumberOfCRs == 0)
                        {
                            user.Status = UserStatus.Deleted;

                            if (!ChangeStatus(user))
                            {
                                return false;
                            }

                            return SetResponse(user);
                        }

                        #endregion
                    }
                    #endregion
                }
                #endregion
            }

            // Reached for unknown routes, for admin routes requested by non-admins, for missing
            // users and for failed reads.
            return false;
        }

/// <summary>
/// Reads every non-deleted user with the summary columns only, highest id first. On an exception it
/// logs the error and returns false, and the list may already hold some rows.
/// </summary>
private bool LoadList(out List<User> list)
{
    list = new List<User>();

    // Open is called before the try, so a failure to open reaches the caller instead of being
    // logged here.
    View.Connection.Open();

    try
    {
        using (SQLiteCommand command = new SQLiteCommand(View.Connection))
        {
            command.CommandText = @"SELECT u.id, u.status_id, u.role_id, u.username, u.first_name, u.last_name
 FROM user AS u WHERE u.status_id != @status_id GROUP BY u.id ORDER BY u.id DESC";

            command.Parameters.AddWithValue("status_id", (int)UserStatus.Deleted);

            using (SQLiteDataReader sqldr = command.ExecuteReader())
            {
                while (sqldr.Read())
                {
                    User user = new User();
                    user.Id = sqldr.GetInt32(0);
                    user.Status = (UserStatus)sqldr.GetInt32(1);
                    user.Role = (UserRole)sqldr.GetInt32(2);
                    user.Username = sqldr.GetString(3);
                    user.FirstName = sqldr.GetString(4);
                    user.LastName = sqldr.GetString(5);

                    list.Add(user);
                }
            }
        }
    }
    catch (Exception ex)
    {
        LogFile.Write(ex);
        return false;
    }
    finally
    {
        View.Connection.Close();
    }

    return true;
}
/// <summary>
/// Fills the given user in place from the row with user.Id, ignoring deleted users, and returns
/// whether a row was read. Query exceptions are logged rather than thrown.
/// </summary>
private bool Load(User user)
{
    bool exists = false;

    View.Connection.Open();

    try
    {
        using (SQLiteCommand command = new SQLiteCommand(View.Connection))
        {
            // The LEFT JOINs keep the user row when the unit or provider is missing or deleted.
            // Because the status conditions sit in the ON clauses, such cases just give NULL
            // columns, which are checked below.
            command.CommandText = @"SELECT u.role_id, u.status_id, u.username, u.first_name, u.last_name,
 u.email, u.phone_number, unit.id, unit.name, provider.id, provider.name, provider.price
 FROM user AS u LEFT JOIN unit ON unit.id = u.unit_id AND unit.status_id != @u_status_id 
 LEFT JOIN provider ON provider.id = u.provider_id AND provider.status_id != @p_status_id 
 WHERE u.id = @id AND u.status_id != @status_id GROUP BY u.id";

            command.Parameters.AddWithValue("id", user.Id);
            command.Parameters.AddWithValue("status_id", (int)UserStatus.Deleted);
            command.Parameters.AddWithValue("u_status_id", (int)UnitStatus.Deleted);
            command.Parameters.AddWithValue("p_status_id", (int)ProviderStatus.Deleted);

            using (SQLiteDataReader sqldr = command.ExecuteReader())
            {
                if (sqldr.Read())
                {
                    exists = true;

                    user.Role = (UserRole)sqldr.GetInt32(0);
                    user.Status = (UserStatus)sqldr.GetInt32(1);
                    user.Username = sqldr.GetString(2);
                    user.FirstName = sqldr.GetString(3);
                    user.LastName = sqldr.GetString(4);
                    user.Email = sqldr.GetString(5);
                    user.PhoneNumber = sqldr.GetString(6);

                    // The unit or provider columns are read only for the matching role, and only
                    // when the joined unit or provider is not deleted.
                    if (user.Role == UserRole.Employee && !sqldr.IsDBNull(7))
                    {
                        user.Unit = new Unit();
                        user.Unit.Id = sqldr.GetInt32(7);
                        user.Unit.Name = sqldr.GetString(8);
                    }
                    else if(user.Role == UserRole.Provider && !sqldr.IsDBNull(9))
                    {
                        user.Provider = new Provider();
                        user.Provider.Id = sqldr.GetInt32(9);
                        user.Provider.Name = sqldr.GetString(10);
                        user.Provider.Price = sqldr.GetDecimal(11);
                    }                    
                }
            }
        }
    }
    catch (Exception ex)
    {
        LogFile.Write(ex);
    }
    finally
    {
        View.Connection.Close();
    }

    return exists;
}

/// <summary>
/// Builds a User from the request and returns at most one error per field, because each field stops
/// at its first failed check. The out user is set even when errors are returned. For example,
/// username abc has length 3 and gets only the 5 to 20 range error, without the format or
/// uniqueness checks.
/// </summary>
private List<APIResponseError> GetValidUser(NameValueCollection parameters, out User user, long userId, UserRole userRole, UserStatus status, bool basicEdit)
{

    List<APIResponseError> errors = new List<APIResponseError>();

    user = new User();
    user.Id = userId;
    user.Role = userRole;
    user.Status = status;
    // Values are used as sent, without trimming, so surrounding spaces count toward lengths and
    // validation; only the password and the ids are trimmed.
    user.Username = parameters.AllKeys.Contains("username") ? parameters["username"] : string.Empty;
    user.FirstName = parameters.AllKeys.Contains("first_name") ? parameters["first_name"] : string.Empty;
    user.LastName = parameters.AllKeys.Contains("last_name") ? parameters["last_name"] : string.Empty;
    user.Email = parameters.AllKeys.Contains("email") ? parameters["email"] : string.Empty;
    user.PhoneNumber = parameters.AllKeys.Contains("phone_number") ? parameters["phone_number"] : string.Empty;

    string password = parameters.AllKeys.Contains("password") ? parameters["password"].Trim() : string.Empty;

    if (user.Username.Length == 0)
    {
        errors.Add(new APIResponseError("username", View.ResourceManager.GetString("requiredError")));
    }
    else if (user.Username.Length < 5 || user.Username.Length > 20)
    {
        // Length is checked before format, so a 4-character name reports the 5 to 20 range and
        // IsValidUsername is not run.
        errors.Add(new APIResponseError("username", string.Format(View.ResourceManager.GetString("rangeOfTextLengthError"), 5, 20)));
    }
    else if (!Validator.IsValidUsername(user.Username))
    {
        errors.Add(new APIResponseError("username", View.ResourceManager.GetString("invalidUsernameError")));
    }
    else if (Validator.IsUsernameExists(View.Connection, user))
    {
        errors.Add(new APIResponseError("username", View.ResourceManager.GetString("usernameExistsError")));
    }

    if (user.FirstName.Length == 0)
    {
        errors.Add(new APIResponseError("first_name", View.ResourceManager.GetString("requiredError")));
    }
    else if (user.FirstName.Length > 40)
    {
        errors.Add(new APIResponseError("first_name", string.Format(View.ResourceManager.GetString("tooLongTextError"), 40)));
    }
    else if (!Validator.IsValidFirstName(user.FirstName))
    {
        errors.Add(new APIResponseError("first_name", View.ResourceManager.GetString("invalidFirstNameError")));
    }

    if (user.LastName.Length == 0)
    {
        errors.Add(new APIResponseError("last_name", View.ResourceManager.GetString("requiredError")));
    }
    else if (user.LastName.Length > 40)
    {
        errors.Add(new APIResponseError("last_name", string.Format(View.ResourceManager.GetString("tooLongTextError"), 40)));
    }
    else if (!Validator.IsValidLastName(user.LastName))
    {
        errors.Add(new APIResponseError("last_name", View.ResourceManager.GetString("invalidLastNameError")));
    }

    if (user.Email.Length == 0)
    {
        errors.Add(new APIResponseError("email", View.ResourceManager.GetString("requiredError")));
    }
    else if (user.Email.Length > 255)
    {
        errors.Add(new APIResponseError("email", string.Format(View.ResourceManager.GetString("tooLongTextError"), 255)));
    }
    else if (!Validator.IsValidEmail(user.Email))
    {
        errors.Add(new APIResponseError("email", View.ResourceManager.GetString("emailError")));
    }

    // Phone numbers have no length bound in this method; only IsValidPhoneNumber limits them.
    if (user.PhoneNumber.Length == 0)
    {
        errors.Add(new APIResponseError("phone_number", View.ResourceManager.GetString("requiredError")));
    }
    else if (!Validator.IsValidPhoneNumber(user.PhoneNumber))
    {
        errors.Add(new APIResponseError("phone_number", View.ResourceManager.GetString("invalidPhoneNumberError")));
    }

    string idText = string.Empty;

    // Employees must give a unit in every mode, including profile edits. Providers must give
    // provider_id only when basicEdit is false, and admins need neither.
    if (userRole == UserRole.Employee)
    {
        idText = parameters.AllKeys.Contains("unit_id") ? parameters["unit_id"].Trim() : string.Empty;

        long unitId = -1;

        if (idText.Length == 0)
        {
            errors.Add(new APIResponseError("unit_id", View.ResourceManager.GetString("requiredError")));
        }
        else if (!long.TryParse(idText, out unitId))
        {
            errors.Add(new APIResponseError("unit_id", View.ResourceManager.GetString("incorrectIdError")));
        }
        else if (!Validator.IsUnitIdExists(View.Connection, unitId))
        {
            errors.Add(new APIResponseError("unit_id", View.ResourceManager.GetString("unitNotExistsError")));
        }
        else
        {
            // Only the id is set here; the unit's name is not loaded.
            user.Unit = new Unit() { Id = unitId };
        }
    }
    else if (userRole == UserRole.Provider && !basicEdit)
    {
        idText = parameters.AllKeys.Contains("provider_id") ? parameters["provider_id"].Trim() : string.Empty;

        long providerId = -1;

        if (idText.Length == 0)
        {
            errors.Add(new APIResponseError("provider_id", View.ResourceManager.GetString("requiredError")));
        }
        else if (!long.TryParse(idText, out providerId))
        {
            errors.Add(new APIResponseError("provider_id", View.ResourceManager.GetString("incorrectIdError")));
        }
        else
        {
            Provider provider;
            // On success, the lookup also supplies the Provider object that is stored on the user.
            if (!Validator.IsProviderIdExists(View.Connection, providerId, out provider))
            {
                errors.Add(new APIResponseError("provider_id", View.ResourceManager.GetString("providerNotExistsError")));
            }
            else
            {
                user.Provider = provider;
            }
        }
    }


    // A password is required only when creating a user (Id 0). When editing, an empty value leaves
    // the stored password as it is.
    if (user.Id == 0 && password.Length == 0)
    {
        errors.Add(new APIResponseError("password", View.ResourceManager.GetString("requiredError")));
    }
    else if (password.Length > 0)
    {
        // For example, abc123 has the right length and a digit but none of ! @ # $ % ? . so it
        // gets passwordIncorrectError, while abc12! passes and is set.
        if (password.Length < 6 || password.Length > 20)
        {
            errors.Add(new APIResponseError("password", string.Format(View.ResourceManager.GetString("rangeOfTextLengthError"), 6, 20)));
        }
        else if (!Regex.IsMatch(password, @"\d+") || !Regex.IsMatch(password, @"[\!\@\#\$\%\?\.]+"))
        {
            errors.Add(new APIResponseError("password", View.ResourceManager.GetString("passwordIncorrectError")));
        }
        else
        {
            // SetPassword runs only for a valid password. Add and Save then store user.Password
            // and user.Salt.
            user.SetPassword(password);
        }
    }

    return errors;
}
/// <summary>
/// Inserts a row whose column list depends on the role, so unit_id or provider_id is written only
/// for employees or providers. It expects user.Unit or user.Provider to be set for those roles, as
/// GetValidUser does when it returns no errors. Any failure rolls back the transaction, logs the
/// error and returns false.
/// </summary>
private bool Add(User user)
{
    View.Connection.Open();

    SQLiteTransaction transaction = View.Connection.BeginTransaction();

    try
    {
        using (SQLiteCommand command = new SQLiteCommand(View.Connection))
        {
            command.Transaction = transaction;

            if(user.Role == UserRole.Employee)
            {
                command.CommandText = @"INSERT INTO user (role_id, status_id, unit_id, username,
first_name, last_name, email, phone_number, password, salt)
VALUES (@role_id, @status_id, @unit_id, @username, @first_name, @last_name, @email, @phone_number, @password, @salt)";

                command.Parameters.AddWithValue("unit_id", user.Unit.Id);
            }
            else if (user.Role == UserRole.Provider)
            {
                command.CommandText = @"INSERT INTO user (role_id, status_id, provider_id, username, 
first_name, last_name, email, phone_number, password, salt)
 VALUES (@role_id, @status_id, @provider_id, @username, @first_name, @last_name, @email, @phone_number, @password, @salt)";

                command.Parameters.AddWithValue("provider_id", user.Provider.Id);
            }
            else
            {
                command.CommandText = @"INSERT INTO user (role_id, status_id, username,
first_name, last_name, email, phone_number, password, salt)
VALUES (@role_id, @status_id, @username, @first_name, @last_name, @email, @phone_number, @password, @salt)";
            }

            command.Parameters.AddWithValue("role_id", (int)user.Role);
            command.Parameters.AddWithValue("status_id", (int)user.Status);
            command.Parameters.AddWithValue("username", user.Username);
            command.Parameters.AddWithValue("first_name", user.FirstName);
            command.Parameters.AddWithValue("last_name", user.LastName);
            command.Parameters.AddWithValue("email", user.Email);
            command.Parameters.AddWithValue("phone_number", user.PhoneNumber);
            command.Parameters.AddWithValue("password", user.Password);
            command.Parameters.AddWithValue("salt", user.Salt);

            command.ExecuteNonQuery();

            // Read before the connection is closed, because SQLite tracks the last inserted row id
            // per connection.
            user.Id = View.Connection.LastInsertRowId;
        }

        transaction.Commit();
    }
    catch (Exception ex)
    {
        transaction.Rollback();
        LogFile.Write(ex);
        return false;
    }
    finally
    {
        View.Connection.Close();
    }

    return true;
}

/// <summary>
/// Loads only the role, the status and the count of non-deleted CRs where this user is the
/// employee. Returns null when the user does not exist, is deleted or the query fails.
/// </summary>
private User GetUserById(long id)
{
    User user = null;

    View.Connection.Open();

    try
    {
        using (SQLiteCommand command = new SQLiteCommand(View.Connection))
        {
            // u.id refers to the outer query's row, so this text works only as the correlated
            // subquery embedded below.
            string crCountQuery = "SELECT COUNT(*) FROM cr AS c WHERE c.employee_id = u.id AND c.status_id != @c_status_id";

            command.CommandText = @"SELECT u.role_id, u.status_id, (" + crCountQuery + @")
FROM user AS u WHERE u.id = @id AND u.status_id != @status_id";

            command.Parameters.AddWithValue("id", id);
            command.Parameters.AddWithValue("c_status_id", (int)CRStatus.Deleted);
            command.Parameters.AddWithValue("status_id", (int)UserStatus.Deleted);

            using (SQLiteDataReader sqldr = command.ExecuteReader())
            {
                if (sqldr.Read())
                {
                    user = new User();
                    user.Id = id;
                    user.Role = (UserRole)sqldr.GetInt32(0);
                    user.Status = (UserStatus)sqldr.GetInt32(1);
                    user.NumberOfCRs = sqldr.GetInt32(2);
                }
            }
        }
    }
    catch (Exception ex)
    {
        LogFile.Write(ex);
    }
    finally
    {
        View.Connection.Close();
    }

    return user;
}
/// <summary>
/// Updates the row at user.Id with the profile fields, plus unit_id or provider_id depending on the
/// role. Password and salt are written only when a new password was set, and role and status are
/// never written here.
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

            // The SQL is built in pieces, with the WHERE clause appended last. Parameters are
            // bound by name, so the order in which they are added does not matter.
            command.CommandText = "UPDATE user SET username=@username, first_name=@first_name, last_name=@last_name," +
                " email=@email, phone_number=@phone_number";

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
                command.CommandText += ", password=@password, salt=@salt";

                command.Parameters.AddWithValue("password", user.Password);
                command.Parameters.AddWithValue("salt", user.Salt);
            }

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
    catch (Exception ex)
    {
        transaction.Rollback();
        LogFile.Write(ex);
        return false;
    }
    finally
    {
        View.Connection.Close();
    }

    return true;
}

/// <summary>
/// Writes only status_id for user.Id, so callers set user.Status first. It does no transition
/// checks of its own; activate, block and delete check the current status before calling it.
/// </summary>
private bool ChangeStatus(User user)
{
    View.Connection.Open();

    SQLiteTransaction transaction = View.Connection.BeginTransaction();

    try
    {
        using (SQLiteCommand command = new SQLiteCommand(View.Connection))
        {
            command.Transaction = transaction;

            command.CommandText = "UPDATE user SET status_id=@status_id WHERE id = @id";

            command.Parameters.AddWithValue("status_id", (int)user.Status);
            command.Parameters.AddWithValue("id", user.Id);

            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }
    catch (Exception ex)
    {
        transaction.Rollback();
        LogFile.Write(ex);
        return false;
    }
    finally
    {
        View.Connection.Close();
    }

    return true;
}
        #endregion
    }
}
