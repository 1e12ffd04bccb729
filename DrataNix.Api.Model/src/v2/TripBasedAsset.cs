/*
 * Asset variant whose IsTripBased is nullable and omitted from the JSON when null.
 */
using Newtonsoft.Json;

namespace DrataNix.Api.Model.v2
{
    public class TripBasedAsset : Asset
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public new bool? IsTripBased { get; set; }
    }
}
