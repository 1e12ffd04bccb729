/*
 * Provides time constants and converts second counts measured from a fixed UTC base date into UTC
 * or local DateTime values.
 */
using System;

namespace DrataNix.Mobile.Common.Utilities
{
  public static class Time
  {
    public static int SecondsInHour = 3600;
    public static int HoursInDay = 24;
    /// <summary>
    /// Static initializers run in text order, so this must stay below the two fields it multiplies
    /// or it would read them as 0.
    /// </summary>
    public static int SecondsInDay = HoursInDay * SecondsInHour;
    /// <summary>
    /// Fixed once, when the class first initialises, from the UTC month current then, e.g. a 30-day
    /// month gives 720.
    /// </summary>
    public static int HoursInMonth = DateTime.DaysInMonth(DateTime.UtcNow.Year, DateTime.UtcNow.Month) * HoursInDay;
    public static DateTime GetUtcDateTimeFromDmeSeconds(int dmeSeconds)
    {
      var dmeBaseDate = new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      return dmeBaseDate.AddSeconds(dmeSeconds);
    }

    public static DateTime GetLocalDateTimeFromDmeSeconds(int dmeSeconds)
    {
      // Converts from UTC using the device's current time zone.
      return GetUtcDateTimeFromDmeSeconds(dmeSeconds).ToLocalTime();
    }
  }
}
