/*
 * Defines the map markers a trip history is drawn with: a shared base whose properties only
 * subclasses set, and one subclass per marker kind. Each constructor fixes a display priority,
 * title, icon and start or end time. It builds a description from those times in local HH:mm form
 * and fills its history list with entries that reference the marker itself. The coverage module
 * picks among these kinds as it walks the day's trips, replacing earlier markers when trips chain
 * or meet.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Mobile.Ui.Model
{
    /// <summary>
    /// Base for every marker kind; setters are protected, so the values are fixed by subclass
    /// constructors.
    /// </summary>
    public class TripMarkerAnnotation
    {
		/// <summary>
		/// Upper bound of the DisplayPriority scale; the subclasses shown use values 1 to 5.
		/// </summary>
		public static readonly int HighestDisplayPriority = 6;

        public string MapTitle { get; protected set; }
        public string MapDescription { get; protected set; }
        public Coordinate Coordinate { get; protected set; }
        /// <summary>
        /// Set to 4 for start, 3 for end, 2 for start-and-end, 1 for checkpoint and 5 for the
        /// current position.
        /// </summary>
        public int DisplayPriority { get; protected set; }
        public string IconName { get; protected set; }

        /// <summary>
        /// What start and end mean depends on the subclass: a checkpoint stores its arrival as
        /// start and its departure as end.
        /// </summary>
        public DateTime? StartDateTimeUtc { get; protected set; }
        public DateTime? EndDateTimeUtc { get; protected set; }

        /// <summary>
        /// Entries reference their own marker, so a tapped history row can lead back to its map
        /// point.
        /// </summary>
        public List<TripMarkerPointHistoryEntry> TripHistoryListEntries { get; protected set; }
        
        public bool ShouldRenderOnMap { get; protected set; } = true; // Used when a heartbeat annotation overlaps a start/end (+ usually heartbeat) TripAnnotation, so TripAnnotation can be hidden
    }

    public class StartTripMarkerAnnotation : TripMarkerAnnotation
    {
        public StartTripMarkerAnnotation(Coordinate coordinate, DateTime? departureTimeUtc)
        {
			DisplayPriority = 4;
            Coordinate = coordinate;
			MapTitle = "Start";
			MapDescription = departureTimeUtc.HasValue ? $"Departure: {departureTimeUtc.Value.ToLocalTime().ToString("HH:mm")}" : string.Empty;
            IconName = "stationary";
            StartDateTimeUtc = departureTimeUtc;
			TripHistoryListEntries = new List<TripMarkerPointHistoryEntry>
			{
				new TripMarkerPointHistoryEntry()
				{
					Title = "Start of Trip",
					DateTimeUtc = departureTimeUtc.Value,
					AssociatedTripMarkerAnnotation = this
				}
			};
        }
    }

    public class EndTripMarkerAnnotation : TripMarkerAnnotation
    {
        public EndTripMarkerAnnotation(Coordinate coordinate, DateTime? arrivalTimeUtc)
        {
			DisplayPriority = 3;
			Coordinate = coordinate;
			MapTitle = "End";
			MapDescription = arrivalTimeUtc.HasValue ? $"Arrival: {arrivalTimeUtc.Value.ToLocalTime().ToString("HH:mm")}" : string.Empty;
			IconName = "stop";
			EndDateTimeUtc = arrivalTimeUtc;
			TripHistoryListEntries = new List<TripMarkerPointHistoryEntry>
			{
				new TripMarkerPointHistoryEntry()
				{
					Title = "End of Trip",
					DateTimeUtc = arrivalTimeUtc.Value,
					AssociatedTripMarkerAnnotation = this
				}
			};
        }
    }

    /// <summary>
    /// A single marker that the coverage module puts in place of a start and an end marker lying
    /// close together. The description appears only when both times are given.
    /// </summary>
    public class StartAndEndTripMarkerAnnotation : TripMarkerAnnotation
    {
        public StartAndEndTripMarkerAnnotation(Coordinate coordinate, DateTime? departureTimeUtc, DateTime? arrivalTimeUtc)
        {
			DisplayPriority = 2;
			Coordinate = coordinate;
			MapTitle = "Start & End";
			MapDescription = departureTimeUtc.HasValue && arrivalTimeUtc.HasValue ? $"Departure: {departureTimeUtc.Value.ToLocalTime().ToString("HH:mm")}\nArrival: {arrivalTimeUtc.Value.ToLocalTime().ToString("HH:mm")}" : string.Empty;
			IconName = "stationary";
			StartDateTimeUtc = departureTimeUtc;
            EndDateTimeUtc = arrivalTimeUtc;
			TripHistoryListEntries = new List<TripMarkerPointHistoryEntry>
			{
				new TripMarkerPointHistoryEntry()
				{
					Title = "Start of Trip",
					DateTimeUtc = departureTimeUtc.Value,
					AssociatedTripMarkerAnnotation = this
				},
				new TripMarkerPointHistoryEntry()
				{
					Title = "End of Trip",
					DateTimeUtc = arrivalTimeUtc.Value,
					AssociatedTripMarkerAnnotation = this
				}
			};
		}
    }

    /// <summary>
    /// Marks the place where one trip ended and the next began; the parameters are ordered arrival
    /// first, then departure.
    /// </summary>
    public class CheckpointTripMarkerAnnotation : TripMarkerAnnotation
    {
        public CheckpointTripMarkerAnnotation(Coordinate coordinate, DateTime? arrivalTimeUtc, DateTime? departureTimeUtc)
        {
			DisplayPriority = 1;
			Coordinate = coordinate;
			MapTitle = "Stop";
			MapDescription = arrivalTimeUtc.HasValue && departureTimeUtc.HasValue ? $"Arrival: {arrivalTimeUtc.Value.ToLocalTime().ToString("HH:mm")}\nDeparture: {departureTimeUtc.Value.ToLocalTime().ToString("HH:mm")}" : string.Empty;
			IconName = "checkpoint";
			StartDateTimeUtc = arrivalTimeUtc;
            EndDateTimeUtc = departureTimeUtc;
			TripHistoryListEntries = new List<TripMarkerPointHistoryEntry>
			{
				new TripMarkerPointHistoryEntry()
				{
					// Lists the arrival as the previous trip's end before the departure as the
					// next trip's start, keeping the entries in time order.
					Title = "End of Trip",
					DateTimeUtc = arrivalTimeUtc.Value,
					AssociatedTripMarkerAnnotation = this
				},
				new TripMarkerPointHistoryEntry()
				{
					Title = "Start of Trip",
					DateTimeUtc = departureTimeUtc.Value,
					AssociatedTripMarkerAnnotation = this
				}
			};
		}
    }
}
