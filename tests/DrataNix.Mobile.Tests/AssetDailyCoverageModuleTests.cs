/*
 * Tests AssetDailyCoverageModule's marker placement for one day of points without running the app.
 * The shared and platform UI are DispatchProxy fakes, and the module's output sinks are plain
 * lists. The fake ISharedUi calls the module's callbacks synchronously, so every result is in the
 * lists before LoadAssetCoverageData returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Ui;
using DrataNix.Mobile.Ui.Model;
using DrataNix.Mobile.Ui.Modules;
using Xunit;
using Trip = DrataNix.Api.Model.v3.Trip;

namespace DrataNix.Mobile.Tests
{
  public class AssetDailyCoverageModuleTests
  {
    // Answers every call with nothing; the handler sees each call's name and arguments.
    public class Fake : DispatchProxy
    {
      /// <summary>
      /// Receives the called method's name and arguments; when it is null, calls are simply
      /// ignored.
      /// </summary>
      public Action<string, object[]> Handler;

      protected override object Invoke(MethodInfo targetMethod, object[] args)
      {
        Handler?.Invoke(targetMethod.Name, args);
        return null;
      }

      public static T Of<T>(Action<string, object[]> handler)
      {
        var fake = DispatchProxy.Create<T, Fake>();
        ((Fake)(object)fake).Handler = handler;
        return fake;
      }
    }

    /// <summary>
    /// One point in the module's input shape: data id, latitude, longitude, and the ticks of 1
    /// March 2024 at 08:minute.
    /// </summary>
    static double[] Point(long dataId, double latitude, double longitude, int minute)
    {
      return new double[] { dataId, latitude, longitude, new DateTime(2024, 3, 1, 8, minute, 0).Ticks };
    }

    // Loads a day of points with no trips, the way the daily coverage screen does, and returns what reaches the map.
    static List<HeartbeatTripMarkerAnnotation> LoadDay(double[][] points, List<Coordinate> mapCoordinates)
    {
      var sharedUi = Fake.Of<ISharedUi>((name, args) =>
      {
        // Returns the day's points through the callback in argument 6, paired with false, and an
        // empty trip list through argument 7 of LoadAssetTrips.
        if (name == nameof(ISharedUi.LoadAssetDailyCoveragePoints))
          ((Action<KeyValuePair<double[][], bool>>)args[6])(new KeyValuePair<double[][], bool>(points, false));
        else if (name == nameof(ISharedUi.LoadAssetTrips))
          ((Action<List<Trip>>)args[7])(new List<Trip>());
      });
      var annotations = new List<TripMarkerAnnotation>();

      // The module gets only the asset, the two fakes and the two AddRange sinks; any error it
      // reports is rethrown, so the test fails.
      var module = new AssetDailyCoverageModule(null, new Asset(new Api.Model.v2.Asset { Id = 7, InTrip = false }), sharedUi, Fake.Of<IPlatformUi>(null),
        null, null, null, null, annotations.AddRange, mapCoordinates.AddRange, null, null, null, ex => throw ex);
      module.LoadAssetCoverageData(new DateTime(2024, 3, 1), false);

      return annotations.OfType<HeartbeatTripMarkerAnnotation>().ToList();
    }

    [Fact]
    public void PointsCloseTogetherGiveOneMarkerEachAndOnlyTheFirstIsDrawn()
    {
      // Three points 0.0001° of latitude apart, about 11 m: each still gets a marker, but only one
      // is drawn.
      var heartbeats = LoadDay(new[]
      {
        Point(1, -26.0000, 28.0, 1),
        Point(2, -26.0001, 28.0, 2),
        Point(3, -26.0002, 28.0, 3)
      }, new List<Coordinate>());

      Assert.Equal(3, heartbeats.Count);
      Assert.Equal(new[] { 1, 2, 3 }, heartbeats.Select(h => h.EndDateTimeUtc.Value.Minute).OrderBy(m => m));
      Assert.Single(heartbeats, h => h.ShouldRenderOnMap);
    }

    [Fact]
    public void PointsAfterAClusterAtTheEndOfTheListAreNotSkipped()
    {
      var mapCoordinates = new List<Coordinate>();

      // Two points about 111 km apart, then a pair 11 m apart at the end of the list. All four get
      // markers. The drawn markers and map coordinates come out newest first (-26, -25, -24), and
      // the last point stands for the pair.
      var heartbeats = LoadDay(new[]
      {
        Point(1, -24.0, 28.0, 1),
        Point(2, -25.0, 28.0, 2),
        Point(3, -26.0001, 28.0, 3),
        Point(4, -26.0000, 28.0, 4)
      }, mapCoordinates);

      Assert.Equal(new[] { 1, 2, 3, 4 }, heartbeats.Select(h => h.EndDateTimeUtc.Value.Minute).OrderBy(m => m));
      Assert.Equal(new[] { -26.0, -25.0, -24.0 }, heartbeats.Where(h => h.ShouldRenderOnMap).Select(h => h.Coordinate.Latitude));
      Assert.Equal(new[] { -26.0, -25.0, -24.0 }, mapCoordinates.Select(c => c.Latitude));
    }
  }
}
