/*
 * Carries an error reply whose four string fields Newtonsoft maps to the JSON names error,
 * message, error_description and error_uri; a missing field stays null.
 */
using Newtonsoft.Json;

namespace DrataNix.Api.Model
{
    public class ErrorResponse
    {
        [JsonProperty(PropertyName = "error")]
        public string Error { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        [JsonProperty(PropertyName = "error_description")]
        public string ErrorDescription { get; set; }

        [JsonProperty(PropertyName = "error_uri")]
        public string ErrorUri { get; set; }
    }
}
