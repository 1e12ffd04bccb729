/*
 * Describes one end of a trip, with its local time, coordinates, geofence and stop time in
 * seconds.
 */
using System;
using Newtonsoft.Json;

namespace DrataNix.Api.Model.v2
{
    public class TripEndPoint
    {
        [JsonIgnore]
        public DateTime DateTimeLocal { get; set; }

        public int TripId { get; set; }
        /// <summary>
        /// Only the time of day reaches the JSON; the date part of DateTimeLocal is ignored.
        /// </summary>
        public TimeSpan TimeLocal { get { return DateTimeLocal.TimeOfDay; } }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public String GeoFenceName { get; set; }
        public int StopTimeSeconds { get; set; }
    }
}
