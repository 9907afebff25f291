/*
 * Shows the provider form in add mode and inserts the provider once the shared validation in
 * ProviderFormView passes. The insert runs inside its own transaction on the shared connection.
 * SaveAction returns the insert's result, so the base Save handler moves to the provider list only
 * when the row was written. Cancel goes to the same list without saving.
 */
using System;
using System.Data.SQLite;

namespace BrivoVel.Core.Views
{
    class ProviderAddView : ProviderFormView
    {
        public ProviderAddView()
        {
            Id = 15;
            Name = ProviderAddName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "provider_form");
        }

        public override void Init()
        {
            base.Init();
            HTMLView.Document.GetElementById("title").InnerText = "Add provider";
        }

        protected override bool SaveAction()
        {
            // GetValidProvider marks any bad fields on the page itself, and Add is not called in
            // that case.
            if (GetValidProvider(out Classes.Provider provider))
            {
                return Add(provider);
            }

            return false;
        }

        protected override void RedirectAction()
        {
            OnChangeView(ProviderListName);
        }

        private bool Add(Classes.Provider provider)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                using (SQLiteCommand statement = new SQLiteCommand(View.Connection))
                {
                    statement.Transaction = transaction;
                    // The status is always written as Active, since the form has no status field.
                    statement.CommandText = "INSERT INTO provider (" +
                                                "status_id, " +
                                                "name, " +
                                                "price" +
                                            ") VALUES (" +
                                                "@status_id, " +
                                                "@name, " +
                                                "@price" +
                                            ")";

                    statement.Parameters.AddWithValue("status_id", (int)Classes.ProviderStatus.Active);
                    statement.Parameters.AddWithValue("name", provider.Name);
                    statement.Parameters.AddWithValue("price", provider.Price);
                    statement.ExecuteNonQuery();
                    // The new row id is stored on the provider object that was passed in.
                    provider.Id = View.Connection.LastInsertRowId;
                }

                transaction.Commit();
            }
            catch (Exception e)
            {
                // The insert is rolled back and logged, and the false result keeps the user on the
                // form.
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
