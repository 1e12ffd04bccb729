/*
 * Builds a map marker for a single heartbeat point: a fixed title and icon, an optional local-time
 * description, and one history entry that points back to the marker.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Mobile.Ui.Model
{
    public class HeartbeatTripMarkerAnnotation : TripMarkerAnnotation
    {
        public HeartbeatTripMarkerAnnotation(Coordinate coordinate, DateTime? timeUtc, bool shouldRenderOnMap)
        {
            DisplayPriority = 0;

            Coordinate = coordinate;
            MapTitle = "Heartbeat";
            // A UTC time of 14:05 on a device two hours ahead shows as "Time: 16:05". A null time
            // leaves the description empty.
            MapDescription = timeUtc.HasValue ? $"Time: {timeUtc.Value.ToLocalTime().ToString("HH:mm")}" : string.Empty;
            IconName = "stop";
            EndDateTimeUtc = timeUtc;
            ShouldRenderOnMap = shouldRenderOnMap;
            TripHistoryListEntries = new List<TripMarkerPointHistoryEntry> { new TripMarkerPointHistoryEntry() {Title = "Heartbeat", DateTimeUtc = timeUtc.Value, AssociatedTripMarkerAnnotation = this} };
        }
    }
}
