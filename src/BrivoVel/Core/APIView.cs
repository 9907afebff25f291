/*
 * Base for the JSON API handlers: it checks credentials against the user table and turns handler
 * results into the response body. A successful Authorization stores the matched user in a static
 * property that every view reads, and a failed one clears it. Handlers fill ResponseBody through
 * SetResponse or SetTextResponse, and the server copies it out after Process returns true.
 */
using Custom.Net;
using BrivoVel.Core.Views.Classes;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text;

namespace BrivoVel.Core
{
    public abstract class APIView : View
    {
        /// <summary>
        /// Static, so it is shared by all views and holds whatever user the latest Authorization
        /// call accepted.
        /// </summary>
        protected static User LoggedUser { get; private set; }
        protected string[] Parameters { get; private set; }
        public string ResponseBody { get; private set; } = string.Empty;

        /// <summary>
        /// Null members are left out, so a success omits Errors and a failure omits Data.
        /// </summary>
        private readonly JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        static APIView()
        {

        }

        /**
         * Return true if process url otherwise return false
         */
        public abstract bool Process(HttpServerReceivedArgs args);

        /// <summary>
        /// Succeeds only for a found, Active user whose stored password equals that user's hash of
        /// the given password. Any other outcome resets LoggedUser to null.
        /// </summary>
        public static bool Authorization(string username, string password)
        {
            User user = GetUserByUsername(username);

            if (user != null && user.Status == UserStatus.Active && user.Password == user.GetHashedPassword(password))
            {
                LoggedUser = user;
                return true;
            }

            LoggedUser = null;
            return false;
        }

        protected void SetTextResponse(string plainText)
        {
            ResponseBody = plainText;
        }

        protected bool SetResponse(object value)
        {
            return SetResponse(value, null);
        }

        /// <summary>
        /// Non-empty errors make the response a failure whatever the value is. If serialization
        /// throws, the exception is logged, false is returned, and ResponseBody keeps its previous
        /// content.
        /// </summary>
        protected bool SetResponse(object value, List<APIResponseError> errors)
        {
            try
            {
                APIResponse response = new APIResponse(value, errors);
                ResponseBody = JsonConvert.SerializeObject(response, Newtonsoft.Json.Formatting.None, jsonSerializerSettings);
            }
            catch (Exception exception)
            {
                LogFile.Write(exception);
                return false;
            }

            return true;
        }

        private static User GetUserByUsername(string username)
        {
            User user = null;

            // The connection is shared static state. It is opened for each query and closed in
            // finally, whether the query succeeds or throws.
            Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(Connection))
                {
                    // Matching ignores case because both the column and the parameter are
                    // lowercased, and Deleted users never match. The LEFT JOINs keep users with no
                    // unit or provider, which leaves nulls in columns 10 to 14.
                    command.CommandText = "SELECT u.id, u.status_id, u.role_id, u.username, u.password, u.salt, u.first_name, u.last_name, u.phone_number, u.email, uu.id, uu.name, p.id, p.name, p.price " +
                        "FROM user AS u " +

                        "LEFT JOIN unit AS uu ON uu.id = u.unit_id " +
                        "LEFT JOIN provider AS p ON p.id = u.provider_id " +

                        "WHERE LOWER(u.username) = @username " +
                        "AND u.status_id != @status_id " +
                        "GROUP BY u.id";

                    command.Parameters.AddWithValue("username", username.ToLower());
                    command.Parameters.AddWithValue("status_id", (int)UserStatus.Deleted);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Only the first row is read.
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

                            // A null unit id means no unit was joined, so Unit stays null. The
                            // same check on column 12 guards Provider.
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
                                user.Provider.Price = reader.GetDecimal(14);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                LogFile.Write(exception);
            }
            finally
            {
                Connection.Close();
            }

            return user;
        }
    }
}
