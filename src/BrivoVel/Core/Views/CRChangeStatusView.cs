using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    /// <summary>
    /// Class CRChangeStatusView: Represents CR status view.
    /// </summary>
    /// <seealso cref="BrivoVel.Core.Views.LayoutMainView" />
    ///<remarks>
    /// Startup request: 3. Supplemental Specification – CR Configurator - Use Cases (Version 1.0)
    /// Usecases: 04.2. Online change management to use on a day to day basis (Pass 2) 3.3.5
    /// </remarks>
    class CRChangeStatusView : LayoutMainView
    {
        #region Attributes
        /// <summary>
        /// The cancel link.
        /// </summary>
        protected HtmlElement CancelLink;
        /// <summary>
        /// The save link.
        /// </summary>
        protected HtmlElement SaveLink;
        /// <summary>
        /// The CR.
        /// </summary>
        private CR CR;
        /// <summary>
        /// The status the CR is changed to.
        /// </summary>
        private CRStatus TargetStatus;
        #endregion Attributes

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="CRChangeStatusView" /> class.
        /// </summary>
        public CRChangeStatusView()
        {
            Id = 21;
            Name = CRChangeStatusName;
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// 04.2 Online change management to use on a day to day basis (Pass 2) App.9-Screen 10 (3.1.1)
        /// Gets the content.
        /// </summary>
        /// <returns>string</returns>
        public override string GetContent()
        {
            // The "cr_status_form" argument selects the form markup that Init expects to contain
            // the title, cancel, save, comment and comment_error elements.
            return PrepareContent(base.GetContent(), "cr_status_form");
        }
        /// <summary>
        /// 04.2 Online change management to use on a day to day basis (Pass 2) 3.3.5.1 (3.1.2)
        /// Initializes this instance.
        /// </summary>
        public override void Init()
        {
            base.Init();

            CancelLink = HTMLView.Document.GetElementById("cancel");
            CancelLink.Click += new HtmlElementEventHandler(CancelLink_Click);

            SaveLink = HTMLView.Document.GetElementById("save");
            SaveLink.Click += new HtmlElementEventHandler(SaveLink_Click);

            CR = new CR();
            // Tag must carry the CR id as a boxed long; an int or null here throws when the view
            // is opened.
            CR.Id = (long)Tag;

            // Load CR
            LoadCR(CR);

            // If Tag2 is not a CRStatus, TargetStatus keeps its default value, and both the title
            // and the saved status use that default.
            if (Tag2 is CRStatus)
            {
                TargetStatus = (CRStatus)Tag2;
            }
            
            // The title text comes from the resource key "crStatus" plus the numeric status, so
            // every status that can be targeted needs a matching resource entry.
            HTMLView.Document.GetElementById("title").InnerText = "Change status to " + View.ResourceManager.GetString("crStatus" +(int)TargetStatus);
        }
        /// <summary>
        /// Releases this instance.
        /// </summary>
        public override void Release()
        {
            base.Release();

            // Removing a fresh delegate works because delegate equality compares target and
            // method, so these lines detach the handlers attached in Init.
            CancelLink.Click -= new HtmlElementEventHandler(CancelLink_Click);
            SaveLink.Click -= new HtmlElementEventHandler(SaveLink_Click);
        }
        /// <summary>
        /// Handles the Click event of the SaveLink control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="HtmlElementEventArgs" /> instance containing the event data.</param>
        private void SaveLink_Click(object sender, HtmlElementEventArgs e)
        {
            // Setting ReturnValue to false stops the browser from following the link, so only this
            // handler runs.
            e.ReturnValue = false;
            CRComment comment;
            if (GetValidComment(out comment))
            {
                comment.User = LayoutView.LoggedUser;
                comment.CR = CR;
                comment.Status = CRCommentStatus.Published;
                // Only ToComplete and Rejected set a type and lock deletion; for any other target
                // status, Type and CanDelete keep the defaults of a new CRComment.
                if(TargetStatus == CRStatus.ToComplete)
                {
                    comment.Type = CRCommentType.Question;
                    comment.CanDelete = false;
                }
                else if (TargetStatus == CRStatus.Rejected)
                {
                    comment.Type = CRCommentType.Public;
                    comment.CanDelete = false;
                }
                // The view only redirects after the transaction commits; on failure it stays open
                // and the error goes to the log file.
                if (Save(comment))
                {
                    Redirect();
                }
            }
        }
        /// <summary>
        /// Handles the Click event of the CancelLink control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="HtmlElementEventArgs" /> instance containing the event data.</param>
        private void CancelLink_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            Redirect();
        }
        /// <summary>
        /// Redirects this instance.
        /// </summary>
        private void Redirect()
        {
            // With a previous view recorded, passing this view lets the base class decide where to
            // return; otherwise the user goes to the CR list.
            if(PrevName != null)
            {
                OnChangeView(this);
            }
            else
            {
                OnChangeView(CRListName);
            }
        }
        /// <summary>
        /// Gets the valid comment.
        /// </summary>
        /// <param name="comment">The comment.</param>
        protected bool GetValidComment(out CRComment comment)
        {
            bool isValid = true;
            comment = new CRComment();
            // Trimming first means a comment of only whitespace counts as empty and is rejected.
            comment.Content = GetInputValueById("comment").Trim();

            HtmlElement commentInput = HTMLView.Document.GetElementById("comment");
            HtmlElement commentError = HTMLView.Document.GetElementById("comment_error");

            if (comment.Content.Length == 0)
            {
                commentInput.AddClass("is-invalid");
                commentError.InnerText = View.ResourceManager.GetString("requiredError");
				// The error text is set only when the comment is invalid; when it becomes valid,
				// only the is-invalid class is removed.
				isValid = false;
            } else
            {
                commentInput.RemoveClass("is-invalid");
            }

            return isValid;
        }
        /// <summary>
        /// Loads the CR.
        /// </summary>
        /// <returns>bool - True if CR is loaded, otherwise false</returns>
        /// <remarks>
        /// Startup requirement 3.3.5. Supplemental Specification – CR Configurator - Use Cases (Version 1.0)
        /// </remarks>
        private bool LoadCR(CR cr)
        {
            bool loaded = false;
            // The shared connection is opened for this read and always closed in the finally
            // block, so nothing else should hold it open at this point.
            View.Connection.Open();
            try
            {
                using (var cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.CommandText = @"SELECT status_id, number, name FROM cr WHERE id = @id";
                    cmd.Parameters.AddWithValue("id", cr.Id);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // If no row matches, loaded stays false and the CR keeps only its Id; Init
                        // ignores the return value.
                        if (reader.Read())
                        {
                            loaded = true;
                            cr.Status = (CRStatus)reader.GetInt32(0);
                            cr.Number = reader.GetString(1);
                            cr.Name = reader.GetString(2);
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

            return loaded;
        }
        /// <summary>
        /// Saves the specified comment and changes the CR status.
        /// </summary>
        /// <param name="comment">The comment.<see cref="CRComment" /></param>
        /// <returns>bool - True if save is complete, otherwise false</returns>
        /// <remarks>
        /// Startup requirement 3.3.5.1. Supplemental Specification – CR Configurator - Use Cases (Version 1.0)
        /// </remarks>
        private bool Save(CRComment comment)
        {
            View.Connection.Open();
            // All three statements below run in this one transaction, so the comment, the status
            // change and the history row are saved together or not at all.
            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                using (var cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"INSERT INTO cr_comment (cr_id, user_id, parent_id, status_id, type_id, can_delete, date, content) VALUES (@cr_id, @user_id, @parent_id, @status_id, @type_id, @can_delete, @date, @content)";
                    if (comment.Parent != null)
                    {
                        cmd.Parameters.AddWithValue("parent_id", comment.Parent.Id);
                    }
                    else
                    {
                        // A null value is bound as SQL NULL for a top-level comment; comments
                        // saved from this view have no parent.
                        cmd.Parameters.AddWithValue("parent_id", null);
                    }
                    cmd.Parameters.AddWithValue("cr_id", comment.CR.Id);
                    cmd.Parameters.AddWithValue("user_id", comment.User.Id);
                    cmd.Parameters.AddWithValue("status_id", (int)comment.Status);
                    cmd.Parameters.AddWithValue("type_id", (int)comment.Type);
                    cmd.Parameters.AddWithValue("can_delete", comment.CanDelete);
                    cmd.Parameters.AddWithValue("date", DateTime.Now);
                    cmd.Parameters.AddWithValue("content", comment.Content);

                    cmd.ExecuteNonQuery();
                    
                    // LastInsertRowId is read on the same connection, inside the transaction,
                    // right after the insert, so it refers to this comment row.
                    comment.Id = View.Connection.LastInsertRowId;
				}

                using (var cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"UPDATE cr SET status_id = @status_id, modify_date = @modify_date WHERE id = @id";
                    // The new status written here is the same TargetStatus value that the history
                    // row records below.
                    cmd.Parameters.AddWithValue("status_id", (int)TargetStatus);
                    cmd.Parameters.AddWithValue("modify_date", DateTime.Now);
                    cmd.Parameters.AddWithValue("id", CR.Id);

                    cmd.ExecuteNonQuery();
                }

                using (var cmd = new SQLiteCommand(View.Connection))
                {
                    cmd.Transaction = transaction;
                    cmd.CommandText = @"INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                    cmd.Parameters.AddWithValue("status_id", (int)TargetStatus);
                    cmd.Parameters.AddWithValue("cr_id", CR.Id);
                    // History records the logged-in user, which is the same user set on the
                    // comment in SaveLink_Click.
                    cmd.Parameters.AddWithValue("user_id", LayoutView.LoggedUser.Id);
                    cmd.Parameters.AddWithValue("date", DateTime.Now);

                    cmd.ExecuteNonQuery();
                }

                transaction.Commit();

            }
            catch (Exception ex)
            {
                // Rollback undoes any statement that had already run, so a failed history insert
                // also reverts the comment and the status change.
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
        #endregion Methods
    }
}
