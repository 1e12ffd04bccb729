/*
 * Token response in JSON form; the JsonProperty names map snake_case keys such as access_token
 * onto the properties.
 */
namespace DrataNix.Api.Model
{
    using Newtonsoft.Json;
    using System;
    public class AuthenticateResponse
    {
        [JsonProperty(PropertyName = "token_type")]
        public string TokenType { get; set; }

        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// The expiry is typed as a string, not a number, so callers have to parse it themselves.
        /// </summary>
        [JsonProperty(PropertyName = "expires_in")]
        public string ExpiresIn { get; set; }

        [JsonProperty(PropertyName = "error_uri")]
        public string ErrorUri { get; set; }
        
        [JsonProperty(PropertyName = "trusted_device_token")]
        public string TrustedDeviceToken { get; set; }

        /// <summary>
        /// These three carry no JsonProperty, so their C# names are the JSON keys.
        /// </summary>
        public bool Has2FaDependency { get; set; }

        public int? Uri { get; set; }

        public string UriMessage { get; set; }
    }
}
