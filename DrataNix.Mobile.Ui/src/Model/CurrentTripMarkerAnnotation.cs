/*
 * Builds the marker for an asset's current position, showing the given time in local HH:mm form
 * and carrying one history entry that points back at this marker. A tapped history row can use
 * that entry to find its map point.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Mobile.Ui.Model
{
    public class CurrentTripMarkerAnnotation : TripMarkerAnnotation
    {
        public CurrentTripMarkerAnnotation(string iconName, Coordinate coordinate, DateTime? currentTimeUtc)
        {
			DisplayPriority = 5;
            Coordinate = coordinate;
			MapTitle = "Current Position";
			MapDescription = currentTimeUtc.HasValue ? $"Time: {currentTimeUtc.Value.ToLocalTime().ToString("HH:mm")}" : string.Empty;
            IconName = iconName;
            EndDateTimeUtc = currentTimeUtc;
			TripHistoryListEntries = new List<TripMarkerPointHistoryEntry>
			{
				new TripMarkerPointHistoryEntry()
				{
					Title = "Last Position",
					DateTimeUtc = currentTimeUtc.Value,
					AssociatedTripMarkerAnnotation = this
				}
			};
        }
    }
}
