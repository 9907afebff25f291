/*
 * Carries one comment on a CR with its author, parent comment, status and type; only Id, User,
 * Date and Content are serialized.
 */
using Newtonsoft.Json;
using System;

namespace BrivoVel.Core.Views.Classes
{
    [JsonObject(MemberSerialization.OptIn)]
    public class CRComment
    {
        [JsonProperty]
        public long Id { get; set; }
        public CR CR { get; set; }
        [JsonProperty]
        public User User { get; set; }
        public CRComment Parent { get; set; }
        public CRCommentStatus Status { get; set; }
        public CRCommentType Type { get; set; }
        [JsonProperty]
        public DateTime Date { get; set; }
        [JsonProperty]
        public string Content { get; set; }
        /// <summary>
        /// Starts as true, so a comment counts as deletable until code clears the flag.
        /// </summary>
        public bool CanDelete { get; set; } = true;
    }
}
