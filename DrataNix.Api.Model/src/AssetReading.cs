/*
 * For one asset at a UTC time, records an optional odometer in metres, run time in seconds and the
 * creating user.
 */
using Newtonsoft.Json;
using System;

namespace DrataNix.Api.Model
{
    public class AssetReading
    {
        public int AssetId { get; set; }
        public DateTime TimeUtc { get; set; }
        public long? OdometerReadingMeters { get; set; }
        public int? RunHourReadingSeconds { get; set; }
        public int? CreatedUserId { get; set; }
    }        
}
