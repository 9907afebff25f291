/*
 * Holds one CR record for JSON output and decides which status ids a user may see. Serialization
 * is opt-in, so only members marked JsonProperty reach the JSON, and Status is written as its enum
 * name rather than its number. GetStatusIdsByUser builds the visible status list from the user's
 * role, with a narrower list when the caller asks on behalf of comments.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace BrivoVel.Core.Views.Classes
{
    [JsonObject(MemberSerialization.OptIn)]
    public class CR
    {
        [JsonProperty]
        public long Id { get; set; }
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        public CRStatus Status { get; set; }
        /// <summary>
        /// Parent, AlreadyProcess and RelatedStatusesAreTheSame carry no JsonProperty, so they stay
        /// out of the JSON.
        /// </summary>
        public CR Parent { get; set; }
        [JsonProperty]
        public User Employee { get; set; }
        [JsonProperty]
        public Provider Provider { get; set; }
        [JsonProperty]
        public DateTime CreateDate { get; set; }
        [JsonProperty]
        public DateTime ModifyDate { get; set; }
        [JsonProperty]
        public string Number { get; set; }
        [JsonProperty]
        public string Name { get; set; }
        [JsonProperty]
        public string Description { get; set; }
        [JsonProperty]
        public string Reason { get; set; }
        [JsonProperty]
        public string FinancialSources { get; set; }
        [JsonProperty]
        public string Risk { get; set; }
        [JsonProperty]
        public decimal ManDays { get; set; }
        [JsonProperty]
        public decimal Price { get; set; }
        /// <summary>
        /// Computed on every read and still serialized: ManDays 10 and Price 450 report 4500. With
        /// no setter it cannot be filled from JSON.
        /// </summary>
        [JsonProperty]
        public decimal Amount { get { return ManDays * Price; } }
        [JsonProperty]
        public int NumberOfComments { get; set; }
        public bool AlreadyProcess { get; set; }
        public bool RelatedStatusesAreTheSame { get; set; }

        /// <summary>
        /// Same as the two-argument overload with forComment false, so employees and admins also
        /// get Draft and New, and admins get Archived.
        /// </summary>
        public static int[] GetStatusIdsByUser(User user)
        {
            return GetStatusIdsByUser(user, false);
        }

        /// <summary>
        /// Every role gets the five base statuses. Employee and Admin add five more, plus Draft and
        /// New unless forComment, and Admin adds Archived unless forComment. That gives 5 ids for
        /// any other role, 12 for an Employee and 13 for an Admin, or 10 for either when forComment
        /// is true. Deleted is never listed. A null user throws on the Role read.
        /// </summary>
        public static int[] GetStatusIdsByUser(User user, bool forComment)
        {
            List<int> ids = new List<int>();
            ids.Add((int)CRStatus.Approved);
            ids.Add((int)CRStatus.Forwarded);
            ids.Add((int)CRStatus.Priced);
            ids.Add((int)CRStatus.ToOrder);
            ids.Add((int)CRStatus.Process);
            if (user.Role == UserRole.Employee || user.Role == UserRole.Admin)
            {
                if (!forComment)
                {
                    ids.Add((int)CRStatus.Draft);
                    ids.Add((int)CRStatus.New);
                }
                ids.Add((int)CRStatus.Rejected);
                ids.Add((int)CRStatus.ToComplete);
                ids.Add((int)CRStatus.Finished);
                ids.Add((int)CRStatus.Received);
                ids.Add((int)CRStatus.Completed);
                if (user.Role == UserRole.Admin && !forComment)
                {
                    ids.Add((int)CRStatus.Archived);
                }
            }
            return ids.ToArray();
        }
    }
}
