/*
 * One raw telemetry record from a device: Unix time, raw position, speed, heading, altitude, an
 * integer of digital inputs and up to twenty analog values. Nearly every field is nullable, so
 * values missing from the JSON stay null. DataId is kept out of JSON entirely.
 */
namespace DrataNix.Api.Model
{
    using Newtonsoft.Json;

    public class DeviceDataRawTelemetryModel
    {
        /// <summary>
        /// Unix timestamp from device in UTC
        /// </summary>
        public int DateTimeUtcRaw { get; set; }

        [JsonIgnore]
        public long DataId { get; set; }

        // Both can be null when gps latches
        public int? LatitudeRaw { get; set; }

        public int? LongitudeRaw { get; set; }

        public short? SpeedKmH { get; set; }

        public short? HeadingDegrees { get; set; }

        public short? Altitude { get; set; }

        public int? DigitalInputs { get; set; }

        #region Analog

        /// <summary>
        /// Analog1 to Analog10 are short and Analog11 to Analog20 are int, so only the later
        /// channels hold values beyond the 16-bit range.
        /// </summary>
        public short? Analog1 { get; set; }

        public short? Analog2 { get; set; }

        public short? Analog3 { get; set; }

        public short? Analog4 { get; set; }

        public short? Analog5 { get; set; }

        public short? Analog6 { get; set; }

        public short? Analog7 { get; set; }

        public short? Analog8 { get; set; }

        public short? Analog9 { get; set; }

        public short? Analog10 { get; set; }

        public int? Analog11 { get; set; }

        public int? Analog12 { get; set; }

        public int? Analog13 { get; set; }

        public int? Analog14 { get; set; }

        public int? Analog15 { get; set; }

        public int? Analog16 { get; set; }

        public int? Analog17 { get; set; }

        public int? Analog18 { get; set; }

        public int? Analog19 { get; set; }

        public int? Analog20 { get; set; }

        #endregion Analog
    }
}
