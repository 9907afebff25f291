/*
 * Edits an existing change request on the shared cr_form page, in the default mode or an answer
 * mode chosen through Tag2. Init loads the request whose id is in Tag, fills the fields and the
 * provider list, and in answer mode remembers the newest question comment and shows the comment
 * box. SaveAction validates the form and writes the request, a cr_history row and, in answer mode,
 * an answer comment linked to that question, all in one transaction. A request that cannot be
 * loaded sends the user back through RedirectAction.
 */
using System;
using System.Text;
using System.Data.SQLite;
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    internal class CREditView : CRFormView
    {
        /// <summary>
        /// Set by Init only in answer mode; Save uses its Id as the parent of the new answer
        /// comment, so answer saves rely on Init having found a question.
        /// </summary>
        private CRComment ParentComment = null;
        private CREditMode Mode = CREditMode.Default;

        public CREditView()
        {
            this.Id = 19;
            this.Name = CREditName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "cr_form");
        }

        public override void Init()
        {
            base.Init();

            // set edit mode
            if (this.Tag2 != null)
            {
                // When Tag2 is null the view stays in Default mode.
                Mode = (CREditMode)this.Tag2;
            }

            // get CR
            CR cr = new CR();
            // Tag must hold the request id boxed as a long; unboxing a boxed int here throws
            // InvalidCastException.
            cr.Id = (long)this.Tag;
            if (!this.LoadCR(cr))
            {
                // The request could not be read, so the view goes back instead of showing it.
                this.RedirectAction();
                return;
            }

            // config
            this.Config(cr.Employee, cr.Id);

            // set mode
            if (Mode == CREditMode.Answer)
            {
                // Answer mode hides the end row and keeps the comment row; every other mode does
                // the reverse. The lookup gives null when no question exists or the read fails.
                ParentComment = GetLastQuestionComment(cr);
                HTMLView.Document.GetElementById("end_row").Hide();
            }
            else
            {
                HTMLView.Document.GetElementById("comment_row").Hide();
            }

            // setup form
            HTMLView.Document.GetElementById("title").InnerText = "Edit CR";
            this.FillFields(cr);

            // fill providers list
            HtmlElement ProvidersSelectField = HTMLView.Document.GetElementById("provider");
            for (int i = 0; i < this.Providers.Count; i++)
            {
                // Option values are positions in Providers, not provider ids; the option whose
                // provider id matches the request's provider is marked selected.
                this.AppendOption(ProvidersSelectField, this.Providers[i].Name, i.ToString(), cr.Provider.Id == this.Providers[i].Id);
            }
        }

        protected override bool SaveAction()
        {
            CR cr;
            // Answer mode needs both a valid request and a non-empty comment, and forces the
            // status to Completed before saving; the default mode passes no comment, so no comment
            // row is written.
            if (this.Mode == CREditMode.Answer)
            {
                string comment;
                if (this.GetValidCR(out cr, out comment))
                {
                    cr.Status = CRStatus.Completed;
                    if (this.Save(cr, comment))
                    {
                        return true;
                    }
                }
            }
            else if (this.GetValidCR(out cr) && this.Save(cr))
            {
                return true;
            }
            return false;
        }

        protected bool GetValidCR(out CR cr, out string comment)
        {
            // The request fields are checked first and the comment afterwards, so errors on both
            // are marked in one pass.
            bool isValid = this.GetValidCR(out cr);

            // Trimming makes a whitespace-only comment count as empty: "   " becomes "" with
            // length 0 and fails the required check.
            comment = this.GetInputValueById("comment").Trim();
            
            // do validations
            HtmlElement commentInput = HTMLView.Document.GetElementById("comment");
            HtmlElement commentError = HTMLView.Document.GetElementById("comment_error");
            if (comment.Length == 0)
            {
                commentInput.AddClass("is-invalid");
                commentError.InnerText = View.ResourceManager.GetString("requiredError");
                isValid = false;
            }
            else
            {
                // Removing the class clears an error mark left by an earlier failed submit.
                commentInput.RemoveClass("is-invalid");
            }
            return isValid;
        }

        protected override void RedirectAction()
        {
            // With a previous view recorded, the view passes itself to OnChangeView; otherwise it
            // goes to the CR list.
            if (this.PrevName != null)
                this.OnChangeView(this);
            else
                this.OnChangeView(CRListName);
        }

        private CRComment GetLastQuestionComment(CR cr)
        {
            // set comment
            CRComment comment = null;

            // load comment for edit
            View.Connection.Open();
            try
            {
                // get comment
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    // Picks the newest Question comment of this request: dates sorted descending,
                    // LIMIT 0,1 keeps one row from offset 0. A read error is logged and gives
                    // null, the same as having no question.
                    command.CommandText = "SELECT id, date, content FROM cr_comment WHERE cr_id = @cr_id AND type_id = @type_id ORDER BY date DESC LIMIT 0,1";
                    command.Parameters.AddWithValue("cr_id", cr.Id);
                    command.Parameters.AddWithValue("type_id", (int)CRCommentType.Question);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            comment = new CRComment();
                            comment.Id = reader.GetInt32(0);
                            comment.Date = reader.GetDateTime(1);
                            comment.Content = reader.GetString(2);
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
            return comment;
        }

        private bool Save(CR cr)
        {
            return Save(cr, null);
        }

        /// <summary>
        /// Writes every edited field and the status to the cr row, always appends a history row,
        /// and when comment is not null adds a published, non-deletable Answer comment. The
        /// statements share one transaction, so a failure in any of them undoes the others and
        /// returns false.
        /// </summary>
        private bool Save(CR cr, string comment)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                // set new status
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE cr SET status_id=@status_id, provider_id=@provider_id, modify_date=@modify_date, number=@number, name=@name, description=@description, reason=@reason, financial_sources=@financial_sources, risk=@risk WHERE id = @id";
                    command.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command.Parameters.AddWithValue("provider_id", cr.Provider.Id);
                    // DateTime.Now is read separately for each statement, so modify_date, the
                    // history date and the comment date can differ slightly.
                    command.Parameters.AddWithValue("modify_date", DateTime.Now);
                    command.Parameters.AddWithValue("number", cr.Number);
                    command.Parameters.AddWithValue("name", cr.Name);
                    command.Parameters.AddWithValue("description", cr.Description);
                    command.Parameters.AddWithValue("reason", cr.Reason);
                    command.Parameters.AddWithValue("financial_sources", cr.FinancialSources);
                    command.Parameters.AddWithValue("risk", cr.Risk);
                    command.Parameters.AddWithValue("id", cr.Id);
                    command.ExecuteNonQuery();
                }

                // add status in history
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    // This history row is added on every save, even when the status did not
                    // change.
                    command.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                    command.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command.Parameters.AddWithValue("cr_id", cr.Id);
                    command.Parameters.AddWithValue("user_id", LayoutView.LoggedUser.Id);
                    command.Parameters.AddWithValue("date", DateTime.Now);
                    command.ExecuteNonQuery();
                }

                if (comment != null)
                {
                    using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                    {
                        command.Transaction = transaction;
                        command.CommandText = "INSERT INTO cr_comment (cr_id, user_id, parent_id, status_id, type_id, can_delete, date, content) VALUES (@cr_id, @user_id, @parent_id, @status_id, @type_id, @can_delete, @date, @content)";
                        command.Parameters.AddWithValue("parent_id", this.ParentComment.Id);
                        command.Parameters.AddWithValue("cr_id", cr.Id);
                        command.Parameters.AddWithValue("user_id", LayoutView.LoggedUser.Id);
                        command.Parameters.AddWithValue("status_id", (int)CRCommentStatus.Published);
                        command.Parameters.AddWithValue("type_id", (int)CRCommentType.Answer);
                        command.Parameters.AddWithValue("can_delete", false);
                        command.Parameters.AddWithValue("date", DateTime.Now);
                        command.Parameters.AddWithValue("content", comment);
                        command.ExecuteNonQuery();
                    }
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
