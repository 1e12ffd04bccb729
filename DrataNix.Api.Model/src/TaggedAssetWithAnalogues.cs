/*
 * Adds nullable raw integer temperature and humidity values to the basic tagged asset.
 */
namespace DrataNix.Api.Model
{
    public class TaggedAssetWithAnalogues : TaggedAsset
    {
        public int? TemperatureRaw { get; set; }
        public int? HumidityRaw { get; set; }
    }
}
