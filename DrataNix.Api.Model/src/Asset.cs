/*
 * Holds a tracked asset's live state for JSON exchange through Newtonsoft.Json, including
 * identity, speed, trip state, battery, last position and allocated driver. Properties marked
 * JsonIgnore are left out of JSON in both directions. They carry detail kept off the wire, such as
 * device serials, organisation, department, project and custom fields. IconName derives an icon
 * key from the trip state, speed and heading.
 */
using Newtonsoft.Json;
using System;

namespace DrataNix.Api.Model
{
    public class Asset
    {
        public int Id { get; set; }
        public int AssetTypeId { get; set; }

        public string Name { get; set; }

        public string Code { get; set; }

        public string StatusHumanized { get; set; }

        public short SpeedKmH { get; set; }

        public bool InTrip { get; set; }

        public byte BatteryLevelStatus { get; set; }

        public DateTime? LastConnectedUtc { get; set; }

        public int? AllocatedDriverId { get; set; }

        public decimal? LastLatitude { get; set; }

        public decimal? LastLongitude { get; set; }

        public bool IsEnabled { get; set; }

        public short Heading { get; set; }

        [JsonIgnoreAttribute]
        public bool IsTripBased { get; set; }

        [JsonIgnore]
        public uint ConvertedSerial { get; set; }

        [JsonIgnore]
        public string DeviceSerial { get; set; }

        [JsonIgnore]
        public int DeviceTypeId { get; set; }

        [JsonIgnore]
        public int OrganisationId { get; set; }

        [JsonIgnore]
        public string DepartmentId { get; set; }

        [JsonIgnore]
        public string ProjectId { get; set; }

        /// <summary>
        /// Computed on every read. InTrip with SpeedKmH 0 gives "stationary". InTrip with speed 45
        /// and Heading 270 gives "270". When InTrip is false, or the speed is negative, the result
        /// is "stop".
        /// </summary>
        [JsonIgnore]
        public string IconName
        {
            get
            {
                if (InTrip && SpeedKmH == 0) // Stopped
                    return "stationary";
                else if (InTrip && SpeedKmH > 0) // Moving
                    return Heading.ToString();
                return "stop";
            }
        }

        [JsonIgnore]
        public string Custom1 { get; set; }

        [JsonIgnore]
        public string Custom2 { get; set; }

        [JsonIgnore]
        public string Custom3 { get; set; }

        [JsonIgnore]
        public bool InOrEnteringRecoveryMode { get; set; }

        [JsonIgnore]
        public bool ImmobilisedOrAboutToBeImmobilised { get; set; }        
    }
}
