/*
 * Calls the trip provider of a device signed in as Anna; the constructor signs in on a fresh
 * server before each test. The tests check that loading a range around trips already loaded, or
 * loading the same range again, gives each trip once, and that a long trip's points come back
 * complete and in the server's order.
 */
using System;
using System.Linq;
using DrataNix.Mobile.Core.Providers.Interface;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // TripProvider's loading of an asset's trips in parts and of a trip's points in pages.
  public class TripProviderTests : IDisposable
  {
    readonly TestServer _server = new TestServer();
    readonly Device _device;

    public TripProviderTests()
    {
      _device = new Device(_server).SignIn("anna.driver@northwind.example", "drive-safe-1");
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public void ARangeAroundLoadedTripsIsLoadedAsTheGapsEitherSideAndGivesEachTripOnce()
    {
      var trips = _device.Get<ITripProvider>();
      var end = DateTime.UtcNow;
      var start = end.AddDays(-3);
      var inOneCall = trips.LoadForAsset(1, start, end, true);
      var middle = inOneCall.Single(t => t.TripId == 1001);

      // A window inside trip 1001 gives only that trip; the full range loaded next covers that
      // window and the gaps either side.
      Assert.Equal(new[] { 1001 }, trips.LoadForAsset(1, middle.StartTimeUtc.AddMinutes(1), middle.EndTimeUtc.Value.AddMinutes(-1), true).Select(t => t.TripId));
      var union = trips.LoadForAsset(1, start, end);

      Assert.Equal(new[] { 1000, 1001, 1002, 1003, 1004 }, inOneCall.Select(t => t.TripId).OrderBy(id => id));
      // The overlapping loads give the same trips as the single load, none twice.
      Assert.Equal(inOneCall.Select(t => t.TripId).OrderBy(id => id), union.Select(t => t.TripId).OrderBy(id => id));
    }

    [Fact]
    public void OpeningTheTripsAgainKeepsTheTripInProgressOnce()
    {
      var trips = _device.Get<ITripProvider>();
      var first = trips.LoadForAsset(1, DateTime.UtcNow.AddDays(-7), DateTime.UtcNow).Select(t => t.TripId).OrderBy(id => id).ToList();
      var again = trips.LoadForAsset(1, DateTime.UtcNow.AddDays(-7), DateTime.UtcNow).Select(t => t.TripId).OrderBy(id => id).ToList();

      // 1004 is the trip in progress, and loading again lists it once, not twice.
      Assert.Contains(1004, first);
      Assert.Equal(first, again);
    }

    [Fact]
    public void ALongTripsPointsComeInPagesAllInOrderAndEachOnce()
    {
      var points = _device.Get<ITripProvider>().LoadPoints(1001);

      // Element 2 of each point is compared with the server's point ids, in order.
      var ids = points.Key.Select(p => (long)p[2]).ToArray();
      // 2161 points is more than one page, so the pages are joined with none lost or repeated.
      Assert.Equal(2161, ids.Length);
      Assert.Equal(_server.State.Trips.Single(t => t.TripId == 1001).Points.Select(p => p.Id), ids);
      Assert.False(points.Value);
    }
  }
}
