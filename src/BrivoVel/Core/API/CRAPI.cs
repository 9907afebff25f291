/*
 * Serves the "cr" branch of an HTTP API over a SQLite store. Process reads the URL segments and
 * HTTP method, checks the logged user's role and ownership against the request's current status,
 * then dispatches to private helpers that validate form parameters, read rows and write changes.
 * Each helper opens the shared View.Connection itself and closes it in a finally block, so helpers
 * run one after another and are never nested. Writes that touch several tables run in one
 * transaction and add a cr_history row with the new status. Requests advance through statuses via
 * PUT actions, and clones share a parent_id so a whole group can advance together.
 */
using Custom.Net;
using BrivoVel.Core;
using BrivoVel.Core.Views.Classes;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SQLite;
using System.Linq;

namespace BrivoVel.Core.API
{
    /// <summary>
    /// Handles requests whose first sub-URL segment equals Name. Process returns false for every
    /// route, role or state it does not accept, and otherwise returns whatever SetResponse gives.
    /// </summary>
    public class CRAPI : APIView
    {
        /// <summary>
        /// Name is the value Process compares against the first URL segment.
        /// </summary>
        public CRAPI()
        {
            Id = 104;
            Name = "cr";
        }

        /// <summary>
        /// Routes on method and segment count: GET cr, GET cr/{id} with optional comments, history
        /// or related, POST cr, POST cr/{id}/clone or comment, PUT cr/{id} with an optional action,
        /// and DELETE cr/{id}. The id segment must parse as a long. A non-numeric id, an unknown
        /// third segment or a fourth segment all reach the final return false. Validation problems
        /// are not failures: they go back through SetResponse together with the partly built
        /// entity.
        /// </summary>
        public override bool Process(HttpServerReceivedArgs args)
        {
            // The code expects the API name first, then an id, then an optional action; for
            // cr/12/history it reads "cr", "12" and "history".
            String[] parts = args.SubUrlParts;

            if (parts.Length > 0 && parts[0] == Name)
            {
                // Shared by every branch that reads parts[1]; it is only meaningful after that
                // branch's TryParse succeeds.
                long id;

                if (args.HttpMethod == "GET")
                {
                    // A bare cr lists every request the user may see; LoadList applies the role
                    // filters itself.
                    if (parts.Length == 1)
                    {
                        List<CR> crs = null;

                        // When LoadList fails it has already logged the error, and control drops
                        // through to the final return false.
                        if (LoadList(out crs))
                        {
                            return SetResponse(crs);
                        }
                    }
                    else if (parts.Length > 1 && parts.Length < 4 && long.TryParse(parts[1], out id))
                    {
                        // Only Id is set before Load fills the rest. Load returns false for rows
                        // that are absent or Deleted as well as on database errors, so all three
                        // end up in the same false below.
                        CR cr = new CR() { Id = id };

                        // A request and its comments, history and related requests are shown only to those
                        // who see it in the list.
                        if (!Load(cr) || !CR.GetStatusIdsByUser(LoggedUser).Contains((int)cr.Status) || !(LoggedUser.Role == UserRole.Admin || (LoggedUser.Role == UserRole.Provider && cr.Provider.Id == LoggedUser.Provider.Id) || (LoggedUser.Role == UserRole.Employee && cr.Employee.Id == LoggedUser.Id)))
                        {
                            // This single exit covers a request that is not found, a status the
                            // user may not see, and a request owned by another employee or
                            // provider.
                            return false;
                        }

                        if (parts.Length == 3)
                        {
                            // Each sub-resource is read only after the access check above, so
                            // GetComments, GetHistory and GetRelated do no permission checks of
                            // their own; GetComments still hides private comments from employees.
                            if (parts[2] == "comments")
                            {
                                return SetResponse(GetComments(cr));
                            }
                            else if (parts[2] == "history")
                            {
                                return SetResponse(GetHistory(cr));
                            }
                            else if (parts[2] == "related")
                            {
                                return SetResponse(GetRelated(cr));
                            }
                        }
                        else
                        {
                            // Two segments, cr/{id}, return the fully loaded request, including
                            // its employee, unit and provider.
                            return SetResponse(cr);
                        }
                    }
                }
                else if (args.HttpMethod == "POST")
                {
                    // Only employees create requests. The new request is owned by the logged user
                    // and starts as Draft with id 0 until Add assigns the row id.
                    if (parts.Length == 1 && LoggedUser.Role == UserRole.Employee)
                    {
                        CR cr = null;
                        // GetValidCR always builds cr, even when there are errors, so SetResponse
                        // can echo the submitted values back with the error list.
                        List<APIResponseError> errors = GetValidCR(args.Parameters, out cr, 0, CRStatus.Draft, LoggedUser, null);

                        // Add runs only when validation passed. A failed insert returns false,
                        // while validation errors fall through to the response.
                        if (errors.Count == 0 && !Add(cr, null))
                        {
                            return false;
                        }

                        return SetResponse(cr, errors);
                    }
                    else if (parts.Length == 3 && long.TryParse(parts[1], out id))
                    {
                        // Cloning is admin-only and needs a source in New or Approved. Any other
                        // state falls to the final false.
                        if (parts[2] == "clone" && LoggedUser.Role == UserRole.Admin)
                        {
                            CR clonedCR = new CR() { Id = id };

                            if (Load(clonedCR) && (clonedCR.Status == CRStatus.New || clonedCR.Status == CRStatus.Approved))
                            {
                                CR cr = null;
                                // The clone keeps the source's employee as owner but takes all
                                // other fields from the form. Passing clonedCR makes GetValidCR
                                // also check that the provider is available for the group, and
                                // makes Add link the clone into the source's group through
                                // parent_id.
                                List<APIResponseError> errors = GetValidCR(args.Parameters, out cr, 0, CRStatus.Draft, clonedCR.Employee, clonedCR);

                                if (errors.Count == 0 && !Add(cr, clonedCR))
                                {
                                    return false;
                                }

                                return SetResponse(cr, errors);
                            }
                        }
                        else if (parts[2] == "comment")
                        {
                            // Comments have their own POST route. The commenter must be an admin,
                            // the assigned provider or the owning employee.
                            CR cr = new CR() { Id = id };
                            // The status must be in the set GetStatusIdsByUser returns when its
                            // second argument is true, rather than the set GET uses for viewing.
                            IEnumerable<int> allowedCommentStatusIds = CR.GetStatusIdsByUser(LoggedUser, true);

                            if (Load(cr) && allowedCommentStatusIds.Contains((int)cr.Status) && (LoggedUser.Role == UserRole.Admin || (LoggedUser.Role == UserRole.Provider && cr.Provider.Id == LoggedUser.Provider.Id) || (LoggedUser.Role == UserRole.Employee && cr.Employee.Id == LoggedUser.Id)))
                            {
                                CRComment comment = null;
                                // The comment object is always created, so the fields set below
                                // are assigned even when errors were found, and the response shows
                                // them alongside the errors.
                                List<APIResponseError> errors = GetValidCRComment(args.Parameters, out comment);

                                comment.CR = cr;
                                comment.User = LoggedUser;
                                // A comment posted here is published and deletable. Its type is
                                // Public unless a non-employee sent private=true.
                                comment.CanDelete = true;
                                comment.Status = CRCommentStatus.Published;

                                if (errors.Count == 0 && !AddComment(comment))
                                {
                                    return false;
                                }

                                return SetResponse(comment, errors);
                            }
                        }
                    }
                }
                else if (args.HttpMethod == "PUT")
                {
                    // PUT accepts cr/{id} for editing and cr/{id}/{action} for status changes. The
                    // request must load first, so an id that is absent or Deleted ends in false.
                    if (parts.Length > 1 && parts.Length < 4 && long.TryParse(parts[1], out id))
                    {
                        CR cr = new CR() { Id = id };

                        if (Load(cr))
                        {
                            // With a third segment the request is a workflow action; without one
                            // it is a field edit, handled in the last else-if.
                            if (parts.Length > 2)
                            {
                                // Maps URL action names to target statuses for the generic path.
                                // Priced and Completed are not in the map: they are set only by
                                // the valuation and complete routes, which need extra input.
                                Dictionary<string, CRStatus> allowedActions = new Dictionary<string, CRStatus>()
                                {
                                    { "new", CRStatus.New },
                                    { "approved", CRStatus.Approved },
                                    { "forwarded", CRStatus.Forwarded },
                                    { "to-order", CRStatus.ToOrder },
                                    { "process", CRStatus.Process },
                                    { "finished", CRStatus.Finished },
                                    { "archived", CRStatus.Archived },
                                    { "received", CRStatus.Received },
                                    { "reject", CRStatus.Rejected },
                                    { "to-clarify", CRStatus.ToComplete }
                                };

                                // complete is the owning employee's answer to the latest question.
                                // It rewrites the request fields, stores status Completed and adds
                                // an Answer comment linked to that question.
                                if (parts[2] == "complete")
                                {
                                    // Without any Question comment on the request, the route falls
                                    // to false even when the status is ToComplete.
                                    CRComment questionComment = GetLastQuestionComment(cr);

                                    if (questionComment != null)
                                    {
                                        // Only the owner may answer, and only while the request
                                        // waits in ToComplete.
                                        if (LoggedUser.Role == UserRole.Employee && cr.Employee.Id == LoggedUser.Id && cr.Status == CRStatus.ToComplete)
                                        {
                                            CR completedCR = null;
                                            // The id is passed so the edited fields apply to the
                                            // existing row, and cr.Employee keeps the original
                                            // owner on the rebuilt object.
                                            List<APIResponseError> errors = GetValidCR(args.Parameters, out completedCR, id, CRStatus.Completed, cr.Employee, null);

                                            if (errors.Count == 0)
                                            {
                                                // Removing private before comment validation keeps
                                                // the answer Public, because GetValidCRComment only
                                                // changes the type when that key is present.
                                                if (args.Parameters.AllKeys.Contains("private"))
                                                {
                                                    args.Parameters.Remove("private");
                                                }

                                                // The same parameters supply both the request fields
                                                // and the answer text, which comes from the content
                                                // key.
                                                CRComment comment = null;
                                                errors = GetValidCRComment(args.Parameters, out comment);

                                                if (errors.Count == 0)
                                                {
                                                    // Parent links the answer to the question. Save
                                                    // reads comment.Parent.Id to write parent_id, which
                                                    // is why this path requires questionComment to be
                                                    // non-null.
                                                    comment.CR = completedCR;
                                                    comment.Parent = questionComment;
                                                    comment.User = LoggedUser;
                                                    comment.CanDelete = false;
                                                    comment.Status = CRCommentStatus.Published;
                                                    comment.Type = CRCommentType.Answer;

                                                    // Save writes the request, its history row and the
                                                    // answer in one transaction, so either all three are
                                                    // stored or none is.
                                                    if (!Save(completedCR, comment))
                                                    {
                                                        return false;
                                                    }
                                                }

                                                // Once the fields are valid, the response carries
                                                // the comment and any content errors. Field errors
                                                // instead return the rebuilt request at the next
                                                // return.
                                                return SetResponse(comment, errors);
                                            }

                                            return SetResponse(completedCR, errors);
                                        }
                                    }
                                }
                                else if (parts[2] == "valuation")
                                {
                                    // Valuation is for the provider assigned to the request while
                                    // it is Forwarded. It records man-days and moves the request
                                    // to Priced.
                                    if (LoggedUser.Role == UserRole.Provider && cr.Provider.Id == LoggedUser.Provider.Id && cr.Status == CRStatus.Forwarded)
                                    {
                                        CR valuedCR = null;
                                        // valuedCR carries the parsed man-days, status Priced and
                                        // the provider's price. Only these three values are copied
                                        // onto the loaded request.
                                        List<APIResponseError> errors = GetValidCRForValuation(args.Parameters, out valuedCR, cr);

                                        if (errors.Count == 0)
                                        {
                                            cr.ManDays = valuedCR.ManDays;
                                            cr.Status = valuedCR.Status;
                                            cr.Price = valuedCR.Price;

                                            // SavePricedCR stores only status, man_days, price and
                                            // modify_date; all other columns stay as loaded.
                                            if (!SavePricedCR(cr))
                                            {
                                                return false;
                                            }
                                        }

                                        // On validation errors the loaded request is returned
                                        // unchanged, together with the errors.
                                        return SetResponse(cr, errors);
                                    }
                                }
                                else if (allowedActions.ContainsKey(parts[2]) && SetIfValidStatus(cr, allowedActions[parts[2]]))
                                {
                                    // By the time this block runs, SetIfValidStatus has already
                                    // written the target status into cr.Status. Every test of
                                    // cr.Status below therefore sees the new status, not the
                                    // stored one.
                                    bool statusChangedSuccessfully = false;
                                    Object entity = null;
                                    List<APIResponseError> errors = null;

                                    // Rejection and a request to clarify carry an explanatory
                                    // comment, so these two are stored together with the comment
                                    // by ChangeStatusWithComment instead of ChangeStatus.
                                    if (cr.Status == CRStatus.Rejected || cr.Status == CRStatus.ToComplete)
                                    {
                                        // Dropping private keeps these comments from becoming
                                        // Private, so employees, whose comment list excludes
                                        // Private, can read them.
                                        if (args.Parameters.AllKeys.Contains("private"))
                                        {
                                            args.Parameters.Remove("private");
                                        }

                                        CRComment comment = null;
                                        errors = GetValidCRComment(args.Parameters, out comment);
                                        comment.CR = cr;
                                        comment.User = LoggedUser;
                                        comment.CanDelete = false;
                                        comment.Status = CRCommentStatus.Published;
                                        // The date is set here because ChangeStatusWithComment
                                        // writes comment.Date as given, unlike AddComment and
                                        // Save, which stamp their own.
                                        comment.Date = DateTime.Now;

                                        // The Question type marks the comment that a later
                                        // complete request answers; GetLastQuestionComment looks
                                        // it up by this type.
                                        if (cr.Status == CRStatus.ToComplete)
                                        {
                                            comment.Type = CRCommentType.Question;
                                        }

                                        // With content errors nothing is stored, and the status
                                        // change made in memory is discarded along with the
                                        // response.
                                        if (errors.Count == 0)
                                        {
                                            statusChangedSuccessfully = ChangeStatusWithComment(comment);
                                        }

                                        // For these two actions the comment, not the request, is
                                        // the response entity.
                                        entity = comment;
                                    }
                                    else
                                    {
                                        // ToOrder and Received move a whole clone group.
                                        // SetIfValidStatus allowed them only when
                                        // RelatedStatusesAreTheSame, and ChangeStatusForRelated
                                        // rewrites every non-deleted request sharing the parent
                                        // id. For example, take requests 5, 8 and 9, all with
                                        // parent_id 5 and all Priced. An admin's to-order on 8
                                        // sets all three to ToOrder and writes three history rows.
                                        if (cr.Parent != null && (cr.Status == CRStatus.ToOrder || cr.Status == CRStatus.Received))
                                        {
                                            statusChangedSuccessfully = ChangeStatusForRelated(cr);
                                        }
                                        else
                                        {
                                            // A request without a parent, or any other action,
                                            // changes only its own row and adds one history entry.
                                            statusChangedSuccessfully = ChangeStatus(cr);
                                        }
                                        
                                        entity = cr;
                                    }

                                    // false is returned only for a storage failure. When
                                    // validation produced errors, statusChangedSuccessfully is
                                    // false too, but the errors go back through SetResponse
                                    // instead.
                                    if (!statusChangedSuccessfully && (errors == null || errors.Count == 0))
                                    {
                                        return false;
                                    }

                                    return SetResponse(entity, errors);
                                }
                            }
                            else if ((LoggedUser.Role == UserRole.Admin || (LoggedUser.Role == UserRole.Employee && cr.Employee.Id == LoggedUser.Id)) && (cr.Status == CRStatus.Draft || cr.Status == CRStatus.New || cr.Status == CRStatus.Approved))
                            {
                                // Field edits are open to admins and the owning employee while the
                                // request is Draft, New or Approved.
                                CR editedCR = null;
                                // The rebuilt request is given status Draft, and Save writes that
                                // status. An edited New or Approved request is therefore stored as
                                // Draft and gets a Draft history row.
                                List<APIResponseError> errors = GetValidCR(args.Parameters, out editedCR, id, CRStatus.Draft, cr.Employee, null);

                                if (errors.Count == 0)
                                {
                                    // These values are not form fields. Copying them from the
                                    // loaded row lets the response show them; Save does not write
                                    // them.
                                    editedCR.CreateDate = cr.CreateDate;
                                    editedCR.NumberOfComments = cr.NumberOfComments;
                                    editedCR.ManDays = cr.ManDays;
                                    editedCR.Price = cr.Price;

                                    // With a null comment, Save only updates the row and adds a
                                    // history entry.
                                    if (!Save(editedCR, null))
                                    {
                                        return false;
                                    }
                                }

                                return SetResponse(editedCR, errors);
                            }
                        }
                    }
                }
                else if (args.HttpMethod == "DELETE")
                {
                    // DELETE takes exactly cr/{id}. It uses the lighter GetCRById, which reads
                    // only the status, the two flags and the owner id.
                    if (parts.Length == 2 && long.TryParse(parts[1], out id))
                    {
                        CR cr = GetCRById(id);

                        // GetCRById returns null for a request that is absent or already Deleted,
                        // so a second DELETE on the same id ends in false.
                        if (cr != null)
                        {
                            // Only an admin or the owning employee may delete, and only in the
                            // early statuses Draft, New and Approved.
                            if (LoggedUser.Role == UserRole.Admin || (LoggedUser.Role == UserRole.Employee && cr.Employee.Id == LoggedUser.Id))
                            {
                                if (cr.Status == CRStatus.Draft || cr.Status == CRStatus.New || cr.Status == CRStatus.Approved)
                                {
                                    // Deletion is a status change, not a row removal. LoadList,
                                    // Load, GetCRById and GetRelated all skip Deleted rows
                                    // afterwards.
                                    cr.Status = CRStatus.Deleted;

                                    // ChangeStatus adds no history row when the new status is
                                    // Deleted.
                                    if (!ChangeStatus(cr))
                                    {
                                        return false;
                                    }

                                    return SetResponse(cr);
                                }
                            }
                        }
                    }
                }
            }
            
            // Reached for unmatched routes, refused roles or states, and failed writes.
            return false;
        }

        /// <summary>
        /// Fills list with a summary of each visible request, highest id first. On a database error
        /// it logs and returns false, and list keeps whatever rows were read before the error.
        /// </summary>
        private bool LoadList(out List<CR> list)
        {
            list = new List<CR>();
            // The connection is opened outside the try, so an exception from Open reaches the
            // caller instead of being logged here.
            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    List<String> where = new List<string>();
                    // Statuses left out when counting sibling requests in relatedCommand, joined
                    // as a comma list of their integer values.
                    String relatedStatuses = 
                        ((int)CRStatus.ToOrder) + "," +
                        ((int)CRStatus.Received) + "," +
                        ((int)CRStatus.Deleted);
                    // Correlated subqueries run for each row: comments not deleted, history
                    // entries with Process, siblings with the same parent_id outside
                    // relatedStatuses, and siblings with this row's status.
                    String commentsCommand =
                        "SELECT COUNT(*) FROM cr_comment AS c WHERE c.cr_id = cr.id AND c.status_id != @c_status_id";
                    String processCommand =
                        "SELECT COUNT(*) FROM cr_history AS ch WHERE ch.cr_id = cr.id AND ch.status_id = @ch_status_id";
                    String relatedCommand =
                        "SELECT COUNT(*) FROM cr AS r WHERE r.parent_id = cr.parent_id AND r.status_id NOT IN(" + relatedStatuses + ")";
                    // A root request's parent_id equals its own id after its first clone, so both
                    // sibling counts include the root and the row itself. When parent_id is NULL
                    // the SQL equality never holds, both counts are 0, and
                    // RelatedStatusesAreTheSame comes out true.
                    String sameStatusCommand =
                        "SELECT COUNT(*) FROM cr AS p WHERE p.parent_id = cr.parent_id AND p.status_id = cr.status_id";

                    // Employees see only their own requests, and their comment count skips private
                    // comments. Providers see only requests assigned to their provider. Admins get
                    // no extra filter.
                    if (LoggedUser.Role == UserRole.Employee)
                    {
                        where.Add("cr.employee_id = @employee_id");
                        command.Parameters.AddWithValue("employee_id", LoggedUser.Id);
                        commentsCommand += " AND c.type_id != @c_type_id";
                        command.Parameters.AddWithValue("c_type_id", ((int)CRCommentType.Private));
                    }
                    else if (LoggedUser.Role == UserRole.Provider)
                    {
                        where.Add("cr.provider_id = @provider_id");
                        command.Parameters.AddWithValue("provider_id", LoggedUser.Provider.Id);
                    }

                    // The LEFT JOIN keeps requests whose provider row is not found; the reader
                    // then leaves Provider null.
                    command.CommandText = "SELECT cr.id, cr.parent_id, cr.status_id, cr.number, cr.name, cr.create_date, cr.modify_date, cr.price, cr.man_days, provider.id, provider.name, provider.price, (" + commentsCommand + "), (" + processCommand + "), (" + relatedCommand + "), (" + sameStatusCommand + ") FROM cr LEFT JOIN provider ON provider.id = cr.provider_id";
                    command.Parameters.AddWithValue("c_status_id", (int)CRCommentStatus.Deleted);
                    command.Parameters.AddWithValue("ch_status_id", (int)CRStatus.Process);

                    where.Add("cr.status_id IN(" + String.Join(", ", CR.GetStatusIdsByUser(LoggedUser)) + ")");
                    // where always holds at least the status filter, so the AND join never leaves
                    // a dangling operator. For an admin the clause reads WHERE cr.status_id !=
                    // @status_id AND cr.status_id IN(...).
                    command.CommandText += " WHERE cr.status_id != @status_id AND " + String.Join(" AND ", where);
                    command.CommandText += " GROUP BY cr.id ORDER BY cr.id DESC";
                    command.Parameters.AddWithValue("status_id", (int)CRStatus.Deleted);

                    // Column indexes follow the SELECT list; indexes 12 to 15 are the four
                    // subqueries in order.
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            CR cr = new CR();
                            cr.Id = reader.GetInt32(0);
                            if (!reader.IsDBNull(1)) {
                                cr.Parent = new CR() { Id = reader.GetInt32(1) };
                            }
                            cr.Status = (CRStatus)reader.GetInt32(2);
                            cr.Number = reader.GetString(3);
                            cr.Name = reader.GetString(4);
                            cr.CreateDate = reader.GetDateTime(5);
                            cr.ModifyDate = reader.GetDateTime(6);
                            if (!reader.IsDBNull(7))
                            {
                                cr.Price = reader.GetDecimal(7);
                            }
                            if (!reader.IsDBNull(8))
                            {
                                cr.ManDays = reader.GetDecimal(8);
                            }
                            // The provider columns are NULL when the LEFT JOIN found no provider,
                            // and Provider then stays null.
                            if (!reader.IsDBNull(9)) {
                                cr.Provider = new Provider();
                                cr.Provider.Id = reader.GetInt32(9);
                                cr.Provider.Name = reader.GetString(10);
                                cr.Provider.Price = reader.GetDecimal(11);
                            }
                            cr.NumberOfComments = reader.GetInt32(12);
                            // AlreadyProcess is true once any history row records Process for this
                            // request.
                            cr.AlreadyProcess = reader.GetInt32(13) > 0;
                            // Equal counts mean every counted sibling already has this row's
                            // status. For siblings Priced, Priced and Forwarded, the counts are 3
                            // and 2, so the flag is false.
                            cr.RelatedStatusesAreTheSame = reader.GetInt32(14) == reader.GetInt32(15);
                            list.Add(cr);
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
                View.Connection.Close();
            }

            return true;
        }

        /// <summary>
        /// Fills the given request, looked up by its Id, with full details, its owner with unit,
        /// and its provider. Returns true only when a non-deleted row was read; errors are logged
        /// and yield false.
        /// </summary>
        private bool Load(CR cr)
        {
            bool success = false;
            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    String relatedStatuses =
                        ((int)CRStatus.ToOrder) + "," +
                        ((int)CRStatus.Received) + "," +
                        ((int)CRStatus.Deleted);
                    String commentsCommand =
                        "SELECT COUNT(*) FROM cr_comment AS c WHERE c.cr_id = cr.id AND c.status_id != @c_status_id";
                    String processCommand =
                        "SELECT COUNT(*) FROM cr_history AS ch WHERE ch.cr_id = cr.id AND ch.status_id = @ch_status_id";
                    String relatedCommand =
                        "SELECT COUNT(*) FROM cr AS r WHERE r.parent_id = cr.parent_id AND r.status_id NOT IN(" + relatedStatuses + ")";
                    String sameStatusCommand =
                        "SELECT COUNT(*) FROM cr AS p WHERE p.parent_id = cr.parent_id AND p.status_id = cr.status_id";

                    // Unlike LoadList, this query uses INNER JOINs on user, unit and provider, so
                    // a request without any of them is not found. The text columns are read
                    // without null checks.
                    command.CommandText = "SELECT cr.status_id, cr.parent_id, cr.create_date, cr.modify_date, cr.number, cr.name, cr.description, cr.reason, cr.financial_sources, cr.risk, cr.man_days, cr.price, u.id, u.first_name, u.last_name, u.email, u.phone_number, u.role_id, u.status_id, uu.id, uu.name, provider.id, provider.name, provider.price, (" + commentsCommand + "), (" + processCommand + "), (" + relatedCommand + "), (" + sameStatusCommand + ") FROM cr INNER JOIN user AS u ON u.id = cr.employee_id INNER JOIN unit AS uu ON uu.id = u.unit_id INNER JOIN provider ON provider.id = cr.provider_id WHERE cr.id = @id AND cr.status_id != @status_id GROUP BY cr.id";
                    command.Parameters.AddWithValue("id", cr.Id);
                    command.Parameters.AddWithValue("ch_status_id", (int)CRStatus.Process);
                    command.Parameters.AddWithValue("status_id", (int)CRStatus.Deleted);
                    command.Parameters.AddWithValue("c_status_id", (int)CRCommentStatus.Deleted);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            success = true;
                            cr.Status = (CRStatus)reader.GetInt32(0);
                            if (!reader.IsDBNull(1))
                            {
                                cr.Parent = new CR() { Id = reader.GetInt32(1) };
                            }
                            cr.CreateDate = reader.GetDateTime(2);
                            cr.ModifyDate = reader.GetDateTime(3);
                            cr.Number = reader.GetString(4);
                            cr.Name = reader.GetString(5);
                            cr.Description = reader.GetString(6);
                            cr.Reason = reader.GetString(7);
                            cr.FinancialSources = reader.GetString(8);
                            cr.Risk = reader.GetString(9);
                            if (!reader.IsDBNull(10))
                            {
                                cr.ManDays = reader.GetDecimal(10);
                            }
                            if (!reader.IsDBNull(11))
                            {
                                cr.Price = reader.GetDecimal(11);
                            }
                            // A fresh employee object is built here; handlers compare
                            // cr.Employee.Id with LoggedUser.Id to check ownership.
                            cr.Employee = new User();
                            cr.Employee.Id = reader.GetInt32(12);
                            cr.Employee.FirstName = reader.GetString(13);
                            cr.Employee.LastName = reader.GetString(14);
                            cr.Employee.Email = reader.GetString(15);
                            cr.Employee.PhoneNumber = reader.GetString(16);
                            cr.Employee.Role = (UserRole)reader.GetInt32(17);
                            cr.Employee.Status = (UserStatus)reader.GetInt32(18);
                            cr.Employee.Unit = new Unit();
                            cr.Employee.Unit.Id = reader.GetInt32(19);
                            cr.Employee.Unit.Name = reader.GetString(20);
                            // Load always sets Provider, so handlers can read cr.Provider.Id after
                            // a successful Load.
                            cr.Provider = new Provider();
                            cr.Provider.Id = reader.GetInt32(21);
                            cr.Provider.Name = reader.GetString(22);
                            cr.Provider.Price = reader.GetDecimal(23);
                            cr.NumberOfComments = reader.GetInt32(24);
                            cr.AlreadyProcess = reader.GetInt32(25) > 0;
                            cr.RelatedStatusesAreTheSame = reader.GetInt32(26) == reader.GetInt32(27);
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

            return success;
        }

        /// <summary>
        /// Builds a request from form parameters and returns one error per invalid field; cr is
        /// always assigned. Callers pass 0 as crId for new requests. Status and employee are taken
        /// as given, and clonedCR adds the group availability check on the provider.
        /// </summary>
        private List<APIResponseError> GetValidCR(NameValueCollection parameters, out CR cr, long crId, CRStatus status, User employee, CR clonedCR)
        {
            List<APIResponseError> errors = new List<APIResponseError>();
            cr = new CR();
            cr.Employee = employee;
            cr.Id = crId;
            cr.Status = status;
            // Absent keys become empty strings, so the length checks below report them as required
            // instead of failing on null.
            cr.Number = parameters.AllKeys.Contains("number") ? parameters["number"] : String.Empty;
            cr.Name = parameters.AllKeys.Contains("name") ? parameters["name"] : String.Empty;
            cr.Description = parameters.AllKeys.Contains("description") ? parameters["description"] : String.Empty;
            cr.Reason = parameters.AllKeys.Contains("reason") ? parameters["reason"] : String.Empty;
            cr.FinancialSources = parameters.AllKeys.Contains("financial_sources") ? parameters["financial_sources"] : String.Empty;
            cr.Risk = parameters.AllKeys.Contains("risk") ? parameters["risk"] : String.Empty;

            // Number must be 1 to 10 characters and unused. The uniqueness check runs only when
            // the length is valid, so an 11-character number such as ABCDEFGHIJK reports only the
            // length error.
            if (cr.Number.Length == 0)
            {
                errors.Add(new APIResponseError("number", View.ResourceManager.GetString("requiredError")));
            }
            else if (cr.Number.Length > 10)
            {
                errors.Add(new APIResponseError("number", String.Format(View.ResourceManager.GetString("tooLongTextError"), 10)));
            }
            else if (Validator.IsCRNumberExists(View.Connection, cr))
            {
                errors.Add(new APIResponseError("number", View.ResourceManager.GetString("numberExistsError")));
            }

            // Name allows 1 to 40 characters and must pass IsValidName; a 41-character name yields
            // tooLongTextError formatted with 40.
            if (cr.Name.Length == 0)
            {
                errors.Add(new APIResponseError("name", View.ResourceManager.GetString("requiredError")));
            }
            else if (cr.Name.Length > 40)
            {
                errors.Add(new APIResponseError("name", String.Format(View.ResourceManager.GetString("tooLongTextError"), 40)));
            }
            else if (!Validator.IsValidName(cr.Name))
            {
                errors.Add(new APIResponseError("name", View.ResourceManager.GetString("invalidNameError")));
            }

            // Description, reason and financial sources are required and capped at 255 characters;
            // risk alone may be empty.
            if (cr.Description.Length == 0)
            {
                errors.Add(new APIResponseError("description", View.ResourceManager.GetString("requiredError")));
            }
            else if (cr.Description.Length > 255)
            {
                errors.Add(new APIResponseError("description", String.Format(View.ResourceManager.GetString("tooLongTextError"), 255)));
            }

            if (cr.Reason.Length == 0)
            {
                errors.Add(new APIResponseError("reason", View.ResourceManager.GetString("requiredError")));
            }
            else if (cr.Reason.Length > 255)
            {
                errors.Add(new APIResponseError("reason", String.Format(View.ResourceManager.GetString("tooLongTextError"), 255)));
            }

            if (cr.FinancialSources.Length == 0)
            {
                errors.Add(new APIResponseError("financial_sources", View.ResourceManager.GetString("requiredError")));
            }
            else if (cr.FinancialSources.Length > 255)
            {
                errors.Add(new APIResponseError("financial_sources", String.Format(View.ResourceManager.GetString("tooLongTextError"), 255)));
            }

            if (cr.Risk.Length > 255)
            {
                errors.Add(new APIResponseError("risk", String.Format(View.ResourceManager.GetString("tooLongTextError"), 255)));
            }

            Provider provider = null;
            // Only provider_id is trimmed. The text fields keep surrounding spaces, which count
            // toward their lengths.
            String providerIdS = parameters.AllKeys.Contains("provider_id") ? parameters["provider_id"].Trim() : String.Empty;
            long providerId = -1;

            // The provider checks run in order: required, numeric, existing, and for clones
            // available. The first failure is the only error for this field.
            if (providerIdS.Length == 0)
            {
                errors.Add(new APIResponseError("provider_id", View.ResourceManager.GetString("requiredError")));
            }
            else if (!long.TryParse(providerIdS, out providerId))
            {
                errors.Add(new APIResponseError("provider_id", View.ResourceManager.GetString("incorrectIdError")));
            }
            else if (!Validator.IsProviderIdExists(View.Connection, providerId, out provider))
            {
                errors.Add(new APIResponseError("provider_id", View.ResourceManager.GetString("providerNotExistsError")));
            }
            else if (clonedCR != null && !Validator.IsAvailableProviderIdForClonedCR(View.Connection, providerId, clonedCR, out provider))
            {
                errors.Add(new APIResponseError("provider_id", View.ResourceManager.GetString("providerNotAvailableError")));
            }
            else
            {
                // Provider stays null unless every check passed, which is why callers store the
                // request only when the error list is empty.
                cr.Provider = provider;
            }

            return errors;
        }

        /// <summary>
        /// Builds a Priced copy of srcCR carrying the provider's price and validated man-days. cr
        /// is always returned, and ManDays keeps its default when the input fails.
        /// </summary>
        private List<APIResponseError> GetValidCRForValuation(NameValueCollection parameters, out CR cr, CR srcCR)
        {
            List<APIResponseError> errors = new List<APIResponseError>();
            cr = new CR();
            cr.Id = srcCR.Id;
            cr.Status = CRStatus.Priced;
            // Price is not read from the form; it is the assigned provider's price taken from the
            // loaded request.
            cr.Price = srcCR.Provider.Price;

            // Man-days must be present, pass IsValidDecimal with arguments 4 and 2, and lie
            // between 0.1 and 1000.00 inclusive. An input such as 0.05 that passes the format
            // check is still below 0.1 and gets rangeOfNumbersError.
            String manDaysS = parameters.AllKeys.Contains("man_days") ? parameters["man_days"].Trim() : String.Empty;
            decimal manDays = -1;

            if (manDaysS.Length == 0)
            {
                errors.Add(new APIResponseError("man_days", View.ResourceManager.GetString("requiredError")));
            }
            else if (!Validator.IsValidDecimal(manDaysS, 4, 2))
            {
                errors.Add(new APIResponseError("man_days", String.Format(View.ResourceManager.GetString("incorrectDecimalFormatError"), 4, 2)));
            }
            else if (!decimal.TryParse(manDaysS.Replace(".", System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out manDays) || manDays.CompareTo(0.1m) < 0 || manDays.CompareTo(1000.00m) > 0)
            {
                // Reached when the value cannot be parsed or lies outside the range. The dot was
                // swapped for the culture's decimal separator first, so 12.5 still parses as
                // twelve and a half where the culture writes a comma.
                errors.Add(new APIResponseError("man_days", String.Format(View.ResourceManager.GetString("rangeOfNumbersError"), ToNumber(0.1m), ToNumber(1000.00m))));
            }
            else
            {
                cr.ManDays = manDays;
            }

            return errors;
        }

        /// <summary>
        /// Builds a comment from content and the optional private flag. The comment is always
        /// created and defaults to Public. It becomes Private only for a non-employee whose private
        /// value bool.TryParse reads as true, such as "true" or "True".
        /// </summary>
        private List<APIResponseError> GetValidCRComment(NameValueCollection parameters, out CRComment comment)
        {
            List<APIResponseError> errors = new List<APIResponseError>();
            comment = new CRComment();

            comment.Content = parameters.AllKeys.Contains("content") ? parameters["content"] : String.Empty;
            comment.Type = CRCommentType.Public;

            if (comment.Content.Length == 0)
            {
                errors.Add(new APIResponseError("content", View.ResourceManager.GetString("requiredError")));
            }

            // An unparseable private value, such as "yes", is an error even when the content is
            // fine.
            if (parameters.AllKeys.Contains("private"))
            {
                bool privateComment = false;

                if (!bool.TryParse(parameters["private"], out privateComment))
                {
                    errors.Add(new APIResponseError("private", View.ResourceManager.GetString("incorrectBoolError")));
                }
                else if (privateComment)
                {
                    // Employees may not write private comments; the attempt is reported as an
                    // error rather than quietly made public.
                    if (LoggedUser.Role == UserRole.Employee)
                    {
                        errors.Add(new APIResponseError("private", View.ResourceManager.GetString("employeePrivateCommentError")));
                    }
                    else
                    {
                        comment.Type = CRCommentType.Private;
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Decides whether the logged user may move cr from its current status to status. On
        /// success it writes status into cr.Status in memory only, and the caller must store it.
        /// Target statuses not handled below stay invalid.
        /// </summary>
        private bool SetIfValidStatus(CR cr, CRStatus status)
        {
            bool valid = false;

            if (status == CRStatus.New)
            {
                // The owning employee submits a Draft as New.
                valid = LoggedUser.Role == UserRole.Employee && LoggedUser.Id == cr.Employee.Id && cr.Status == CRStatus.Draft;
            }
            else if (status == CRStatus.Approved)
            {
                // Admins approve a newly submitted request, or one the employee completed after a
                // question.
                valid = LoggedUser.Role == UserRole.Admin && (cr.Status == CRStatus.New || cr.Status == CRStatus.Completed);
            }
            else if (status == CRStatus.Forwarded)
            {
                // The assigned provider forwards an approved request only if it has never been in
                // Process; one that has goes straight back to Process under the rule below.
                valid = LoggedUser.Role == UserRole.Provider && cr.Provider.Id == LoggedUser.Provider.Id && cr.Status == CRStatus.Approved && !cr.AlreadyProcess;
            }
            else if (status == CRStatus.ToOrder)
            {
                // Ordering needs a Priced request whose whole group shares its status. For a
                // request without a parent the flag is true, so it is ordered alone.
                valid = LoggedUser.Role == UserRole.Admin && cr.Status == CRStatus.Priced && cr.RelatedStatusesAreTheSame;
            }
            else if (status == CRStatus.Process)
            {
                // Process follows ToOrder, or Approved for a request that was already processed
                // before.
                valid = LoggedUser.Role == UserRole.Provider && cr.Provider.Id == LoggedUser.Provider.Id && (cr.Status == CRStatus.ToOrder || (cr.Status == CRStatus.Approved && cr.AlreadyProcess));
            }
            else if (status == CRStatus.Finished)
            {
                // Only the assigned provider finishes work that is in Process.
                valid = LoggedUser.Role == UserRole.Provider && cr.Provider.Id == LoggedUser.Provider.Id && cr.Status == CRStatus.Process;
            }
            else if (status == CRStatus.Archived)
            {
                // Admins archive from Draft, Rejected or Received.
                valid = LoggedUser.Role == UserRole.Admin && (cr.Status == CRStatus.Draft || cr.Status == CRStatus.Rejected || cr.Status == CRStatus.Received);
            }
            else if (status == CRStatus.Received)
            {
                // Receiving needs a Finished request whose counted group members are all Finished,
                // the same group rule as ToOrder.
                valid = LoggedUser.Role == UserRole.Admin && cr.Status == CRStatus.Finished && cr.RelatedStatusesAreTheSame;
            }
            else if (status == CRStatus.Rejected)
            {
                // Admins reject New or Priced requests. The owning employee may reject only while
                // asked to clarify, in ToComplete.
                if (LoggedUser.Role == UserRole.Admin)
                {
                    valid = cr.Status == CRStatus.New || cr.Status == CRStatus.Priced;
                }
                else if (LoggedUser.Role == UserRole.Employee &&  LoggedUser.Id == cr.Employee.Id)
                {
                    valid = cr.Status == CRStatus.ToComplete;
                }
            }
            else if (status == CRStatus.ToComplete)
            {
                // Admins ask for clarification on New, Completed or Priced requests; the assigned
                // provider on Forwarded or in Process. Any other role leaves valid false.
                if (LoggedUser.Role == UserRole.Admin)
                {
                    valid = cr.Status == CRStatus.New || cr.Status == CRStatus.Completed || cr.Status == CRStatus.Priced;
                }
                else if (LoggedUser.Role == UserRole.Provider && LoggedUser.Provider.Id == cr.Provider.Id)
                {
                    valid = cr.Status == CRStatus.Forwarded || cr.Status == CRStatus.Process;
                }
            }

            if (valid)
            {
                cr.Status = status;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Inserts a new request with the current time as create and modify date, an optional link
        /// to a clone group, and its first history row, all in one transaction, and sets cr.Id to
        /// the new row id. On error it rolls back, logs and returns false.
        /// </summary>
        private bool Add(CR cr, CR clonedCR)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    DateTime date = DateTime.Now;
                    command.Transaction = transaction;

                    // A clone joins the source's group. parent_id becomes the source's parent when
                    // it has one, otherwise the source's own id, so every clone in one chain
                    // points to the same root.
                    if (clonedCR != null)
                    {
                        command.CommandText = "INSERT INTO cr (status_id, parent_id, employee_id, provider_id, create_date, modify_date, number, name, description, reason, financial_sources, risk) VALUES (@status_id, @parent_id, @employee_id, @provider_id, @create_date, @modify_date, @number, " +
                        "@name, @description, @reason, @financial_sources, @risk)";
                        command.Parameters.AddWithValue("parent_id", (clonedCR.Parent != null) ? clonedCR.Parent.Id : clonedCR.Id);
                    }
                    else
                    {
                        command.CommandText = "INSERT INTO cr (status_id, employee_id, provider_id, create_date, modify_date, number, name, description, reason, financial_sources, risk) VALUES (@status_id, @employee_id, @provider_id, @create_date, @modify_date, @number, " +
                        "@name, @description, @reason, @financial_sources, @risk)";
                    }

                    command.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command.Parameters.AddWithValue("employee_id", cr.Employee.Id);
                    command.Parameters.AddWithValue("provider_id", cr.Provider.Id);
                    command.Parameters.AddWithValue("create_date", date);
                    command.Parameters.AddWithValue("modify_date", date);
                    command.Parameters.AddWithValue("number", cr.Number);
                    command.Parameters.AddWithValue("name", cr.Name);
                    command.Parameters.AddWithValue("description", cr.Description);
                    command.Parameters.AddWithValue("reason", cr.Reason);
                    command.Parameters.AddWithValue("financial_sources", cr.FinancialSources);
                    command.Parameters.AddWithValue("risk", cr.Risk);
                    command.ExecuteNonQuery();
                    // Read right after the insert on the same connection, because the history
                    // insert needs it.
                    cr.Id = View.Connection.LastInsertRowId;
                }

                // The first clone of a root also sets the root's parent_id to its own id, so
                // sibling queries on parent_id include the root. For root 5, the row gets
                // parent_id 5, matching its clone.
                if (clonedCR != null && clonedCR.Parent == null)
                {
                    using (SQLiteCommand command2 = new SQLiteCommand(View.Connection))
                    {
                        command2.Transaction = transaction;
                        command2.CommandText = "UPDATE cr SET parent_id = @id WHERE id = @id";
                        command2.Parameters.AddWithValue("id", clonedCR.Id);
                        command2.ExecuteNonQuery();
                    }
                }

                // The history row records the logged user as actor; for a clone that is the admin,
                // not the owner.
                using (SQLiteCommand command3 = new SQLiteCommand(View.Connection))
                {
                    command3.Transaction = transaction;
                    command3.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                    command3.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command3.Parameters.AddWithValue("cr_id", cr.Id);
                    command3.Parameters.AddWithValue("user_id", LoggedUser.Id);
                    command3.Parameters.AddWithValue("date", DateTime.Now);
                    command3.ExecuteNonQuery();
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
        /// Light lookup for DELETE that reads the status, the Process flag, the group flag and the
        /// owner id. Returns null when the row is not found, is Deleted, or the query fails.
        /// </summary>
        private CR GetCRById(long id)
        {
            CR cr = null;
            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    String relatedStatuses =
                        ((int)CRStatus.ToOrder) + "," +
                        ((int)CRStatus.Received) + "," +
                        ((int)CRStatus.Deleted);
                    String processCommand =
                        "SELECT COUNT(*) FROM cr_history AS ch WHERE ch.cr_id = cr.id AND ch.status_id = @ch_status_id";
                    String relatedCommand =
                        "SELECT COUNT(*) FROM cr AS r WHERE r.parent_id = cr.parent_id AND r.status_id NOT IN(" + relatedStatuses + ")";
                    String sameStatusCommand =
                        "SELECT COUNT(*) FROM cr AS p WHERE p.parent_id = cr.parent_id AND p.status_id = cr.status_id";

                    command.CommandText = "SELECT cr.status_id, (" + processCommand  + "), (" + relatedCommand + "), (" + sameStatusCommand  + "), cr.employee_id FROM cr WHERE cr.id = @id AND cr.status_id != @status_id";
                    command.Parameters.AddWithValue("id", id);
                    command.Parameters.AddWithValue("ch_status_id", (int)CRStatus.Process);
                    command.Parameters.AddWithValue("status_id", (int)CRStatus.Deleted);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            cr = new CR();
                            cr.Id = id;
                            cr.Status = (CRStatus)reader.GetInt32(0);
                            cr.AlreadyProcess = reader.GetInt32(1) > 0;
                            cr.RelatedStatusesAreTheSame = reader.GetInt32(2) == reader.GetInt32(3);
                            // Only the owner id is loaded, which is all the DELETE permission
                            // check reads.
                            cr.Employee = new User() { Id = reader.GetInt32(4) };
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

            return cr;
        }

        /// <summary>
        /// Updates the request's text fields, status and provider, adds a history row and, when
        /// comment is given, inserts it as a reply, all in one transaction. One timestamp is shared
        /// by modify_date, the history entry and the comment.
        /// </summary>
        private bool Save(CR cr, CRComment comment)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            // Stamped before the try, so the caller's object carries the same modify time that is
            // written.
            cr.ModifyDate = DateTime.Now;

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    // provider_id comes from cr.Provider, which GetValidCR sets only when the
                    // provider checks pass; callers save only in that case.
                    command.CommandText = "UPDATE cr SET status_id=@status_id, provider_id=@provider_id, modify_date=@modify_date, number=@number, name=@name, description=@description, reason=@reason, financial_sources=@financial_sources, risk=@risk WHERE id = @id";
                    command.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command.Parameters.AddWithValue("provider_id", cr.Provider.Id);
                    command.Parameters.AddWithValue("modify_date", cr.ModifyDate);
                    command.Parameters.AddWithValue("number", cr.Number);
                    command.Parameters.AddWithValue("name", cr.Name);
                    command.Parameters.AddWithValue("description", cr.Description);
                    command.Parameters.AddWithValue("reason", cr.Reason);
                    command.Parameters.AddWithValue("financial_sources", cr.FinancialSources);
                    command.Parameters.AddWithValue("risk", cr.Risk);
                    command.Parameters.AddWithValue("id", cr.Id);
                    command.ExecuteNonQuery();
                }

                using (SQLiteCommand command2 = new SQLiteCommand(View.Connection))
                {
                    command2.Transaction = transaction;
                    command2.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                    command2.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command2.Parameters.AddWithValue("cr_id", cr.Id);
                    command2.Parameters.AddWithValue("user_id", LoggedUser.Id);
                    command2.Parameters.AddWithValue("date", cr.ModifyDate);
                    command2.ExecuteNonQuery();
                }

                if (comment != null)
                {
                    comment.Date = cr.ModifyDate;

                    using (SQLiteCommand command3 = new SQLiteCommand(View.Connection))
                    {
                        command3.Transaction = transaction;
                        command3.CommandText = "INSERT INTO cr_comment (cr_id, user_id, parent_id, status_id, type_id, can_delete, date, content) VALUES (@cr_id, @user_id, @parent_id, @status_id, @type_id, @can_delete, @date, " +
                        "@content)";
                        // comment.Parent must be set. The only caller that passes a comment links
                        // it to the question being answered.
                        command3.Parameters.AddWithValue("parent_id", comment.Parent.Id);
                        command3.Parameters.AddWithValue("cr_id", comment.CR.Id);
                        command3.Parameters.AddWithValue("user_id", comment.User.Id);
                        command3.Parameters.AddWithValue("status_id", (int)comment.Status);
                        command3.Parameters.AddWithValue("type_id", (int)comment.Type);
                        command3.Parameters.AddWithValue("can_delete", comment.CanDelete);
                        command3.Parameters.AddWithValue("date", comment.Date);
                        command3.Parameters.AddWithValue("content", comment.Content);
                        command3.ExecuteNonQuery();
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

        /// <summary>
        /// Stores the valuation fields and status, then adds a history row with the same time. On
        /// error it rolls back, logs and returns false.
        /// </summary>
        private bool SavePricedCR(CR cr)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                cr.ModifyDate = DateTime.Now;

                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.CommandText = "UPDATE cr SET status_id=@status_id, man_days=@man_days, price=@price, modify_date=@modify_date WHERE id = @id";
                    command.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command.Parameters.AddWithValue("man_days", cr.ManDays);
                    command.Parameters.AddWithValue("price", cr.Price);
                    command.Parameters.AddWithValue("modify_date", cr.ModifyDate);
                    command.Parameters.AddWithValue("id", cr.Id);
                    command.ExecuteNonQuery();
                }

                using (SQLiteCommand command2 = new SQLiteCommand(View.Connection))
                {
                    command2.Transaction = transaction;
                    command2.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                    command2.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command2.Parameters.AddWithValue("cr_id", cr.Id);
                    command2.Parameters.AddWithValue("user_id", LoggedUser.Id);
                    command2.Parameters.AddWithValue("date", cr.ModifyDate);
                    command2.ExecuteNonQuery();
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
        /// Inserts a top-level comment with no parent_id, stamped with the current time, and sets
        /// comment.Id from the new row. It is a single insert and uses no transaction.
        /// </summary>
        private bool AddComment(CRComment comment)
        {
            View.Connection.Open();
            comment.Date = DateTime.Now;            

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.CommandText = "INSERT INTO cr_comment (cr_id, user_id, status_id, type_id, can_delete, date, content) VALUES (@cr_id, @user_id, @status_id, @type_id, @can_delete, @date, " +
                    "@content)";
                    command.Parameters.AddWithValue("cr_id", comment.CR.Id);
                    command.Parameters.AddWithValue("user_id", comment.User.Id);
                    command.Parameters.AddWithValue("status_id", (int)comment.Status);
                    command.Parameters.AddWithValue("type_id", (int)comment.Type);
                    command.Parameters.AddWithValue("can_delete", comment.CanDelete);
                    command.Parameters.AddWithValue("date", comment.Date);
                    command.Parameters.AddWithValue("content", comment.Content);
                    command.ExecuteNonQuery();
                    comment.Id = View.Connection.LastInsertRowId;
                }
            }
            catch (Exception e)
            {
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
        /// Sets status and modify_date on one row and records a history entry with the same time.
        /// Deleted is the only status written without a history entry.
        /// </summary>
        private bool ChangeStatus(CR cr)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            DateTime date = DateTime.Now;

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE cr SET status_id=@status_id, modify_date=@modify_date WHERE id = @id";
                    command.Parameters.AddWithValue("status_id", (int)cr.Status);
                    command.Parameters.AddWithValue("modify_date", date);
                    command.Parameters.AddWithValue("id", cr.Id);
                    command.ExecuteNonQuery();
                }

                if (cr.Status != CRStatus.Deleted)
                {
                    using (SQLiteCommand command2 = new SQLiteCommand(View.Connection))
                    {
                        command2.Transaction = transaction;
                        command2.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                        command2.Parameters.AddWithValue("status_id", (int)cr.Status);
                        command2.Parameters.AddWithValue("cr_id", cr.Id);
                        command2.Parameters.AddWithValue("user_id", LoggedUser.Id);
                        command2.Parameters.AddWithValue("date", date);
                        command2.ExecuteNonQuery();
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

        /// <summary>
        /// Applies cr.Status to every non-deleted request sharing cr.Parent.Id, including cr itself
        /// and the root, and writes one history row per request at a shared time. cr.Parent must be
        /// set.
        /// </summary>
        private bool ChangeStatusForRelated(CR cr)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            DateTime date = DateTime.Now;

            try
            {
                // The ids are collected and the reader is closed before the update runs on the
                // same connection.
                List<long> related = new List<long>();

                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.CommandText = "SELECT id FROM cr WHERE parent_id = @parent_id AND status_id != @status_id";
                    command.Parameters.AddWithValue("parent_id", cr.Parent.Id);
                    command.Parameters.AddWithValue("status_id", (int)CRStatus.Deleted);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            related.Add(reader.GetInt32(0));
                        }
                    }
                }

                // With no matching rows nothing changes; the empty transaction still commits and
                // the method returns true.
                if (related.Count > 0)
                {
                    using (SQLiteCommand command= new SQLiteCommand(View.Connection))
                    {
                        command.Transaction = transaction;
                        // The ids come from the query above as integers and are joined into the IN
                        // list, for example IN(5,8,9).
                        command.CommandText = "UPDATE cr SET status_id=@status_id, modify_date=@modify_date WHERE id IN(" + String.Join(",", related) + ")";
                        command.Parameters.AddWithValue("status_id", (int)cr.Status);
                        command.Parameters.AddWithValue("modify_date", date);
                        command.ExecuteNonQuery();
                    }

                    foreach (long relatedId in related)
                    {
                        using (SQLiteCommand command2 = new SQLiteCommand(View.Connection))
                        {
                            command2.Transaction = transaction;
                            command2.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                            command2.Parameters.AddWithValue("status_id", (int)cr.Status);
                            command2.Parameters.AddWithValue("cr_id", relatedId);
                            command2.Parameters.AddWithValue("user_id", LoggedUser.Id);
                            command2.Parameters.AddWithValue("date", date);
                            command2.ExecuteNonQuery();
                        }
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

        /// <summary>
        /// Inserts the comment, sets the request's status from comment.CR.Status, and adds a
        /// history row, all in one transaction. comment.CR must already hold the new status.
        /// </summary>
        private bool ChangeStatusWithComment(CRComment comment)
        {
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO cr_comment (cr_id, user_id, parent_id, status_id, type_id, can_delete, date, content) VALUES (@cr_id, @user_id, @parent_id, @status_id, @type_id, @can_delete, @date, @content)";

                    // Comments from the action path have no parent, so parent_id is bound as null.
                    if (comment.Parent != null)
                    {
                        command.Parameters.AddWithValue("parent_id", comment.Parent.Id);
                    }
                    else {
                        command.Parameters.AddWithValue("parent_id", null);
                    }

                    command.Parameters.AddWithValue("cr_id", comment.CR.Id);
                    command.Parameters.AddWithValue("user_id", comment.User.Id);
                    command.Parameters.AddWithValue("status_id", (int)comment.Status);
                    command.Parameters.AddWithValue("type_id", (int)comment.Type);
                    command.Parameters.AddWithValue("can_delete", comment.CanDelete);
                    command.Parameters.AddWithValue("date", comment.Date);
                    command.Parameters.AddWithValue("content", comment.Content);
                    command.ExecuteNonQuery();

                    comment.Id = View.Connection.LastInsertRowId;
                }

                using (SQLiteCommand command2 = new SQLiteCommand(View.Connection))
                {
                    command2.Transaction = transaction;
                    // Only status_id changes here; modify_date keeps its earlier value.
                    command2.CommandText = "UPDATE cr SET status_id = @status_id WHERE id = @id";
                    command2.Parameters.AddWithValue("status_id", (int)comment.CR.Status);
                    command2.Parameters.AddWithValue("id", comment.CR.Id);
                    command2.ExecuteNonQuery();
                }

                using (SQLiteCommand command3 = new SQLiteCommand(View.Connection))
                {
                    command3.Transaction = transaction;
                    // The history time is a fresh DateTime.Now rather than comment.Date, so the
                    // two can differ slightly.
                    command3.CommandText = "INSERT INTO cr_history (status_id, cr_id, user_id, date) VALUES (@status_id, @cr_id, @user_id, @date)";
                    command3.Parameters.AddWithValue("status_id", (int)comment.CR.Status);
                    command3.Parameters.AddWithValue("cr_id", comment.CR.Id);
                    command3.Parameters.AddWithValue("user_id", LoggedUser.Id);
                    command3.Parameters.AddWithValue("date", DateTime.Now);
                    command3.ExecuteNonQuery();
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
        /// Returns the newest Question comment on the request with only id, date and content
        /// filled, or null when there is none or the query fails.
        /// </summary>
        private CRComment GetLastQuestionComment(CR cr)
        {
            CRComment comment = null;
            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    // LIMIT 0,1 takes the first row after sorting by date descending, so when
                    // several questions exist the latest one is answered.
                    command.CommandText = "SELECT id, date, content FROM cr_comment WHERE cr_id = @cr_id AND type_id = @type_id ORDER BY date DESC LIMIT 0,1";
                    command.Parameters.AddWithValue("cr_id", cr.Id);
                    command.Parameters.AddWithValue("type_id", ((int)CRCommentType.Question));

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

        /// <summary>
        /// Lists the other non-deleted members of the request's group, highest id first. A request
        /// without a parent has none, and no query is run.
        /// </summary>
        private List<CR> GetRelated(CR cr)
        {
            List<CR> related = new List<CR>();

            if (cr.Parent == null)
            {
                return related;
            }

            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    command.CommandText = "SELECT cr.id, cr.status_id, cr.number, cr.name, cr.man_days, cr.price, p.id, p.name, p.price FROM cr INNER JOIN provider AS p ON p.id = cr.provider_id WHERE cr.parent_id = @parent_id AND cr.status_id != @status_id AND cr.id != @id ORDER BY cr.id DESC";
                    command.Parameters.AddWithValue("parent_id", cr.Parent.Id);
                    command.Parameters.AddWithValue("status_id", (int)CRStatus.Deleted);
                    command.Parameters.AddWithValue("id", cr.Id);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            CR relatedCR = new CR();
                            relatedCR.Id = reader.GetInt32(0);
                            relatedCR.Status = (CRStatus)reader.GetInt32(1);
                            relatedCR.Number = reader.GetString(2);
                            relatedCR.Name = reader.GetString(3);
                            // Null man-days show as 0.00. A null price falls back to the
                            // provider's price in column 8, so every listed sibling carries a
                            // price.
                            relatedCR.ManDays = reader.IsDBNull(4) ? 0.00m : reader.GetDecimal(4);
                            relatedCR.Price = reader.IsDBNull(5) ? reader.GetDecimal(8) : reader.GetDecimal(5);
                            relatedCR.Provider = new Provider();
                            relatedCR.Provider.Id = reader.GetInt32(6);
                            relatedCR.Provider.Name = reader.GetString(7);
                            relatedCR.Provider.Price = reader.GetDecimal(8);
                            related.Add(relatedCR);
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

            return related;
        }

        /// <summary>
        /// Returns the request's non-deleted comments with author names, newest first; employees
        /// never receive Private ones. A comment's parent carries only its id.
        /// </summary>
        private List<CRComment> GetComments(CR cr)
        {
            List<CRComment> comments = new List<CRComment>();
            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    if (LoggedUser.Role == UserRole.Employee)
                    {
                        command.CommandText = "SELECT c.id, c.parent_id, c.status_id, c.type_id, c.can_delete, c.date, c.content, u.id, u.first_name, u.last_name FROM cr_comment AS c INNER JOIN user AS u ON u.id = c.user_id WHERE c.status_id != @status_id AND c.cr_id = @cr_id AND c.type_id != @type_id ORDER BY c.date DESC";
                        command.Parameters.AddWithValue("type_id", ((int)CRCommentType.Private));
                    }
                    else
                    {
                        command.CommandText = "SELECT c.id, c.parent_id, c.status_id, c.type_id, c.can_delete, c.date, c.content, u.id, u.first_name, u.last_name FROM cr_comment AS c INNER JOIN user AS u ON u.id = c.user_id WHERE c.status_id != @status_id AND c.cr_id = @cr_id ORDER BY c.date DESC";
                    }

                    command.Parameters.AddWithValue("status_id", (int)CRCommentStatus.Deleted);
                    command.Parameters.AddWithValue("cr_id", cr.Id);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            CRComment comment = new CRComment();
                            comment.Id = reader.GetInt32(0);
                            comment.Status = (CRCommentStatus)reader.GetInt32(2);
                            comment.Type = (CRCommentType)reader.GetInt32(3);
                            comment.CanDelete = reader.GetBoolean(4);
                            comment.Date = reader.GetDateTime(5);
                            comment.Content = reader.GetString(6);
                            comment.User = new User();
                            comment.User.Id = reader.GetInt32(7);
                            comment.User.FirstName = reader.GetString(8);
                            comment.User.LastName = reader.GetString(9);

                            if (!reader.IsDBNull(1)) {
                                comment.Parent = new CRComment() { Id = reader.GetInt32(1) };
                            }

                            comments.Add(comment);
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

            return comments;
        }

        private List<CRHistory> GetHistory(CR cr)
        {
            List<CRHistory> history = new List<CRHistory>();
            View.Connection.Open();

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(View.Connection))
                {
                    // Returns every history entry of the request, newest first. The LEFT JOIN
                    // keeps entries whose user row is not found, and User stays null for them.
                    command.CommandText = "SELECT h.id, h.status_id, h.date, u.id, u.first_name, u.last_name FROM cr_history AS h LEFT JOIN user AS u ON u.id = h.user_id WHERE h.cr_id = @cr_id ORDER BY h.date DESC";
                    command.Parameters.AddWithValue("cr_id", cr.Id);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            CRHistory historyEntry = new CRHistory();
                            historyEntry.Id = reader.GetInt32(0);
                            historyEntry.Status = (CRStatus)reader.GetInt32(1);
                            historyEntry.Date = reader.GetDateTime(2);

                            if (!reader.IsDBNull(3))
                            {
                                historyEntry.User = new User();
                                historyEntry.User.Id = reader.GetInt32(3);
                                historyEntry.User.FirstName = reader.GetString(4);
                                historyEntry.User.LastName = reader.GetString(5);
                            }

                            history.Add(historyEntry);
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

            return history;
        }
    }
}
