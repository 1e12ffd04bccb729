/*
 * Organisation record in which only Id and Name reach JSON; Newtonsoft neither writes nor reads
 * the [JsonIgnore] fields.
 */
using Newtonsoft.Json;

namespace DrataNix.Api.Model
{
    public class Organisation
    {
        public int Id { get; set; }

        public string Name { get; set; }

        [JsonIgnore]
        public int OrganisationTypeId { get; set; }

        [JsonIgnore]
        public bool AllAssets { get; set; }

        [JsonIgnore]
        public int NoAssets { get; set; }

        [JsonIgnore]
        public byte AssetAccessTypeId { get; set; }
    }
}
