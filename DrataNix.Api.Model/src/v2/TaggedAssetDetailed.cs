/*
 * Extends the base tagged-asset model with the last tag-log reason, tag type, serial in binary and
 * text form, and last gateway and geofence. It also holds radio readings, from which a readable
 * transmit power and a distance estimate are derived.
 */
using DrataNix.Api.Model;
using System;

namespace DrataNix.Api.Model.v2
{
    public class TaggedAssetDetailed : DrataNix.Api.Model.TaggedAssetDetailed
    {
        public int? LastDateTimeUtcSeconds { get; set; }
        public byte? LastTagLogReason { get; set; }
        public string LastTagLogReasonName { get; set; }
        public byte TagTypeId { get; set; }
        public string TagTypeName { get; set; }
        public Byte[] TagSerialBinary { get; set; }
        public string TagSerialString { get; set; }
        public string TaggedAssetStatusHumanized { get; set; }
        public String LastGWName { get; set; }
        public int? LastGatewayId { get; set; }
        public int? LastGwLatitude { get; set; }
        public int? LastGwLongitude { get; set; }
        public sbyte? LastTXPower { get; set; }
        public float? LastTXPowerReadable
        {
            get
            {
                if (LastTXPower == null)
                    return null;
                // Divides the stored value by 10, e.g. 40 gives 4.0; a null value stays null.
                return LastTXPower.Value / 10f;
            }
        }

        public sbyte? LastRSSI { get; set; }

        public int? TagDistanceEstimateMeters
        {
            get
            {
                // Distance(Meters) = 10 ^ ((TX Power(dBm) - RSSI(dBm) - 63) / 2 / 10)
                if ((LastTXPower != null) && (LastRSSI != null))
                {
                    // With LastTXPower 40 (readable 4.0) and LastRSSI -79: (4 + 79 - 63) / 2 / 10
                    // = 1, and 10^1 gives 10 meters. The int cast drops fractions, and a null in
                    // either input yields null.
                    var intermediate = (double)(LastTXPowerReadable - LastRSSI - 63) / 2 / 10;
                    return (int)Math.Pow(10, intermediate);
                }

                return null;
            }
        }
        public Boolean? GeoFenceIsAutoCreated { get; set; }
        public string LastGeoFenceName { get; set; }
    }
}
