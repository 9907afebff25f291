/*
 * Serves a JSON-style HTTP endpoint for listing, reading, creating, renaming and soft-deleting
 * units, all restricted to admin users. Process matches the first URL segment against Name, then
 * branches on HTTP method and segment count. It calls the private helpers, which each open the
 * shared View.Connection, run one SQLite statement and close it in a finally block. Writes run
 * inside a transaction that is rolled back on any exception. Every read filters out rows whose
 * status is Deleted and counts a unit's users with a correlated subquery that ignores deleted
 * users. Helper failures are logged and reported as false or null, which Process turns into an
 * unhandled request.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Web;
using Custom.Net;
using BrivoVel.Core.Views.Classes;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;

namespace BrivoVel.Core.API
{
    /// <summary>
    /// A REST-style view over the unit table. It holds no state of its own beyond the Id and Name
    /// set in the constructor, and every database access goes through View.Connection.
    /// </summary>
    public class UnitAPI : APIView
    {   
        public UnitAPI()
        {
            Id = 102;
            // Process compares this value with the first path segment, so it decides which URLs
            // this view answers, e.g. "unit" or "unit/7".
            Name = "unit";
        }
        
        /// <summary>
        /// Dispatches on the method: GET with one segment lists units, and GET with two segments
        /// reads one unit. POST creates a unit, PUT with an id renames it, and DELETE with an id
        /// marks it deleted. A non-numeric id such as "unit/abc" fails TryParse and falls through
        /// to false.
        /// </summary>
        public override bool Process(HttpServerReceivedArgs args)
        {
            String[] subUrlParts = args.SubUrlParts;
            if(subUrlParts.Length > 0 && subUrlParts[0] == Name)
            {
                if(args.HttpMethod == "GET")
                {
                    if(subUrlParts.Length == 1){
                        // Stays null unless LoadList succeeds. A non-admin short-circuits before
                        // LoadList runs, so no query is made.
                        List<Unit> units = null;
                        if(
                            LoggedUser.Role == UserRole.Admin
                            && 
                            LoadList(out units)
                        ){
                            return SetResponse(units);
                        }
                    }else if(subUrlParts.Length == 2
                        && long.TryParse(subUrlParts[1], out long id)
                        && LoggedUser.Role == UserRole.Admin
                    ){
                        // Only the Id is known here. Load fills Name and NumberOfUsers, and it
                        // returns false for a missing or deleted id.
                        Unit unit = new Unit(){ Id = id };
                        if(Load(unit)) {
                            return SetResponse(unit);
                        }
                    }
                }
                else if(args.HttpMethod == "POST")
                {
                    if(
                        LoggedUser.Role == UserRole.Admin
                    ){
                        Unit unit;
                        // Passing 0 as the id marks the unit as new. PUT passes the id from the
                        // path instead, and that id is carried into the name-exists check.
                        var errors = GetValidUnit(
                            args.Parameters,
                            out unit,
                            0
                        );
                        if(errors.Count == 0 && !Add(unit))
                        {
                            return false;
                        }
                     
                        // The response is sent even when validation failed, carrying the errors
                        // and the unsaved unit. A failed Add leaves the request unhandled.
                        return SetResponse(unit, errors);
                    }
                }
                else if (args.HttpMethod == "PUT")
                {
                    // Renaming needs an id segment. A bare "unit" path with PUT falls through to
                    // false.
                    if(subUrlParts.Length == 2 && long.TryParse(subUrlParts[1], out long id) ){
                        // GetUnitById returns null for a missing or deleted unit, so such an id is
                        // never validated or saved.
                        if(
                            LoggedUser.Role == UserRole.Admin
                            && GetUnitById(id) != null
                        ){
                            Unit unit;
                            var errors = GetValidUnit(
                                args.Parameters,
                                out unit,
                                id
                            );
                            if(errors.Count == 0 && !Save(unit))
                            {
                                return false;
                            }

                            return SetResponse(unit, errors);
                        }
                    }            
                }
                else if (args.HttpMethod == "DELETE")
                {
                    if(subUrlParts.Length == 2 && long.TryParse(subUrlParts[1], out long id) ){
                        if(
                            LoggedUser.Role == UserRole.Admin
                        ){
                            // The lookup supplies NumberOfUsers, which is what the guard below
                            // needs. The unit's name is not loaded.
                            Unit unit = GetUnitById(id);
                            // A unit can be deleted only while it is not already deleted and no
                            // non-deleted users belong to it. For example, a unit with 2 active
                            // users is refused and the request goes unhandled.
                            if(
                                unit != null
                                && unit.Status != UnitStatus.Deleted
                                && unit.NumberOfUsers == 0
                            ){
                                // The status is set in memory first, so the response shows
                                // Deleted. If Delete fails, the request is left unhandled instead.
                                unit.Status = UnitStatus.Deleted;
                                if(!Delete(unit))
                                {
                                    return false;
                                }
                                return SetResponse(unit);
                            }
                        }
                    }            
                }
            }
            // False means this view did not handle the request: wrong segment, method, role, id
            // format, or a failed load or write.
            return false;
        }

        /// <summary>
        /// Builds one Unit per non-deleted row, ordered by id. Returns false only when the query
        /// throws, and in that case the list may hold rows read before the error.
        /// </summary>
        private bool LoadList(out List<Unit> list)
        {
            list = new List<Unit>();
            View.Connection.Open();
            try
            {
                
                using(var command = new SQLiteCommand(View.Connection))
                {
                    // The correlated subquery counts users of the current unit u, skipping deleted
                    // users. For example, with 3 users of which 1 is deleted, NumberOfUsers is 2.
                    String numberOfUsersCondition = "SELECT COUNT(*)" 
                        + " FROM user"
                        + " WHERE user.unit_id = u.id AND user.status_id != @u_status_id";
                    command.CommandText = "SELECT"
                        + " u.id, u.name, ("
                        + numberOfUsersCondition
                        + ")"
                        + " FROM unit AS u"
                        + " WHERE u.status_id!=@status_id"
                        + " GROUP BY u.id ORDER BY u.id";
                    // Both parameters hold the integer value of a Deleted status. One filters
                    // units and the other filters users in the subquery.
                    command.Parameters.AddWithValue("status_id", (int) UnitStatus.Deleted);
                    command.Parameters.AddWithValue("u_status_id", (int) UserStatus.Deleted);
                    using(var reader = command.ExecuteReader())
                    {
                        while(reader.Read())
                        {
                            Unit unit = new Unit();
                            unit.Id = reader.GetInt32(0);
                            unit.Name = reader.GetString(1);
                            unit.NumberOfUsers = reader.GetInt32(2);
                            list.Add(unit);
                        }
                    }
                }
            }
            catch(Exception ex)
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
        /// Fills the given unit in place from its row. Returns true only if a non-deleted row with
        /// that id was read. A thrown exception is logged and also gives false.
        /// </summary>
        private bool Load(Unit unit)
        {
            bool load = false;
            View.Connection.Open();
            try
            {
                using(var command = new SQLiteCommand(View.Connection))
                {
                    String numberOfUsersCondition = "SELECT COUNT(*)" 
                        + " FROM user"
                        + " WHERE user.unit_id = u.id AND user.status_id != @u_status_id";
                    command.CommandText = "SELECT"
                        + " u.id, u.name, ("
                        + numberOfUsersCondition
                        + ")"
                        + " FROM unit AS u"
                        + " WHERE u.status_id!=@status_id AND u.id = @id";
                    command.Parameters.AddWithValue("status_id", (int) UnitStatus.Deleted);
                    command.Parameters.AddWithValue("u_status_id", (int) UserStatus.Deleted);
                    command.Parameters.AddWithValue("id", unit.Id);
                    using(var reader = command.ExecuteReader())
                    {
                        // The id filter matches at most one row, so only the first row is read.
                        if(reader.Read())
                        {
                            load = true;
                            unit.Id = reader.GetInt32(0);
                            unit.Name = reader.GetString(1);
                            unit.NumberOfUsers = reader.GetInt32(2);
                        }
                    }
                }      
            }
            catch(Exception ex)
            {
                LogFile.Write(ex);
            }
            finally
            {
                View.Connection.Close();
            }
            return load;
        }
        /// <summary>
        /// Builds a candidate unit from request parameters and returns its validation errors, which
        /// are empty when valid. The unit is always set, even when invalid, so the caller can echo
        /// it back.
        /// </summary>
        private List<APIResponseError> GetValidUnit(
            NameValueCollection parameters, 
            out Unit unit, 
            long unitId
        ){
            List<APIResponseError> errors = new List<APIResponseError>();
            unit = new Unit();
            unit.Id = unitId;
            // A missing "name" key becomes an empty string, which then gets the required error.
            unit.Name = parameters.AllKeys.Contains("name")
                ? parameters["name"]
                : String.Empty;
            // The checks are an else-if chain, so at most one error is reported, in this order. A
            // 150-character name yields only the too-long error, and the database check is
            // skipped.
            if(unit.Name.Length == 0){
                errors.Add(new APIResponseError("name", View.ResourceManager.GetString("requiredError")));
            }else if(unit.Name.Length > 100){
                errors.Add(new APIResponseError(
                    "name", 
                    string.Format(
                        View.ResourceManager.GetString("tooLongTextError"),
                        100
                    )
                ));
            }else if(!Validator.IsValidName(unit.Name)){
                errors.Add(new APIResponseError("name", View.ResourceManager.GetString("invalidNameError")));
            }else if(Validator.IsUnitNameExists(View.Connection, unit)){
                errors.Add(new APIResponseError("name", View.ResourceManager.GetString("nameExistsError")));
            }
            return errors;
        }

        /// <summary>
        /// Inserts the unit as Active and writes the new row id back into the unit, so the response
        /// carries it.
        /// </summary>
        private bool Add(Unit unit)
        {      
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                using(var command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    command.CommandText = "INSERT INTO unit (" 
                        + "status_id, name"
                        + ") VALUES ("
                        + "@status_id, @name"
                        + ")";
                    command.Parameters.AddWithValue("status_id", (int) UnitStatus.Active);
                    command.Parameters.AddWithValue("name", unit.Name);
                    command.ExecuteNonQuery();
                
                    // The row id is read on the same connection right after the insert, before
                    // commit. The statement ran inside the transaction, so the id belongs to this
                    // insert.
                    unit.Id = View.Connection.LastInsertRowId;

                }
                transaction.Commit();
            }
            catch(Exception ex)
            {
                // Rolling back discards the insert. The unit object may already hold a new Id, but
                // the caller returns false and does not use it.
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
        /// Returns a unit holding only Id and NumberOfUsers, or null when the id is missing,
        /// deleted, or the query throws. Name is left unset.
        /// </summary>
        private Unit GetUnitById(long id)
        {
           Unit unit = null;
            View.Connection.Open();
            try
            {
                using(var command = new SQLiteCommand(View.Connection))
                {
                    String numberOfUsersCondition = "SELECT COUNT(*)" 
                        + " FROM user"
                        + " WHERE user.unit_id = u.id AND user.status_id != @u_status_id";
                    // Only the user count is selected. Getting a row back at all shows the unit
                    // exists and is not deleted.
                    command.CommandText = "SELECT ("
                        + numberOfUsersCondition
                        + ")"
                        + " FROM unit AS u"
                        + " WHERE u.status_id!=@status_id AND u.id = @id";
                    command.Parameters.AddWithValue("status_id", (int) UnitStatus.Deleted);
                    command.Parameters.AddWithValue("u_status_id", (int) UserStatus.Deleted);
                    command.Parameters.AddWithValue("id", id);
                    using(var reader = command.ExecuteReader())
                    {
                        if(reader.Read())
                        {
                            unit = new Unit();
                            unit.Id = id;
                            unit.NumberOfUsers = reader.GetInt32(0);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                LogFile.Write(ex);
            }
            finally
            {
                View.Connection.Close();
            }
            return unit;
        }
        /// <summary>
        /// Updates only the name. The status and users are untouched. The PUT branch has already
        /// checked that the unit exists.
        /// </summary>
        private bool Save(Unit unit)
        {      
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                using(var command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE unit SET name=@name"
                        + " WHERE id = @id";
                    command.Parameters.AddWithValue("name", unit.Name);
                    command.Parameters.AddWithValue("id", unit.Id);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch(Exception ex)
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
        /// Soft delete: the row is kept and only its status changes to Deleted. The read queries in
        /// this class then skip it.
        /// </summary>
        private bool Delete(Unit unit)
        {      
            View.Connection.Open();
            SQLiteTransaction transaction = View.Connection.BeginTransaction();
            try
            {
                using(var command = new SQLiteCommand(View.Connection))
                {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE unit SET status_id=@status_id"
                        + " WHERE id = @id";
                    command.Parameters.AddWithValue("status_id", (int) UnitStatus.Deleted);
                    command.Parameters.AddWithValue("id", unit.Id);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
            catch(Exception ex)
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
    }
}
