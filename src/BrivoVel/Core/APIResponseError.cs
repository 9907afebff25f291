/*
 * Holds one error as a field name and a message, fixed once constructed and serialized through its
 * two opt-in JSON properties.
 */
using Newtonsoft.Json;

namespace BrivoVel.Core
{
    [JsonObject(MemberSerialization.OptIn)]
    public class APIResponseError
    {
        [JsonProperty]
        public string Field { get; private set; }
        [JsonProperty]
        public string Message { get; private set; }

        public APIResponseError(string field, string message)
        {
            Field = field;
            Message = message;
        }
    }
}
