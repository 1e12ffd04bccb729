/*
 * Asset variant whose trip fields are nullable and dropped from the JSON when null, e.g. an unset
 * IsTripBased.
 */
using Newtonsoft.Json;

namespace DrataNix.Api.Model.v2
{
    public class NonTripBasedAsset : Asset
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public new bool? InTrip { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public new bool? IsTripBased { get; set; }
    }
}
