/*
 * Error body with snake_case JSON keys; the status code is an enum, which Json.NET writes as a
 * number unless a string converter is set.
 */
using System.Net;
using Newtonsoft.Json;

namespace DrataNix.Api.Model
{
    public class CustomOwinErrorResponseModel
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }

        [JsonProperty("error_code")]
        public HttpStatusCode HttpStatusCode { get; set; }
    }    
}
