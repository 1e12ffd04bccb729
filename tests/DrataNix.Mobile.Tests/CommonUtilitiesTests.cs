/*
 * Unit tests for pure helpers of the common library: compass bearings between coordinates,
 * conversion of the DME second count to UTC, the seconds behind immobilisation and recovery
 * options, and mile conversions. They also cover the static pending-notification store, whose
 * shared state the test clears before and after use.
 */
using System;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  public class CommonUtilitiesTests
  {
    /// <summary>
    /// Each row goes from the origin along one axis, so north, east, south and west give 0, 90, 180
    /// and 270. The 6 is the number of decimal places compared, which allows for trigonometric
    /// rounding.
    /// </summary>
    [Theory]
    [InlineData(10, 0, 0)]
    [InlineData(0, 10, 90)]
    [InlineData(-10, 0, 180)]
    [InlineData(0, -10, 270)]
    public void AngleToGivesTheCompassBearingOfTheTarget(double targetLatitude, double targetLongitude, double expected)
    {
      var bearing = new Coordinates(0, 0).AngleTo(new Coordinates(targetLatitude, targetLongitude));

      Assert.Equal(expected, bearing, 6);
    }

    [Fact]
    public void AngleToTakesTheShortWayAcrossTheDateLine()
    {
      // Going from longitude 179 to -179 is two degrees eastward across the date line. A plain
      // difference of -358 would point west (270), so the expected 90 shows the wrap is handled.
      var bearing = new Coordinates(0, 179).AngleTo(new Coordinates(0, -179));

      Assert.Equal(90, bearing, 6);
    }

    [Fact]
    public void DmeSecondsCountFromTheStartOf2013Utc()
    {
      // A day of seconds plus an hour of seconds must land one day and one hour past the epoch,
      // which pins both the epoch and the UTC kind.
      Assert.Equal(new DateTime(2013, 1, 2, 1, 0, 0, DateTimeKind.Utc), Time.GetUtcDateTimeFromDmeSeconds(Time.SecondsInDay + Time.SecondsInHour));
    }

    [Fact]
    public void ImmobilisationAndRecoveryOptionsGiveTheirSeconds()
    {
      // Half an hour is 30 × 60 = 1800 seconds, and two days is 2 × 86400 = 172800.
      Assert.Equal(1800u, ImmobilisationScheduled.GetSecondsToScheduledStart(ImmobilisationScheduled.ScheduledStartTimeOffset.HalfAnHour));
      Assert.Equal(172800u, ImmobilisationScheduled.GetSecondsToScheduledStart(ImmobilisationScheduled.ScheduledStartTimeOffset.TwoDays));
      Assert.Equal(8, ImmobilisationScheduled.GetOptionLabels().Length);

      // Labels map back to options by their exact text: "15 minutes" gives 900 seconds. A label
      // outside the list, such as "3 weeks", gives null rather than throwing.
      var offset = ImmobilisationAdvanced.GetScheduledAdvancedTimeOffsetFromLabel("15 minutes");
      Assert.Equal(ImmobilisationAdvanced.AdvancedTimeOffset.FifteenMinutes, offset);
      Assert.Equal(900u, ImmobilisationAdvanced.GetSecondsToStartOrEnd(offset.Value));
      Assert.Null(ImmobilisationAdvanced.GetScheduledAdvancedTimeOffsetFromLabel("3 weeks"));

      // Four hours is 4 × 3600 = 14400. The label list is read by index, so index 6 fixes the
      // position of the one-day option.
      Assert.Equal(14400u, RecoveryMode.GetSecondsForRecoveryDuration(RecoveryMode.RecoveryModeDuration.FourHours));
      Assert.Equal("1 day", RecoveryMode.GetOptionLabels()[6]);
    }

    [Fact]
    public void UnitOfLengthConvertsFromMiles()
    {
      // One mile is 1.609344 km, so 10 miles give 16.09344 km and 1 mile gives 1609.344 m.
      Assert.Equal(16.09344, UnitOfLength.Kilometers.ConvertFromMiles(10), 6);
      Assert.Equal(1609.344, UnitOfLength.Meters.ConvertFromMiles(1), 6);
    }

    [Fact]
    public void NotificationManagerKeepsPendingNotificationsByType()
    {
      // The manager is static, so without this, notifications left pending by another test in the
      // same process would leak in.
      NotificationManager.ClearAllPendingNotifications();
      var dispatch = new Notification { Id = 1, TypeId = (int)PushNotificationTypes.DestinationDispatchRequest };
      var cancellation = new Notification { Id = 2, TypeId = (int)PushNotificationTypes.DestinationDispatchCancellation };
      NotificationManager.SetPendingNotification(dispatch);
      NotificationManager.SetPendingNotification(cancellation);
      // A third notification with a raw type id is stored as well. The later assertions show that
      // the cancellation, not this one, is what comes back once the request is cleared.
      NotificationManager.SetPendingNotification(new Notification { Id = 3, TypeId = 64 });

      Assert.Same(dispatch, NotificationManager.GetPendingNotificationByType(PushNotificationTypes.DestinationDispatchRequest));
      // While the request is pending, the any-query answers with a pair whose key is the request's
      // type.
      Assert.Equal(PushNotificationTypes.DestinationDispatchRequest, NotificationManager.GetAnyPendingNotification().Value.Key);

      NotificationManager.ClearPendingNotification(dispatch);
      Assert.Same(cancellation, NotificationManager.GetAnyPendingNotification().Value.Value);

      NotificationManager.ClearAllPendingNotifications();
      // With nothing pending, the query returns null rather than an empty pair.
      Assert.Null(NotificationManager.GetAnyPendingNotification());
    }
  }
}
