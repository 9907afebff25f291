/*
 * Describes a unit by id and name for JSON, keeping its status and user count out of the
 * serialized form.
 */
using Newtonsoft.Json;

namespace BrivoVel.Core.Views.Classes
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Unit
    {
        [JsonProperty]
        public long Id { get; set; }
        public UnitStatus Status { get; set; }
        [JsonProperty]
        public string Name { get; set; }
        public int NumberOfUsers { get; set; }
    }
}
