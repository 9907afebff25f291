/*
 * Serves admin-only HTTP requests for provider records kept in SQLite, selected by the first URL
 * segment matching Name. Process dispatches on the HTTP method and segment count. GET lists all
 * providers or loads one. POST validates and inserts. PUT checks the record exists, then validates
 * and updates it. DELETE soft-deletes a provider only when no live users or CRs point at it. Each
 * data method opens the connection, runs its SQL and closes it in finally, and the write methods
 * use a transaction that is rolled back on any exception; a false return means the request was not
 * handled here or a database step failed.
 */
using Custom.Net;
using BrivoVel.Core.Views.Classes;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
namespace BrivoVel.Core.API
{
    public class ProviderAPI : APIView
    {
        public ProviderAPI() : base()
        {
            Id = 103;
            // Process compares this value with the first URL segment, so it decides which request
            // paths this class answers.
            Name = "provider";
        }

        public override bool Process(HttpServerReceivedArgs args)
        {
            string[] subUrlParts = args.SubUrlParts;
            // Non-admin callers get false exactly like an unmatched path, so no data is read for
            // them.
            if (subUrlParts.Length == 0 || subUrlParts[0] != Name || LoggedUser.Role != UserRole.Admin)
                return false;

            long id;
            if (args.HttpMethod == "GET")
            {
                if (subUrlParts.Length == 1)
                {
                    List<Provider> list;
                    // A failed query makes LoadList return false, which falls through to the final
                    // false rather than answering with a partial list.
                    if (LoadList(out list))
                        return SetResponse(list);
                }
                else if (subUrlParts.Length == 2 && long.TryParse(subUrlParts[1], out id))
                {
                    // Only Id is set here; Load fills the remaining fields in place and reports
                    // whether a non-deleted row matched.
                    Provider provider = new Provider() { Id = id };
                    if (Load(provider))
                        return SetResponse(provider);
                }
            }
            else if (args.HttpMethod == "POST")
            {
                Provider provider;
                // New providers are validated with Id 0; Add later writes the real row id back
                // into the same object.
                List<APIResponseError> errors = GetValidProvider(args.Parameters, out provider, 0);
                // Validation errors do not return false: the insert is skipped and the errors are
                // sent with the provider. Only a failed insert yields false.
                if (errors.Count == 0 && !Add(provider))
                    return false;

                return SetResponse(provider, errors);
            }
            else if (args.HttpMethod == "PUT" && subUrlParts.Length == 2 && long.TryParse(subUrlParts[1], out id) && GetProviderById(id) != null)
            {
                Provider provider;
                // The existence check in the condition above runs before validation, so a missing
                // or deleted id never reaches Save and the request returns false.
                List<APIResponseError> errors = GetValidProvider(args.Parameters, out provider, id);
                if (errors.Count == 0 && !Save(provider))
                    return false;
                return SetResponse(provider, errors);
            }
            else if (args.HttpMethod == "DELETE" && subUrlParts.Length == 2 && long.TryParse(subUrlParts[1], out id))
            {
                Provider provider = GetProviderById(id);
                // The counts come from GetProviderById and exclude deleted users and CRs. A
                // provider with one active user and three deleted CRs has NumberOfUsers 1, so it
                // is kept and the request returns false.
                if (provider != null && provider.Status != ProviderStatus.Deleted && provider.NumberOfUsers == 0 && provider.NumberOfCRs == 0)
                {
                    // Status is set before the database write so the response shows the provider
                    // as Deleted.
                    provider.Status = ProviderStatus.Deleted;
                    if (!Delete(provider))
                        return false;
                    return SetResponse(provider);
                }
            }

            // Reached for unknown methods, unparsable ids, missing records and GET lookups that
            // failed.
            return false;
        }

        private bool LoadList(out List<Provider> list)
        {
            // The list is created before the query, so on failure the caller still holds a
            // non-null, possibly partly filled list, and Process ignores it.
            list = new List<Provider>();
            Connection.Open();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(Connection))
                {
                    // Both subqueries are correlated on p.id and skip deleted rows, so each
                    // provider row carries its live user and CR counts.
                    string subQueryUser = "SELECT COUNT(*) FROM user AS u WHERE u.provider_id = p.id AND u.status_id != @u_status_id";
                    string subQueryCr = "SELECT COUNT(*) FROM cr WHERE cr.provider_id = p.id AND cr.status_id != @cr_status_id";
                    cmd.CommandText =
                        "SELECT p.id, p.name, p.price, (" + subQueryUser + "), (" + subQueryCr + ") FROM provider AS p"
                        + " WHERE status_id!=@status_id GROUP BY p.id ORDER BY p.name";
                    // Statuses are bound as their integer values, which is how the status_id
                    // columns are compared.
                    cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);
                    cmd.Parameters.AddWithValue("u_status_id", (int)UserStatus.Deleted);
                    cmd.Parameters.AddWithValue("cr_status_id", (int)CRStatus.Deleted);

                    using (SQLiteDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            Provider provider = new Provider();
                            provider.Id = r.GetInt32(0);
                            provider.Name = r.GetString(1);
                            provider.Price = r.GetDecimal(2);
                            provider.NumberOfUsers = r.GetInt32(3);
                            provider.NumberOfCRs = r.GetInt32(4);
                            list.Add(provider);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
                return false;
            }
            finally
            {
                Connection.Close();
            }
            return true;
        }

        private bool Load(Provider provider)
        {
            // Stays false when no row matches or the query throws; the exception is logged and
            // treated the same as not found.
            bool isLoaded = false;
            Connection.Open();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(Connection))
                {
                    string subQueryUser = "SELECT COUNT(*) FROM user AS u WHERE u.provider_id = p.id AND u.status_id != @u_status_id";
                    string subQueryCr = "SELECT COUNT(*) FROM cr WHERE cr.provider_id = p.id AND cr.status_id != @cr_status_id";
                    cmd.CommandText =
                        "SELECT p.id, p.name, p.price, (" + subQueryUser + "), (" + subQueryCr + ") FROM provider AS p"
                        + " WHERE status_id!=@status_id AND p.id = @id";
                    cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);
                    cmd.Parameters.AddWithValue("u_status_id", (int)UserStatus.Deleted);
                    cmd.Parameters.AddWithValue("cr_status_id", (int)CRStatus.Deleted);
                    cmd.Parameters.AddWithValue("id", provider.Id);

                    using (SQLiteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            isLoaded = true;
                            provider.Id = r.GetInt32(0);
                            provider.Name = r.GetString(1);
                            provider.Price = r.GetDecimal(2);
                            provider.NumberOfUsers = r.GetInt32(3);
                            provider.NumberOfCRs = r.GetInt32(4);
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
                Connection.Close();
            }
            return isLoaded;
        }

        /// <summary>
        /// Builds a Provider from request parameters and returns one error per failing field.
        /// Within a field the checks are ordered, so only the first failed rule is reported. An
        /// empty list means the provider is ready to store.
        /// </summary>
        private List<APIResponseError> GetValidProvider(NameValueCollection parameters, out Provider provider, long providerId)
        {
            List<APIResponseError> errors = new List<APIResponseError>();
            provider = new Provider();
            provider.Id = providerId;

            // Name
            provider.Name = parameters.AllKeys.Contains("name") ? parameters["name"] : string.Empty;
            // The name is not trimmed, so a name of spaces alone passes the empty check and is
            // left to the later validators.
            if (provider.Name.Length == 0)
                errors.Add(new APIResponseError("name", View.ResourceManager.GetString("requiredError")));
            else if (provider.Name.Length > 255)
                errors.Add(new APIResponseError("name", string.Format(View.ResourceManager.GetString("tooLongTextError"), 255)));
            else if (!Validator.IsValidName(provider.Name))
                errors.Add(new APIResponseError("name", View.ResourceManager.GetString("invalidNameError")));
            else if (Validator.IsProviderNameExists(View.Connection, provider))
                errors.Add(new APIResponseError("name", View.ResourceManager.GetString("nameExistsError")));

            // Price
            string price = parameters.AllKeys.Contains("price") ? parameters["price"].Trim() : string.Empty;
            // Price is assigned only when every check passes; otherwise it keeps its default and
            // the error list is non-empty.
            decimal number = -1;
            // The dot is replaced with the current culture's decimal separator before parsing. For
            // example, "12.50" becomes "12,50" under a comma culture and parses to 12.50, which
            // lies in range. A value such as "0.00", if it passes the format check, parses to 0,
            // falls below 0.01 and gets the range error.
            if (price.Length == 0)
                errors.Add(new APIResponseError("price", View.ResourceManager.GetString("requiredError")));
            else if (!Validator.IsValidDecimal(price, 10, 2))
                errors.Add(new APIResponseError("price", string.Format(View.ResourceManager.GetString("incorrectDecimalFormatError"), 10, 2)));
            else if (!decimal.TryParse(price.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out number) || number.CompareTo(0.01M) < 0 || number.CompareTo(9999999999.99M) > 0)
                errors.Add(new APIResponseError("price", string.Format(View.ResourceManager.GetString("rangeOfNumbersError"), ToNumber(0.01M, 2), ToNumber(9999999999.99M, 2))));
            else
                provider.Price = number;

            return errors;
        }

        /// <summary>
        /// Add provider
        /// </summary>
        private bool Add(Provider provider)
        {
            Connection.Open();
            // The insert runs inside a transaction so a failure leaves no partial row.
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = "INSERT INTO provider (status_id, name, price) VALUES (@status_id, @name, @price)";
                    // Every new provider starts Active, whatever the request contains.
                    cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Active);
                    cmd.Parameters.AddWithValue("name", provider.Name);
                    cmd.Parameters.AddWithValue("price", provider.Price);
                    cmd.ExecuteNonQuery();
                    // Read on the same connection right after the insert and before closing, so it
                    // gives this row's id, which the POST response then returns.
                    provider.Id = View.Connection.LastInsertRowId;
                }
                transaction.Commit();
            }
            catch (Exception e)
            {
                // The transaction is rolled back before logging, and false makes Process answer
                // nothing.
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

        /// <summary>
        /// Get provider
        /// </summary>
        private Provider GetProviderById(long id)
        {
            // Returns null when the id is missing, when the provider is deleted, or when the query
            // fails. Only the id and the two counts are filled, which is all the PUT existence
            // check and the DELETE guard use.
            Provider provider = null;
            Connection.Open();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(Connection))
                {
                    string subQueryUser = "SELECT COUNT(*) FROM user AS u WHERE u.provider_id = p.id AND u.status_id != @u_status_id";
                    string subQueryCr = "SELECT COUNT(*) FROM cr WHERE cr.provider_id = p.id AND cr.status_id != @cr_status_id";
                    cmd.CommandText =
                        "SELECT p.id, (" + subQueryUser + "), (" + subQueryCr + ") FROM provider AS p"
                        + " WHERE status_id!=@status_id AND p.id = @id";
                    cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);
                    cmd.Parameters.AddWithValue("u_status_id", (int)UserStatus.Deleted);
                    cmd.Parameters.AddWithValue("cr_status_id", (int)CRStatus.Deleted);
                    cmd.Parameters.AddWithValue("id", id);

                    using (SQLiteDataReader r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            provider = new Provider();
                            provider.Id = r.GetInt32(0);
                            provider.NumberOfUsers = r.GetInt32(1);
                            provider.NumberOfCRs = r.GetInt32(2);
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
                Connection.Close();
            }
            return provider;
        }

        /// <summary>
        /// Save provider.
        /// </summary>
        private bool Save(Provider provider)
        {
            Connection.Open();
            // Both updates share one transaction, so the provider's new price and the matching CR
            // prices are committed together or not at all.
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.Transaction = transaction;
                    // The status is not touched here; PUT has already confirmed the provider is
                    // not deleted.
                    cmd.CommandText = "UPDATE provider SET name=@name, price=@price WHERE id = @id";
                    cmd.Parameters.AddWithValue("name", provider.Name);
                    cmd.Parameters.AddWithValue("price", provider.Price);
                    cmd.Parameters.AddWithValue("id", provider.Id);
                    cmd.ExecuteNonQuery();
                }

                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    // The status integers are joined into a comma list and concatenated into the
                    // IN clause. Only CRs in these statuses, and with a non-null price, receive
                    // the new price; CRs in any other status keep their old price.
                    string statusIds = (int)CRStatus.Draft
                        + "," + (int)CRStatus.New
                        + "," + (int)CRStatus.Rejected
                        + "," + (int)CRStatus.ToComplete
                        + "," + (int)CRStatus.Approved;
                    cmd.Transaction = transaction;
                    cmd.CommandText = "UPDATE cr SET price=@price WHERE provider_id = @id AND price IS NOT NULL AND status_id IN(" + statusIds + ")";
                    cmd.Parameters.AddWithValue("price", provider.Price);
                    cmd.Parameters.AddWithValue("id", provider.Id);
                    cmd.ExecuteNonQuery();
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
        /// <summary>
        /// Delete provider.
        /// </summary>
        private bool Delete(Provider provider)
        {
            // Soft delete: the row stays with Deleted status, and every read above excludes that
            // status, so the provider disappears from all queries.
            Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = "UPDATE provider SET status_id=@status_id WHERE id = @id";
                    cmd.Parameters.AddWithValue("status_id", (int)ProviderStatus.Deleted);
                    cmd.Parameters.AddWithValue("id", provider.Id);
                    cmd.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch (Exception e)
            {
                // If the update fails it is rolled back, and the caller's object still shows
                // Deleted but is never returned.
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
