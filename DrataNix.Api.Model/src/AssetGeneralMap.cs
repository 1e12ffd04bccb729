/*
 * Same shape as AssetAnalogMap, for general channels: unit, nullable conversion factor and offset,
 * a type from its own enum whose names and values match the analog one, decimals and bounds.
 */
namespace DrataNix.Api.Model
{
    public class AssetGeneralMap
    {
        public enum AssetGeneralMapTypeEnum : byte
        {
            General = 1,
            TemperatureC = 2,
            TemperatureF = 3,
            TemperatureK = 4,
            SignalStrengthGSM = 5,
            Percentage = 6,
            LocationEngineSource = 7
        }

        public string Unit { get; set; }
        public double? ConversionFactor { get; set; }
        public double? ConversionOffset { get; set; }
        public AssetGeneralMapTypeEnum? GeneralTypeId { get; set; }
        public byte? Decimals { get; set; }
        public int? Minimum { get; set; }
        public int? Maximum { get; set; }
    }
}
