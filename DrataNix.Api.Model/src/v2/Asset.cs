/*
 * Describes an asset's identity, live state (speed, heading, trip, battery, position) and device
 * for v2 output. TripBasedAsset, NonTripBasedAsset and AssetDetailed derive from it and hide some
 * of these properties with their own.
 */
using System;
using Newtonsoft.Json;

namespace DrataNix.Api.Model.v2
{
    public class Asset
    {
        public int Id { get; set; }
        public int AssetTypeId { get; set; }
        public int? DepartmentId { get; set; }
        public int? ProjectId { get; set; }
        public String Name { get; set; }
        public String Code { get; set; }
        /// <summary>
        /// Left out of the JSON when null rather than written as null. Custom1 to Custom3 below
        /// work the same way.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String StatusHumanized { get; set; }
        public Int16 SpeedLocalized { get; set; }
        public bool? InTrip { get; set; }
        public Byte BatteryLevelStatus { get; set; }
        public bool IsTripBased { get; set; }
        public Int16 Heading { get; set; }
        public DateTime? LastConnectedUtc { get; set; }
        public int DeviceTypeId { get; set; }
        public int? AllocatedDriverId { get; set; }
        public decimal? LastLatitude { get; set; }
        public decimal? LastLongitude { get; set; }
        public bool IsEnabled { get; set; }
        public String DeviceSerial { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String Custom1 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String Custom2 { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public String Custom3 { get; set; }

        /// <summary>
        /// AssetDetailed redeclares these two flags, so a value set through an Asset reference is
        /// stored apart from the one read through an AssetDetailed reference.
        /// </summary>
        public bool InOrEnteringRecoveryMode { get; set; }
        public bool ImmobilisedOrAboutToBeImmobilised { get; set; }
    }
}
