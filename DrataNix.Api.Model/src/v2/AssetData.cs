/*
 * Holds one position sample of an asset, with its geofence and accuracy.
 */
using System;
using Newtonsoft.Json;

namespace DrataNix.Api.Model.v2
{
    public class AssetData
    {
        [JsonIgnore]
        public DateTime DateTimeLocal { get; set; }

        /// <summary>
        /// Derived from DateTimeLocal, which is not serialized, so the JSON carries only the time
        /// of day, e.g. 14:05:30, and no date.
        /// </summary>
        public TimeSpan TimeLocal { get { return DateTimeLocal.TimeOfDay; } }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public Int16 SpeedLocalized { get; set; }
        public Int16 Heading { get; set; }
        public bool InTrip { get; set; }
        public String GeoFenceName { get; set; }
        public ushort? PositionAccuracy { get; set; }
    }
}
