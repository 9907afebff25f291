/*
 * Edits an existing provider whose id comes in Tag. Init loads the row and fills the name and
 * price fields. A valid save updates the provider and the price on its related CRs in a single
 * transaction. LoadProvider and Save each open and close the shared connection themselves, so
 * neither may be called while the other holds it open. A failed load sends the user back to the
 * list, and a failed save keeps them on the form.
 */
using System;
using System.Data.SQLite;

namespace BrivoVel.Core.Views
{
    class ProviderEditView : ProviderFormView
    {
        public ProviderEditView()
        {
            Id = 16;
            Name = ProviderEditName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "provider_form");
        }

        /// <summary>
        /// The fields are filled after base.Init so the document elements already exist. If the row
        /// cannot be read, the page goes back to the provider list instead.
        /// </summary>
        public override void Init()
        {
            base.Init();
            Classes.Provider provider = new Classes.Provider();
            // Tag must hold a boxed long here, and a null or another type makes this cast throw.
            provider.Id = (long)Tag;
            if (!LoadProvider(provider))
            {
                RedirectAction();
                return;
            }
            HTMLView.Document.GetElementById("title").InnerText = "Edit provider";
            SetInputValueById("name", provider.Name);
            SetInputValueById("price", provider.Price);
        }

        protected override bool SaveAction()
        {
            if (GetValidProvider(out Classes.Provider provider))
            {
                return Save(provider);
            }

            return false;
        }

        protected override void RedirectAction()
        {
            OnChangeView(ProviderListName);
        }

        /// <summary>
        /// Returns true only when a row with that id was read. The query does not filter on status,
        /// so a provider marked Deleted still loads.
        /// </summary>
        private bool LoadProvider(Classes.Provider provider)
        {
            bool result = false;
            View.Connection.Open();

            try
            {
                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    statement.CommandText = "SELECT status_id, " +
                                                "name, " +
                                                "price " +
                                            "FROM provider " +
                                            "WHERE id = @id";

                    statement.Parameters.AddWithValue("id", provider.Id);

                    using (SQLiteDataReader reader = statement.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            result = true;
                            provider.Status = (Classes.ProviderStatus)reader.GetInt32(0);
                            provider.Name = reader.GetString(1);
                            provider.Price = reader.GetDecimal(2);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogFile.Write(e);
                // Any read error is logged and gives false, which makes Init redirect to the list.
                result = false;
            }
            finally
            {
                View.Connection.Close();
            }
            return result;
        }

        private bool Save(Classes.Provider provider)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    statement.Transaction = transaction;
                    // Only the name and price change, and status_id keeps its stored value.
                    statement.CommandText = "UPDATE provider SET " +
                                                "name=@name, " +
                                                "price=@price " +
                                            "WHERE id = @id";

                    statement.Parameters.AddWithValue("name", provider.Name);
                    statement.Parameters.AddWithValue("price", provider.Price);
                    statement.Parameters.AddWithValue("id", provider.Id);
                    statement.ExecuteNonQuery();
                }

                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    // CRs in these five statuses take the provider's new price. CRs in other
                    // statuses, such as Archived or Deleted, keep the price they had.
                    int[] targetCRStatuses = { (int)Classes.CRStatus.Draft,
                                               (int)Classes.CRStatus.New,
                                               (int)Classes.CRStatus.Rejected,
                                               (int)Classes.CRStatus.ToComplete,
                                               (int)Classes.CRStatus.Approved };

                    statement.Transaction = transaction;
                    // Only CRs that already have a price are changed, and a NULL price stays NULL.
                    // For example, raising a provider from 10.00 to 12.50 sets a New CR at 10.00
                    // to 12.50 and leaves an Archived CR at 10.00.
                    statement.CommandText = "UPDATE cr SET " +
                                                "price=@price " +
                                            "WHERE provider_id = @id " +
                                            "AND price IS NOT NULL " +
                                            "AND status_id IN(" + string.Join(",", targetCRStatuses) + ")";
                                                
                    statement.Parameters.AddWithValue("price", provider.Price);
                    statement.Parameters.AddWithValue("id", provider.Id);
                    statement.ExecuteNonQuery();
                }

                transaction.Commit();
            }
            catch (Exception e)
            {
                // Rolling back also undoes the provider update, so the provider and CR prices
                // change together or not at all.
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
