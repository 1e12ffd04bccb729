/*
 * Describes how one analog channel is presented: a unit, an optional conversion factor and offset,
 * an analog type, decimal places and optional minimum and maximum. Every setting is nullable, so
 * an unset value stays null.
 */
namespace DrataNix.Api.Model
{
    public class AssetAnalogMap
    {
        public string Unit { get; set; }
        public double? ConversionFactor { get; set; }
        public double? ConversionOffset { get; set; }
        public AssetAnalogMapTypeEnum? AnalogTypeId { get; set; }
        public byte? Decimals { get; set; }
        public int? Minimum { get; set; }
        public int? Maximum { get; set; }

        public enum AssetAnalogMapTypeEnum : byte
        {
            General = 1,
            TemperatureC = 2,
            TemperatureF = 3,
            TemperatureK = 4,
            SignalStrengthGSM = 5,
            Percentage = 6,
            LocationEngineSource = 7
        }
    }
}
