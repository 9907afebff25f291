/*
 * Describes a provider with its name and price; only Id, Name and Price are serialized, while
 * Status and the user and CR counts stay in memory.
 */
using Newtonsoft.Json;

namespace BrivoVel.Core.Views.Classes
{
    [JsonObject(MemberSerialization.OptIn)]
    public class Provider
    {
        [JsonProperty]
        public long Id { get; set; }
        public ProviderStatus Status { get; set; }
        [JsonProperty]
        public string Name { get; set; }
        [JsonProperty]
        public decimal Price { get; set; }
        public int NumberOfUsers { get; set; }
        public int NumberOfCRs { get; set; }

        /// <summary>
        /// Returns Name, so anything that formats a Provider as text shows its name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
