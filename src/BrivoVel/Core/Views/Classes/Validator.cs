/*
 * Checks user input with regular expressions and checks the SQLite tables for duplicate or missing
 * records. Each database check opens the passed connection, runs one parameterized query and
 * closes the connection in finally. Query errors are logged through LogFile and give false or an
 * empty result instead of throwing. Open is called before the try, so the connection must be
 * closed on entry, and a failure to open reaches the caller. Duplicate checks compare lowercased
 * values, skip rows marked deleted and skip the record's own id, so saving a record under its
 * current name or number is not a clash.
 */
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;

namespace BrivoVel.Core.Views.Classes
{
    public static class Validator
    {
        public static bool IsValidEmail(string email)
        {
            try
            {
                new MailAddress(email);
                return Regex.IsMatch(email, @"^.+@.+\..{2,}$");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts one or more ASCII letters of either case, digits, hyphens and underscores; an
        /// empty string fails and null makes Regex.IsMatch throw.
        /// </summary>
        public static bool IsValidUsername(string username)
        {
            return Regex.IsMatch(username, @"^[-_a-z\d]+$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The first character must be a Unicode letter. After it come letters, hyphens,
        /// whitespace, backslashes and apostrophes, so "Anne-Marie" passes and "-Anne" fails.
        /// </summary>
        public static bool IsValidFirstName(string firstName)
        {
            return Regex.IsMatch(firstName, @"^[\p{L}]{1}[-\p{L}\s\\\']*$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Uses the same pattern as IsValidFirstName.
        /// </summary>
        public static bool IsValidLastName(string lastName)
        {
            return Regex.IsMatch(lastName, @"^[\p{L}]{1}[-\p{L}\s\\\']*$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Only digits, plus, minus, parentheses and whitespace are allowed, and there must be 9 to
        /// 13 digits. "+48 (12) 345-67-89" has 11 digits and passes; "123-456" has 6 and fails.
        /// </summary>
        public static bool IsValidPhoneNumber(string phoneNumber)
        {
            var digitCount = phoneNumber.Count(x => char.IsDigit(x));
            return Regex.IsMatch(phoneNumber, @"^[-\+\(\)0-9\s]+$", RegexOptions.IgnoreCase) && digitCount >= 9 && digitCount <= 13;
        }

        /// <summary>
        /// Builds the pattern from the limits: with 5 and 2 it becomes ^[0-9]{1,5}(\.[0-9]{1,2})?$,
        /// so "123.45" passes while "123.", ".5", "-1" and "1,5" fail. A limit of zero yields the
        /// quantifier {1,0}, which .NET rejects by throwing.
        /// </summary>
        public static bool IsValidDecimal(string value, int maxIntegerDigits, int maxFractionDigits)
        {
            return Regex.IsMatch(value, @"^[0-9]{1," + maxIntegerDigits + @"}(\.[0-9]{1," + maxFractionDigits + @"})?$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Accepts letters, digits, whitespace, hyphens and underscores in any mix, so a string of
        /// spaces passes but an empty string fails.
        /// </summary>
        public static bool IsValidName(string name)
        {
            return Regex.IsMatch(name, @"^[-_\p{L}\d\s]+$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True when another non-deleted user already has this username, ignoring case.
        /// </summary>
        public static bool IsUsernameExists(System.Data.SQLite.SQLiteConnection connection, User user)
        {
            connection.Open();
            bool result = false;
            try
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT id FROM user WHERE LOWER(username)=@username" +
                        " AND id != @id AND status_id != @status_id";

                    // Lowercasing here and LOWER in the SQL lets "Admin" and "admin" match.
                    cmd.Parameters.AddWithValue("username", user.Username.ToLower());
                    cmd.Parameters.AddWithValue("id", user.Id);
                    cmd.Parameters.AddWithValue("status_id", (int)UserStatus.Deleted);

                    using (var reader = cmd.ExecuteReader())
                    {
                        // Read is true if at least one row matched; result stays false when the
                        // query throws.
                        result = reader.Read();
                    }
                }
            }
            catch (System.Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// True only for a unit id that exists and is not marked deleted.
        /// </summary>
        public static bool IsUnitIdExists(System.Data.SQLite.SQLiteConnection connection, long id)
        {
            connection.Open();
            bool result = false;
            try
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT id FROM unit WHERE id=@id AND status_id != @status_id";

                    cmd.Parameters.AddWithValue("id", id);
                    cmd.Parameters.AddWithValue("status_id", (int)UnitStatus.Deleted);

                    using (var reader = cmd.ExecuteReader())
                    {
                        result = reader.Read();
                    }
                }
            }
            catch (System.Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Runs the other overload and discards the provider it fills.
        /// </summary>
        public static bool IsProviderIdExists(System.Data.SQLite.SQLiteConnection connection, long id)
        {
            Provider provider;
            return IsProviderIdExists(connection, id, out provider);
        }

        /// <summary>
        /// On a match, provider gets the id, name and price from the row. When no row matches or
        /// the query fails, it returns false and provider is null.
        /// </summary>
        public static bool IsProviderIdExists(System.Data.SQLite.SQLiteConnection connection, long id, out Provider provider)
        {
            connection.Open();
            bool result = false;
            provider = null;
            try
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT id, name, price FROM provider WHERE id=@id AND status_id != @status_id";

                    cmd.Parameters.AddWithValue("id", id);
                    cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            provider = new Provider();
                            // The id is read as a 32-bit value and widened to long.
                            provider.Id = reader.GetInt32(0);
                            provider.Name = reader.GetString(1);
                            provider.Price = reader.GetDecimal(2);
                            result = true;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Applies the same duplicate rule as IsUsernameExists to unit names.
        /// </summary>
        public static bool IsUnitNameExists(System.Data.SQLite.SQLiteConnection connection, Unit unit)
        {
            connection.Open();
            bool result = false;
            try
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT id FROM unit WHERE LOWER(name)=@name" +
                        " AND id != @id AND status_id != @status_id";

                    cmd.Parameters.AddWithValue("name", unit.Name.ToLower());
                    cmd.Parameters.AddWithValue("id", unit.Id);
                    cmd.Parameters.AddWithValue("status_id", (int)UnitStatus.Deleted);

                    using (var reader = cmd.ExecuteReader())
                    {
                        result = reader.Read();
                    }
                }
            }
            catch (System.Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Applies the same duplicate rule to provider names.
        /// </summary>
        public static bool IsProviderNameExists(System.Data.SQLite.SQLiteConnection connection, Provider provider)
        {
            connection.Open();
            bool result = false;
            try
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT id FROM provider WHERE LOWER(name)=@name" +
                        " AND id != @id AND status_id != @status_id";

                    cmd.Parameters.AddWithValue("name", provider.Name.ToLower());
                    cmd.Parameters.AddWithValue("id", provider.Id);
                    cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);

                    using (var reader = cmd.ExecuteReader())
                    {
                        result = reader.Read();
                    }
                }
            }
            catch (System.Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Applies the same duplicate rule to CR numbers across all non-deleted CRs.
        /// </summary>
        public static bool IsCRNumberExists(System.Data.SQLite.SQLiteConnection connection, CR cr)
        {
            connection.Open();
            bool result = false;
            try
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT id FROM cr WHERE LOWER(number)=@number" +
                        " AND id != @id AND status_id != @status_id";

                    cmd.Parameters.AddWithValue("number", cr.Number.ToLower());
                    cmd.Parameters.AddWithValue("id", cr.Id);
                    cmd.Parameters.AddWithValue("status_id", (int)CRStatus.Deleted);

                    using (var reader = cmd.ExecuteReader())
                    {
                        result = reader.Read();
                    }
                }
            }
            catch (System.Exception e)
            {
                LogFile.Write(e);
            }
            finally
            {
                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Runs the other overload and discards the provider it finds.
        /// </summary>
        public static bool IsAvailableProviderIdForClonedCR(System.Data.SQLite.SQLiteConnection connection, long id, CR clonedCR)
        {
            Provider provider = null;
            return IsAvailableProviderIdForClonedCR(connection, id, clonedCR, out provider);
        }

        /// <summary>
        /// For a CR without a Parent, the id must name an existing non-deleted provider other than
        /// the CR's current one, so clonedCR.Provider must be set. For a CR with a Parent, the id
        /// must be among the providers GetAvailableProvidersForClone returns for that parent. In
        /// both cases provider is the match or null.
        /// </summary>
        public static bool IsAvailableProviderIdForClonedCR(System.Data.SQLite.SQLiteConnection connection, long id, CR clonedCR, out Provider provider)
        {
            if (clonedCR.Parent == null)
            {
                return IsProviderIdExists(connection, id, out provider) && id != clonedCR.Provider.Id;
            }
            var availableProviders = GetAvailableProvidersForClone(connection, clonedCR);
            provider = availableProviders.FirstOrDefault(x => x.Id == id);
            return provider != null;
        }

        /// <summary>
        /// Lists non-deleted providers that have no live child of clonedCR.Parent, where live means
        /// any status except Rejected, Archived and Deleted. If the parent's children belong to
        /// provider 2 with status Approved and provider 3 with status Rejected, provider 2 is left
        /// out and provider 3 stays. clonedCR.Parent must not be null.
        /// </summary>
        private static System.Collections.Generic.List<Provider> GetAvailableProvidersForClone(System.Data.SQLite.SQLiteConnection connection, CR clonedCR)
        {
            var list = new System.Collections.Generic.List<Provider>();
            connection.Open();
            try
            {
                using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
                {
                    // The excluded statuses are inlined as integers from the enum; only the parent
                    // id and the provider status are parameters.
                    string statusIds =
                        (int)CRStatus.Rejected +
                        "," + (int)CRStatus.Archived +
                        "," + (int)CRStatus.Deleted;
                    // Correlated on p.id, so the count is taken separately for each provider.
                    string subQuery = "SELECT COUNT(*) FROM cr WHERE cr.parent_id = @parent_id" +
                        " AND cr.provider_id = p.id AND cr.status_id NOT IN(" + statusIds + ")";

                    // HAVING keeps only providers whose count is zero, so NumberOfCRs is 0 on
                    // every returned provider.
                    cmd.CommandText = "SELECT p.id, p.name, p.price, (" + subQuery + ") AS crCount FROM provider AS p" +
                        " WHERE p.status_id != @status_id GROUP BY p.id" +
                        " HAVING crCount = 0";

                    cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);
                    cmd.Parameters.AddWithValue("parent_id", clonedCR.Parent.Id);

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var provider = new Provider();
                            provider.Id = reader.GetInt32(0);
                            provider.Name = reader.GetString(1);
                            provider.Price = reader.GetDecimal(2);
                            provider.NumberOfCRs = reader.GetInt32(3);
                            list.Add(provider);
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                // After an error the list holds whatever rows were read before it, possibly none.
                LogFile.Write(e);
            }
            finally
            {
                connection.Close();
            }
            return list;
        }
    }
}
