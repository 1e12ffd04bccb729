/*
 * One trip of one asset. It covers start and end times and positions, geofences and location text,
 * duration, distance, stop and idle time, and odometer, run seconds and data ids. It also holds
 * the driver, project and trip type with their display names, the rates, approval and export
 * batches, and speeding and harsh-event counts. The end time and most measures are nullable, so a
 * trip can be held before they are known.
 */
using System;

namespace DrataNix.Api.Model.v3
{
    public class Trip
    {
        public int AssetId { get; set; }
        public int TripId { get; set; }
        public int? DriverId { get; set; }
        public string DriverName { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        public DateTime StartTimeUtc { get; set; }
        public DateTime? EndTimeUtc { get; set; }
        public int? StartLatitude { get; set; }
        public int? StartLongitude { get; set; }
        public int? EndLatitude { get; set; }
        public int? EndLongitude { get; set; }
        public int? DurationSeconds { get; set; }
        public int? DistanceMeters { get; set; }
        public int? StopTimeSeconds { get; set; }
        public int? IdleTimeSeconds { get; set; }
        public Int64 StartOdometerReadingMeters { get; set; }
        public Int32 StartRunSeconds { get; set; }
        public Int64 StartDataId { get; set; }
        public Int64 EndDataId { get; set; }
        public int? TripTypeId { get; set; }
        public string TripTypeName { get; set; }
        public int MilliRatePerHour { get; set; }
        public int MilliRatePerKM { get; set; }
        public int? StartGeoFenceId { get; set; }
        public bool? StartGeoFenceAutoCreated { get; set; }
        public string StartLocation { get; set; }
        public int? EndGeoFenceId { get; set; }
        public bool? EndGeoFenceAutoCreated { get; set; }
        public string EndLocation { get; set; }
        public string Comment { get; set; }
        public bool IgnitionOn { get; set; }
        /// <summary>
        /// The setter is internal, so only code in this assembly can assign Points, while any
        /// caller can read it.
        /// </summary>
        public double[][] Points { get; internal set; }
        public int? ApprovedBatchId { get; set; }
        public int? ExportedBatchId { get; set; }
        public bool IsBusiness { get; set; }
        /// <summary>
        /// The Int16 and byte widths cap the values: MaxSpeedKmH, EventIndicator and the short
        /// counts at 32767, and MaxOverSpeedLimitKmH at 255.
        /// </summary>
        public Int16 MaxSpeedKmH { get; set; }
        public Int16 EventIndicator { get; set; }
        public int? HarshCorneringCount { get; set; }
        public int? HarshAccelerationCount { get; set; }
        public int? HarshBrakingCount { get; set; }
        public Int16? RecordCount { get; set; }
        public Int16? UnknownSpeedLimitCount { get; set; }
        public byte? MaxOverSpeedLimitKmH { get; set; }
        public Int16? SpeedingCount { get; set; }
        public int? B1SpeedingSeconds { get; set; }
        public int? B2SpeedingSeconds { get; set; }
        public int? B3SpeedingSeconds { get; set; }
    }
}
