/*
 * Holds a fixed, ordered list of delay choices for scheduling an immobilisation, each pairing an
 * enum value, a display label and a delay in seconds. Callers show the labels from GetOptionLabels
 * and turn a chosen enum value into its delay with GetSecondsToScheduledStart; both read the same
 * static list.
 */
using System.Collections.Generic;
using System.Linq;

namespace DrataNix.Mobile.Common.Utilities
{
    public static class ImmobilisationScheduled
    {
        /// <summary>
        /// Entries follow the enum's declaration order, so a label's index in GetOptionLabels
        /// equals its enum member's underlying value; reordering or inserting entries breaks that
        /// match.
        /// </summary>
        private static readonly List<ScheduledImmobilisationOption> _scheduledImmobilisationOptions = new List<ScheduledImmobilisationOption>
        {
            new ScheduledImmobilisationOption(ScheduledStartTimeOffset.HalfAnHour, "30 minutes", Time.SecondsInHour/2),
            new ScheduledImmobilisationOption(ScheduledStartTimeOffset.OneHour, "1 hour", Time.SecondsInHour),
            new ScheduledImmobilisationOption(ScheduledStartTimeOffset.TwoHours, "2 hours", Time.SecondsInHour*2),

            new ScheduledImmobilisationOption(ScheduledStartTimeOffset.FourHours, "4 hours", Time.SecondsInHour*4),
            new ScheduledImmobilisationOption(ScheduledStartTimeOffset.SixHours, "6 hours", Time.SecondsInHour*6),
            new ScheduledImmobilisationOption(ScheduledStartTimeOffset.TwelveHours, "12 hours", Time.SecondsInHour*12),
            new ScheduledImmobilisationOption(ScheduledStartTimeOffset.OneDay, "1 day", Time.SecondsInDay),
            new ScheduledImmobilisationOption(ScheduledStartTimeOffset.TwoDays, "2 days", Time.SecondsInDay*2)
        };

        /// <summary>
        /// Members take the implicit values 0 to 7.
        /// </summary>
        public enum ScheduledStartTimeOffset
        {
            HalfAnHour,
            OneHour, 
            TwoHours,
            FourHours,
            SixHours,
            TwelveHours,
            OneDay,
            TwoDays
        }

        protected class ScheduledImmobilisationOption
        {
            public ScheduledStartTimeOffset StartTimeOffset { get; private set;}
            public uint SecondsToScheduledStart { get; private set; }
            public string Label { get; private set; }

            public ScheduledImmobilisationOption(ScheduledStartTimeOffset startTimeOffset, string label, int secondsToScheduledStart)
            {
                StartTimeOffset = startTimeOffset;
                SecondsToScheduledStart = (uint) secondsToScheduledStart;
                Label = label;
            }
        }

        /// <summary>
        /// Builds a new array on each call, in list order.
        /// </summary>
        public static string[] GetOptionLabels() =>
            _scheduledImmobilisationOptions.Select(x => x.Label).ToArray();

        /// <summary>
        /// Linear search: the first matching entry wins, and null comes back when no entry matches,
        /// such as an integer outside 0–7 cast to the enum.
        /// </summary>
        public static uint? GetSecondsToScheduledStart(ScheduledStartTimeOffset scheduledStartTimeOffset) => 
            _scheduledImmobilisationOptions.FirstOrDefault(x => x.StartTimeOffset == scheduledStartTimeOffset)?.SecondsToScheduledStart;
    }
}
