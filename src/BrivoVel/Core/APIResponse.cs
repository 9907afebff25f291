/*
 * Wraps either a result payload or a list of field errors in one object. Newtonsoft.Json
 * serializes only its opt-in members.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BrivoVel.Core
{
    [JsonObject(MemberSerialization.OptIn)]
    public class APIResponse
    {
        [JsonProperty]
        public object Data { get; private set; }
        [JsonProperty]
        public bool Success { get; private set; }
        [JsonProperty]
        public List<APIResponseError> Errors { get; private set; }

        public APIResponse(object data, List<APIResponseError> errors)
        {
            // Null or empty errors mean success, so Data is kept and Success is true. Otherwise
            // Data stays null and Success stays false, which drops the payload.
            if (errors == null || errors.Count == 0)
            {
                Data = data;
                Success = true;
            }
            else
            {
                Errors = errors;
            }
        }
        public APIResponse(object data)
            :this(data, null)
        {

        }
    }
}
