/*
 * Maps a fixed set of recovery mode durations, from 30 minutes to two days, to display labels and
 * second counts. A private list built once from Time's constants pairs each duration with its
 * label and seconds. GetOptionLabels returns the labels in list order, and
 * GetSecondsForRecoveryDuration turns a chosen duration into seconds.
 */
using System.Collections.Generic;
using System.Linq;

namespace DrataNix.Mobile.Common.Utilities
{
  public static class RecoveryMode
  {
    public enum RecoveryModeDuration
    {
      HalfAnHour, // 30 min
      OneHour, // 1 hr
      TwoHours, // 2 hrs
      FourHours, // 4 hrs
      SixHours, // 6 hrs
      TwelveHours, // 12 hrs
      OneDay, // 1 day
      TwoDays // 2 days
    }
    /// <summary>
    /// E.g. SixHours is 3600 * 6 = 21600 seconds and OneDay is 86400. List order matches the enum
    /// order, so label index i corresponds to (RecoveryModeDuration)i.
    /// </summary>
    private static readonly List<RecoveryModeOption> _recoveryModeOptions = new List<RecoveryModeOption>
    {
      new RecoveryModeOption(RecoveryModeDuration.HalfAnHour, "30 minutes", Time.SecondsInHour / 2),
      new RecoveryModeOption(RecoveryModeDuration.OneHour, "1 hour", Time.SecondsInHour),
      new RecoveryModeOption(RecoveryModeDuration.TwoHours, "2 hours", Time.SecondsInHour * 2),
      new RecoveryModeOption(RecoveryModeDuration.FourHours, "4 hours", Time.SecondsInHour * 4),
      new RecoveryModeOption(RecoveryModeDuration.SixHours, "6 hours", Time.SecondsInHour * 6),
      new RecoveryModeOption(RecoveryModeDuration.TwelveHours, "12 hours", Time.SecondsInHour * 12),
      new RecoveryModeOption(RecoveryModeDuration.OneDay, "1 day", Time.SecondsInDay),
      new RecoveryModeOption(RecoveryModeDuration.TwoDays, "2 days", Time.SecondsInDay * 2),
    };
    protected class RecoveryModeOption
    {
      public RecoveryModeDuration DurationOption { get; private set; }
      public uint DurationSeconds { get; private set; }
      public string Label { get; private set; }

      /// <summary>
      /// The startTimeOffset argument is stored as DurationOption, and the int seconds are cast to
      /// uint.
      /// </summary>
      public RecoveryModeOption(RecoveryModeDuration startTimeOffset,
                                string label,
                                int durationSeconds)
      {
        DurationOption = startTimeOffset;
        DurationSeconds = (uint)durationSeconds;
        Label = label;
      }
    }
    public static string[] GetOptionLabels()
    {
      return _recoveryModeOptions.Select(x => x.Label).ToArray();
    }

    /// <summary>
    /// All eight enum members have an entry, so null only comes from a value cast outside the enum.
    /// </summary>
    public static uint? GetSecondsForRecoveryDuration(RecoveryModeDuration durationOption)
    {
      return _recoveryModeOptions.FirstOrDefault(x => x.DurationOption == durationOption)?.DurationSeconds;
    }
  }
}
