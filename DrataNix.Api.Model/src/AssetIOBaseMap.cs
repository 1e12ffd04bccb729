/*
 * Ties a byte channel Id and a name to optional analog, digital and general presentation maps.
 */
namespace DrataNix.Api.Model
{
    public class AssetIOBaseMap
    {
        public byte Id { get; set; }
        public string Name { get; set; }
        public AssetAnalogMap AnalogMap { get; set; }
        public AssetDigitalMap DigitalMap { get; set; }
        public AssetGeneralMap GeneralMap { get; set; }
    }
}
