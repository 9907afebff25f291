/*
 * Records one status a CR reached, with the user who set it and when. Only Status, written as its
 * enum name, User and Date are serialized; Id, an int here rather than a long, and the link back
 * to the CR stay out.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace BrivoVel.Core.Views.Classes
{
    [JsonObject(MemberSerialization.OptIn)]
    public class CRHistory
    {
        public int Id { get; set; }
        [JsonProperty]
        [JsonConverter(typeof(StringEnumConverter))]
        public CRStatus Status { get; set; }
        public CR CR { get; set; }
        [JsonProperty]
        public User User { get; set; }
        [JsonProperty]
        public DateTime Date { get; set; }
    }
}
