/*
 * Pairs an optional asset id with coordinates; a null id is left out of the JSON.
 */
using Newtonsoft.Json;

namespace DrataNix.Api.Model.v2
{
    public class AssetLocation
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? Id { get; set; }

        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
    }
}
