/*
 * Drives the app through a DeviceHost by sending text commands and reading a text dump of the
 * screen. TripScreens holds the shared steps: Anna on the Northwind landing page, an asset's trips
 * submenu, finding a list row by text, counting text and writing a day header. Expected values are
 * taken from the server's trips and points where possible, and changes made in the app are read
 * back from the server's objects.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // Trips on the device against the server: one class a job, so that they run side by side.
  static class TripScreens
  {
    // Anna on the Northwind landing page.
    public static DeviceHost LandingPage(TestServer server)
    {
      var phone = new DeviceHost(server);
      phone.LogIn("anna.driver@northwind.example", "drive-safe-1");
      // Picks organisation row 1, then dismisses the app info dialog.
      phone.Send("row lstOrganisations 1");
      phone.Send("click buttonAppInfo_Dismiss");
      return phone;
    }

    // The asset menu's Trips item of that asset, then the given item of its submenu.
    public static string AssetTrips(DeviceHost phone, string asset, string item)
    {
      // Finds the asset's row on the current screen and clicks its more icon.
      phone.Send($"rowclick lstAssets {Row(phone.Screen(), $"\"{asset}\"")} assetItem_moreIcon");
      phone.Send("menu action_assetsTrips");
      phone.Send("menu " + item);
      return phone.Screen();
    }

    // The number of the first list row whose lines hold the text.
    public static int Row(string screen, string text)
    {
      // -1 means outside a row: before the first "row N" line or after a header.
      int row = -1;
      foreach (var line in screen.Split('\n').Select(l => l.Trim()))
      {
        // A "row N" line opens row N, and following lines belong to it until the next row or a
        // header. For lines "row 2" then "title \"Van\"", searching for "Van" returns 2; text
        // under a header line is never matched.
        var start = Regex.Match(line, @"^row (\d+)$");
        if (start.Success)
          row = int.Parse(start.Groups[1].Value);
        else if (line == "header")
          row = -1;
        else if (row >= 0 && line.Contains(text))
          return row;
      }
      // The whole screen goes into the message, so a failure shows what was there.
      throw new InvalidOperationException($"no row holds {text}:\n{screen}");
    }

    /// <summary>
    /// Escaped so quotes and brackets in the text are matched literally.
    /// </summary>
    public static int Count(string screen, string text) => Regex.Matches(screen, Regex.Escape(text)).Count;

    // A trip list's day header as the lists write it, for a UTC time.
    public static string Day(DateTime utc)
    {
      // The lists show local days, so the time is converted first. For 1 March 2026 08:00 UTC in a
      // UTC+1 zone this gives "Sun 1 Mar 2026" in quotes.
      var day = utc.ToLocalTime();
      return $"\"{day.ToString("ddd", CultureInfo.InvariantCulture)} {day.Day} {day.ToString("MMM", CultureInfo.InvariantCulture)} {day.Year}\"";
    }
  }

  public class AssetTripsTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void AnAssetsTripsAreListedByDayAndTheChosenTripOpensWithItsWholeRoute()
    {
      using var phone = TripScreens.LandingPage(_server);
      var trips = TripScreens.AssetTrips(phone, "Van 01 - Sprinter", "menuItemAssetsListTripsDay");
      Assert.Equal("AssetTripsActivity", DeviceHost.Activity(trips));
      // Van 01 has five trips.
      Assert.Contains("\"(5)\"", DeviceHost.View(trips, "txt_toolbar_count"));
      var trip = _server.State.Trips.Single(t => t.TripId == 1001);
      // The trip's name must follow its own day header before any later header; newlines become
      // spaces because "." in the pattern does not match a newline.
      Assert.Matches($"header_tripDay TextView {TripScreens.Day(trip.Start)}((?!header_tripDay).)*\"Airport and Utrecht run\"", trips.Replace("\n", " "));

      phone.Send($"row listAssetTrips {TripScreens.Row(trips, "Airport and Utrecht run")}");
      var manage = phone.Screen();
      Assert.Equal("ManageTripActivity", DeviceHost.Activity(manage));
      // Its 2161 points come in two pages.
      Assert.Contains($"polyline 0 points={trip.Points.Count}", manage);
      // The route has start and end markers, and the destination reads Dam Square.
      Assert.Contains("icon=\"Start\"", manage);
      Assert.Contains("icon=\"End\"", manage);
      Assert.Contains("\"Dam Square\"", DeviceHost.View(manage, "txtTo"));
    }

    [Fact]
    public void AnAssetWithoutTripsSaysSo()
    {
      using var phone = TripScreens.LandingPage(_server);
      phone.Send("tab tabTasks 3");
      var trips = TripScreens.AssetTrips(phone, "Trailer 03", "menuItemAssetsListTripsDay");
      Assert.Contains("\"(0)\"", DeviceHost.View(trips, "txt_toolbar_count"));
      Assert.Contains("\"No trips\"", DeviceHost.View(trips, "txtNoTrips"));
      // With no trips the list view is reported as gone.
      Assert.Contains("gone", DeviceHost.View(trips, "pulAssetTrips"));
    }
  }

  public class MyTripsTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void MyTripsListTheDriversTripsInEveryAssetAndOpenOneOnItsAsset()
    {
      using var phone = TripScreens.LandingPage(_server);
      phone.Send("tab tabLandingNavigation 1");
      var trips = phone.Screen();
      // The expected count is taken from the server: trips of driver 1 on assets of organisation
      // 1.
      var mine = _server.State.Trips.Where(t => t.DriverId == 1 && _server.State.Assets.Single(a => a.Id == t.AssetId).OrganisationId == 1).ToList();
      Assert.Contains($"\"{mine.Count}\"", DeviceHost.View(trips, "txtToolbarCount"));
      // Van 01 appears once per trip on asset 1, and Truck 07 once.
      Assert.Equal(mine.Count(t => t.AssetId == 1), TripScreens.Count(trips, "assetValue TextView \"Van 01 - Sprinter\""));
      Assert.Equal(1, TripScreens.Count(trips, "assetValue TextView \"Truck 07 - Actros\""));

      phone.Send($"row lstMyTrips {TripScreens.Row(trips, "\"Truck 07 - Actros\"")}");
      var manage = phone.Screen();
      Assert.Contains("\"Manage Trip - Truck 07 - Actros\"", DeviceHost.View(manage, "txtToolbarTitle"));
      // The Truck 07 row opens trip 2003 with all its points drawn.
      Assert.Contains($"polyline 0 points={_server.State.Trips.Single(t => t.TripId == 2003).Points.Count}", manage);
    }
  }

  public class ManageTripTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void EachChangeToATripIsStoredOnTheServerAndShown()
    {
      using var phone = TripScreens.LandingPage(_server);
      var trips = TripScreens.AssetTrips(phone, "Van 01 - Sprinter", "menuItemAssetsListTripsDay");
      var row = TripScreens.Row(trips, "startValue TextView \"Dam Square\"");
      var trip = _server.State.Trips.Single(t => t.TripId == 1002);
      phone.Send($"row listAssetTrips {row}");

      // Each change is checked on the server's trip right after it is made, so each one is sent on
      // its own; the comment is only stored on going back.
      phone.Send("click btnPrivate");
      Assert.False(trip.IsBusiness);
      phone.Send("row spnProject 1");
      Assert.Equal(1, trip.ProjectId);
      phone.Send("row spnTripType 2");
      Assert.Equal(2, trip.TripTypeId);
      phone.Send("type edtComment Drop at the depot");
      phone.Send("back");
      Assert.Equal("Drop at the depot", trip.Comment);

      phone.Send("refresh pulAssetTrips");
      trips = phone.Screen();
      // \s+ lets the three views sit on separate lines of the screen dump.
      Assert.Matches("designationValue TextView \"Private\"\\s+trip_commentImage ImageView\\s+commentValue TextView \"Drop at the depot\"", trips);

      phone.Send($"row listAssetTrips {TripScreens.Row(trips, "\"Drop at the depot\"")}");
      var manage = phone.Screen();
      // The reopened trip shows the stored project, trip type and comment.
      Assert.Contains("selected=1", DeviceHost.View(manage, "spnProject"));
      Assert.Contains("selected=2", DeviceHost.View(manage, "spnTripType"));
      Assert.Contains("\"Drop at the depot\"", DeviceHost.View(manage, "edtComment"));
    }
  }

  public class DailyCoverageTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void ADaysCoverageDrawsItsTripsAndOnlyTodayShowsTheTripInProgress()
    {
      using var phone = TripScreens.LandingPage(_server);
      var today = TripScreens.AssetTrips(phone, "Van 01 - Sprinter", "menuItemAssetsListTripsDailyCoverage");
      Assert.Equal("AssetDailyCoverageActivity", DeviceHost.Activity(today));
      // Today shows one current position marker.
      Assert.Equal(1, TripScreens.Count(today, "icon=\"Current Position\""));

      phone.Send("click btnDateSelector");
      // Yesterday is typed in local time as yyyy-MM-dd.
      phone.Send("dialogtype " + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
      phone.Send("dialog OK");
      var yesterday = phone.Screen();
      foreach (var id in new[] { 1001, 1002 })
        Assert.Contains($"points={_server.State.Trips.Single(t => t.TripId == id).Points.Count}", yesterday);
      Assert.Equal(0, TripScreens.Count(yesterday, "icon=\"Current Position\""));

      phone.Send("click btnRightArrow");
      // One step forward is today again, and the marker is back.
      Assert.Equal(1, TripScreens.Count(phone.Screen(), "icon=\"Current Position\""));
    }
  }
}
