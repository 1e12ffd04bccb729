/*
 * Basic tagged asset holding an id, a name and a decimal latitude and longitude.
 */
namespace DrataNix.Api.Model
{
    // Replaced by TaggedAssetSlim, final release
    public class TaggedAsset
    {
        public int AssetId { get; set; }

        public string Name { get; set; }

        public decimal Longitude { get; set; }

        public decimal Latitude { get; set; }
    }
}
