/*
 * Maps a fixed set of time offsets, from one minute to two days, to display labels and second
 * counts for advanced immobilisation. A private list built once from Time's constants pairs each
 * offset with its label and seconds. Callers show the labels, turn a chosen label back into its
 * offset, then turn that offset into seconds.
 */
using System.Collections.Generic;
using System.Linq;

namespace DrataNix.Mobile.Common.Utilities
{
  public static class ImmobilisationAdvanced
  {
    public enum AdvancedTimeOffset
    {
      OneMinute,
      FiveMinutes,
      FifteenMinutes,
      HalfAnHour,
      OneHour,
      TwoHours,
      FourHours,
      SixHours,
      TwelveHours,
      OneDay,
      TwoDays
    }
    /// <summary>
    /// Seconds derive from Time.SecondsInHour (3600) and SecondsInDay (86400), e.g. 3600 / 12 = 300
    /// for five minutes and 86400 * 2 = 172800 for two days. List order matches the enum order, so
    /// label index i corresponds to (AdvancedTimeOffset)i.
    /// </summary>
    private static readonly List<AdvancedImmobilisationOption> _advancedImmobilisationOptions = new List<AdvancedImmobilisationOption>
    {
      new AdvancedImmobilisationOption(AdvancedTimeOffset.OneMinute,"1 minute", Time.SecondsInHour / 60),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.FiveMinutes,"5 minutes", Time.SecondsInHour / 12),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.FifteenMinutes,"15 minutes", Time.SecondsInHour / 4),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.HalfAnHour, "30 minutes", Time.SecondsInHour / 2),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.OneHour, "1 hour", Time.SecondsInHour),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.TwoHours, "2 hours", Time.SecondsInHour * 2),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.FourHours, "4 hours", Time.SecondsInHour * 4),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.SixHours, "6 hours", Time.SecondsInHour * 6),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.TwelveHours, "12 hours", Time.SecondsInHour * 12),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.OneDay, "1 day", Time.SecondsInDay),
      new AdvancedImmobilisationOption(AdvancedTimeOffset.TwoDays, "2 days", Time.SecondsInDay * 2),
    };

    /// <summary>
    /// Seconds are stored as uint after a cast from int; every value in the list is positive.
    /// </summary>
    protected class AdvancedImmobilisationOption
    {
      public AdvancedTimeOffset timeOffset { get; private set; }
      public uint SecondsToStartOrEnd { get; private set; }
      public string Label { get; private set; }

      public AdvancedImmobilisationOption(AdvancedTimeOffset timeOffset,
                                          string label,
                                          int secondsToStartOrEnd)
      {
        this.timeOffset = timeOffset;
        this.SecondsToStartOrEnd = (uint)secondsToStartOrEnd;
        this.Label = label;
      }
    }
    /// <summary>
    /// Builds a new array on each call, in list order with "1 minute" first.
    /// </summary>
    public static string[] GetOptionLabels()
    {
      return _advancedImmobilisationOptions.Select(x => x.Label).ToArray();
    }

    /// <summary>
    /// Matching is exact and case-sensitive; an unknown label gives null, and a null label throws
    /// because Equals is called on it.
    /// </summary>
    public static AdvancedTimeOffset? GetScheduledAdvancedTimeOffsetFromLabel(string timeLabel)
    {
      return _advancedImmobilisationOptions.FirstOrDefault(x => timeLabel.Equals(x.Label))?.timeOffset;
    }

    /// <summary>
    /// All eleven enum members have an entry, so null only comes from a value cast outside the
    /// enum.
    /// </summary>
    public static uint? GetSecondsToStartOrEnd(AdvancedTimeOffset advancedTimeOffset)
    {
      return _advancedImmobilisationOptions.FirstOrDefault(x => x.timeOffset == advancedTimeOffset)?.SecondsToStartOrEnd;
    }
  }
}
