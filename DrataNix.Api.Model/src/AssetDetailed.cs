/*
 * Extends Asset with the detail for a single asset: analog and digital input lists, odometer and
 * run time, capability flags and the driver's mobile number. The constructor starts both input
 * lists empty. Inputs merges them into one list, headed by speed and odometer.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class AssetDetailed : Asset
    {
        /// <summary>
        /// Declared again rather than overridden, so this hides Asset.LastLatitude, and code
        /// holding an Asset reference reads the base value; LastLongitude, AssetTypeId and
        /// DepartmentId behave the same way.
        /// </summary>
        public decimal? LastLatitude { get; set; }

        public decimal? LastLongitude { get; set; }

        public List<KeyValuePair<string, string>> AnalogInputs { get; set; }

        public List<KeyValuePair<string, string>> DigitalInputs { get; set; }

        public bool HasMovementAlert { get; set; }

        public bool SupportsRecoveryMode { get; set; }

        public bool SupportsImmobilisation { get; set; }

        public long OdometerMeters { get; set; }

        public int RunSeconds { get; set; }

        public string DriverMobileNumber { get; set; }

        [JsonIgnore]
        public string IgnitionOnVerb { get; set; }

        [JsonIgnore]
        public string IgnitionOffVerb { get; set; }

        [JsonIgnore]
        public byte? TripDigitalId { get; set; }

        [JsonIgnore]
        public short? Altitude { get; set; }

        [JsonIgnore]
        public byte? PositionAccuracy { get; set; }

        [JsonIgnore]
        public string ICCID { get; set; }        

        [JsonIgnore]
        public int AssetTypeId { get; set; }

        /// <summary>
        /// Hides Asset.DepartmentId and changes its type from string to nullable int.
        /// </summary>
        [JsonIgnore]
        public int? DepartmentId { get; set; }

        [JsonIgnore]
        public string Description { get; set; }

        [JsonIgnore]
        public decimal OdometerKm
        {
            get
            {
                if (OdometerMeters == 0)
                    return 0;
                // Converts metres to kilometres rounded to one decimal; for example, 12345 m gives
                // 12.3.
                return Math.Round((decimal)OdometerMeters / 1000M, 1);
            }
        }

        [JsonIgnore]
        public List<KeyValuePair<string, string>> Inputs
        {
            get
            {
                // A new list is built on each read, so changes to the result leave AnalogInputs
                // and DigitalInputs untouched; a null AnalogInputs makes this constructor throw.
                var inputs = new List<KeyValuePair<string, string>>(AnalogInputs);
                inputs.AddRange(DigitalInputs);
                // Speed and odometer go ahead of the analog entries; for example, "42 km/h" then
                // "12.3 km".
                inputs.Insert(0, new KeyValuePair<string, string>("Speed", string.Format("{0} km/h", SpeedKmH)));
                inputs.Insert(1, new KeyValuePair<string, string>("Odometer", string.Format("{0} km", OdometerKm)));
                return inputs;
            }
        }

        public AssetDetailed()
        {
            AnalogInputs = new List<KeyValuePair<string, string>>();
            DigitalInputs = new List<KeyValuePair<string, string>>();
        }
    }
}
