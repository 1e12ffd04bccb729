/*
 * Snapshot of a tagged asset's latest readings: position, digital inputs, temperatures, humidity,
 * analog channels, three-axis acceleration, on-time, sequence number, counter, battery voltage and
 * last connection time. Every reading is nullable, so a value the device did not report stays null
 * instead of reading as zero. AssetId is the only field that cannot be null.
 */
using System;

namespace DrataNix.Api.Model
{
    public class TaggedAssetDetailed
    {
        public int AssetId { get; set; }

        public string Name { get; set; }
        
        public decimal? Latitude { get; set; }

        public decimal? Longitude { get; set; }
        
        public byte? DigitalInputs { get; set; }

        public decimal? Temperature { get; set; }

        public decimal? Temperature1 { get; set; }

        public decimal? Temperature2 { get; set; }

        public decimal? Humidity { get; set; }

        public decimal? Analog1 { get; set; }

        public decimal? Analog2 { get; set; }

        public decimal? AccelerationX { get; set; }

        public decimal? AccelerationY { get; set; }

        public decimal? AccelerationZ { get; set; }

        public int? OnTimeSeconds { get; set; }

        public int? SequenceNumber { get; set; }

        public int? Counter { get; set; }

        public decimal? BatteryVoltage { get; set; }

        public DateTime? LastConnected { get; set; }
    }
}
