/*
 * Lets an administrator edit how many minutes each request status is kept, using the values held
 * in View.CrArchiving. Init copies the three stored values into the inputs. A click on save runs
 * GetValidTimes, which checks every input and marks errors in the page. Only when all three pass
 * does Save write them to the cr_archiving table in one transaction and then replace
 * View.CrArchiving. Cancel and a successful save both call OnChangeView with this view itself
 * rather than a view name. Release detaches the two click handlers that Init attached.
 */
using BrivoVel.Core.Views.Classes;
using BrivoVel.Custom;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Windows.Forms;

namespace BrivoVel.Core.Views
{
    /// <summary>
    /// Screen where an administrator sets, for each request status, how many minutes requests are
    /// kept before archiving; each value must lie in MinTime..MaxTime.
    /// </summary>
    public class CRArchivingView : LayoutMainView
    {
        /// <summary>
        /// Both bounds are inclusive and are also formatted into the range error text; for example
        /// 0 and 60 pass, while -1 and 61 fail.
        /// </summary>
        private const int MinTime = 0;
        private const int MaxTime = 60;

        /// <summary>
        /// These are assigned in Init and read in Release, so Release relies on Init having run
        /// first.
        /// </summary>
        protected HtmlElement CancelLink;
        protected HtmlElement SaveLink;

        public CRArchivingView() : base()
        {
            Id = 23;
            Name = CRArchivingName;
        }

        public override string GetContent()
        {
            return PrepareContent(base.GetContent(), "cr_archiving_form");
        }

        public override void Init()
        {
            base.Init();

            CancelLink = HTMLView.Document.GetElementById("cancel");
            CancelLink.Click += CancelLink_Click;

            SaveLink = HTMLView.Document.GetElementById("save");
            SaveLink.Click += SaveLink_Click;

            // The input ids are status_draw, status_rejected and status_received, and the markup
            // and GetValidTimes use the same ids.
            SetInputValueById("status_draw", View.CrArchiving[CRStatus.Draft]);
            SetInputValueById("status_rejected", View.CrArchiving[CRStatus.Rejected]);
            SetInputValueById("status_received", View.CrArchiving[CRStatus.Received]);
        }

        public override void Release()
        {
            base.Release();

            CancelLink.Click -= CancelLink_Click;
            SaveLink.Click -= SaveLink_Click;
        }

        private void SaveLink_Click(object sender, HtmlElementEventArgs e)
        {
            // Setting ReturnValue to false cancels the link's default browser action, so only the
            // view change below takes effect.
            e.ReturnValue = false;

            // This allocation is discarded, because GetValidTimes assigns a fresh dictionary to
            // its out parameter.
            Dictionary<CRStatus, int> data = new Dictionary<CRStatus, int>();

            // The && short-circuits, so Save runs only when all three times are valid and a partly
            // valid form never reaches the database.
            if (GetValidTimes(out data) && Save(data))
            {
                OnChangeView(this);
            }
        }

        private void CancelLink_Click(object sender, HtmlElementEventArgs e)
        {
            e.ReturnValue = false;
            OnChangeView(this);
        }

        /// <summary>
        /// All three fields are checked even after one fails, so every error shows at once. result
        /// holds only the entries that passed, and the method returns true only if none failed. For
        /// example, inputs "", "15" and "abc" give a required error for Draft, add Rejected=15,
        /// give a range error for Received, and return false.
        /// </summary>
        protected bool GetValidTimes(out Dictionary<CRStatus, int> result)
        {
            bool isFormValid = true;
            result = new Dictionary<CRStatus, int>();
            
            HtmlElement statusDraft = HTMLView.Document.GetElementById("status_draw");
            HtmlElement statusDraftError = HTMLView.Document.GetElementById("status_draw_error");

            HtmlElement statusRejected = HTMLView.Document.GetElementById("status_rejected");
            HtmlElement statusRejectedError = HTMLView.Document.GetElementById("status_rejected_error");

            HtmlElement statusReceived = HTMLView.Document.GetElementById("status_received");
            HtmlElement statusReceivedError = HTMLView.Document.GetElementById("status_received_error");

            //Draft
            string time = GetInputValueById("status_draw").Trim();

            // The -1 reset has no effect on the outcome, because TryParse always overwrites
            // minutes.
            int minutes = -1;

            if (time.Length == 0)
            {
                statusDraft.AddClass("is-invalid");
                statusDraftError.InnerText = View.ResourceManager.GetString("requiredError");
                isFormValid = false;
            }
            else if (!int.TryParse(time, out minutes) || minutes < MinTime || minutes > MaxTime)
            {
                statusDraft.AddClass("is-invalid");
                statusDraftError.InnerText = string.Format(View.ResourceManager.GetString("rangeOfNumbersError"), MinTime, MaxTime);
                isFormValid = false;
            }
            else
            {
                result.Add(CRStatus.Draft, minutes);
                // Removing the class clears error styling left by an earlier attempt; the old
                // error text stays in the element but is no longer styled as an error.
                statusDraft.RemoveClass("is-invalid");
            }

            //Rejected
            time = GetInputValueById("status_rejected").Trim();

            minutes = -1;

            if (time.Length == 0)
            {
                statusRejected.AddClass("is-invalid");
                statusRejectedError.InnerText = View.ResourceManager.GetString("requiredError");
                isFormValid = false;
            }
            else if (!int.TryParse(time, out minutes) || minutes < MinTime || minutes > MaxTime)
            {
                statusRejected.AddClass("is-invalid");
                statusRejectedError.InnerText = string.Format(View.ResourceManager.GetString("rangeOfNumbersError"), MinTime, MaxTime);
                isFormValid = false;
            }
            else
            {
                result.Add(CRStatus.Rejected, minutes);
                statusRejected.RemoveClass("is-invalid");
            }

            //Received
            time = GetInputValueById("status_received").Trim();

            minutes = -1;

            if (time.Length == 0)
            {
                statusReceived.AddClass("is-invalid");
                statusReceivedError.InnerText = View.ResourceManager.GetString("requiredError");
                isFormValid = false;
            }
            else if (!int.TryParse(time, out minutes) || minutes < MinTime || minutes > MaxTime)
            {
                statusReceived.AddClass("is-invalid");
                statusReceivedError.InnerText = string.Format(View.ResourceManager.GetString("rangeOfNumbersError"), MinTime, MaxTime);
                isFormValid = false;
            }
            else
            {
                result.Add(CRStatus.Received, minutes);
                statusReceived.RemoveClass("is-invalid");
            }

            return isFormValid;
        }

        /// <summary>
        /// Runs one UPDATE per dictionary entry, all inside a single transaction. Any exception
        /// rolls back every row, logs the error and returns false. The finally block closes the
        /// connection on both paths. A status with no matching row updates nothing and raises no
        /// error.
        /// </summary>
        protected bool Save(Dictionary<CRStatus, int> data)
        {
            View.Connection.Open();

            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                foreach (KeyValuePair<CRStatus, int> item in data)
                {
                    using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                    {
                        command.Transaction = transaction;
                        command.CommandText = "UPDATE cr_archiving SET " +
                                              "time = @time " +
                                              "WHERE status_id = @status_id";
                        // The status key is stored as the enum's integer value, so the status_id
                        // values in the table must match CRStatus.
                        command.Parameters.AddWithValue("status_id", (int)item.Key);
                        command.Parameters.AddWithValue("time", item.Value);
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

            // The in-memory copy is replaced only after the commit, so it never holds values the
            // table rejected; it refers to the same dictionary object that was passed in.
            View.CrArchiving = data;

            return true;
        }
    }
}
