/*
 * Drives the app's asset screens through a DeviceHost connected to a TestServer, then checks both
 * the rendered screen text and the server's state. The device is driven by text commands sent with
 * Send, and Screen returns the current screen as text lines. DeviceHost.View picks one view's line
 * out of that text, and DeviceHost.Activity names the activity on show. Every test starts with
 * AssetsOnDevice.Open, which signs in and chooses the organisation. Names and Row read the list
 * back with regular expressions, so they depend on the "assetItem_assetName TextView" line format
 * and on the "row N" lines that separate list rows.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DrataNixApi;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // The asset screens on the device against the server: one class a job, so that they run side by side.
  public class AssetListTests : IDisposable
  {
    /// <summary>
    /// The server is an instance field, and xUnit builds a new class instance for every test method
    /// and calls Dispose after it, so each test starts from its own freshly seeded server.
    /// </summary>
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void TheTabsListAllInTripAndDisabledAssetsAndAFavouriteShowsUnderFavourites()
    {
      using var phone = AssetsOnDevice.Open(_server);
      // The first tab lists four names in alphabetical order; Trailer 03 is not among them and
      // shows up only on the disabled tab below.
      Assert.Equal(new[] { "Car 12 - Golf", "Excavator 02", "Truck 07 - Actros", "Van 01 - Sprinter" }, AssetsOnDevice.Names(phone.Screen()));
      phone.Send("tab tabTasks 2");
      Assert.Equal(new[] { "Van 01 - Sprinter" }, AssetsOnDevice.Names(phone.Screen()));
      phone.Send("tab tabTasks 3");
      Assert.Equal(new[] { "Trailer 03" }, AssetsOnDevice.Names(phone.Screen()));
      phone.Send("tab tabTasks 1");
      // Tab 1 is the favourites tab, and on a fresh server it starts empty.
      Assert.Empty(AssetsOnDevice.Names(phone.Screen()));

      phone.Send("tab tabTasks 0");
      // Row 2 of the full list is "Truck 07 - Actros", going by the order checked above; the long
      // click opens the context menu that holds the favourites entry.
      phone.Send("longclick lstAssets 2");
      // The toast may be reported either in the reply to Send or on the next screen, so the two
      // texts are joined before searching.
      Assert.Contains("toast \"Asset Added To Favourites\"", phone.Send("menu Add to Favourites") + phone.Screen());
      phone.Send("tab tabTasks 1");
      Assert.Equal(new[] { "Truck 07 - Actros" }, AssetsOnDevice.Names(phone.Screen()));

      // On the favourites tab row 0 is the truck, its only entry; removing it empties the list
      // without changing tab, so the tab refreshes in place.
      phone.Send("longclick lstAssets 0");
      phone.Send("menu Remove from Favourites");
      Assert.Empty(AssetsOnDevice.Names(phone.Screen()));
    }

    [Fact]
    public void TheFilterKeepsTheAssetsOfTheChosenDepartmentAndProjectUntilItIsCleared()
    {
      using var phone = AssetsOnDevice.Open(_server);
      Assert.Contains("image=drawable/ic_asset_filter", DeviceHost.View(phone.Screen(), "btnFilter"));

      phone.Send("click btnFilter");
      // Assert.Matches reads the text as a pattern, so the spinner must show these three items in
      // this order with row 0 selected; row 1 is "Distribution".
      Assert.Matches("spnFilterDepartment Spinner selected=0 item0=\"All Departments\" item1=\"Distribution\" item2=\"Maintenance\"", phone.Screen());
      phone.Send("row spnFilterDepartment 1");
      phone.Send("dialog Apply");
      // The screen is read once so that the name check and the icon check look at the same
      // snapshot.
      var distribution = phone.Screen();
      Assert.Equal(new[] { "Truck 07 - Actros", "Van 01 - Sprinter" }, AssetsOnDevice.Names(distribution));
      Assert.Contains("image=drawable/ic_asset_filter_applied", DeviceHost.View(distribution, "btnFilter"));

      // The dialog opens on the filter in force; a project narrows it further, on every tab.
      phone.Send("click btnFilter");
      // The dialog reopens with department row 1 still selected, which shows that the applied
      // filter is kept between openings of the dialog.
      Assert.Contains("selected=1", DeviceHost.View(phone.Screen(), "spnFilterDepartment"));
      phone.Send("row spnFilterProject 1");
      phone.Send("dialog Apply");
      // Department and project act together, and only the van passes both.
      Assert.Equal(new[] { "Van 01 - Sprinter" }, AssetsOnDevice.Names(phone.Screen()));
      phone.Send("tab tabTasks 2");
      // The filter still holds after the tab switch; tab 2 also held only the van in the
      // unfiltered first test.
      Assert.Equal(new[] { "Van 01 - Sprinter" }, AssetsOnDevice.Names(phone.Screen()));

      phone.Send("click btnFilter");
      // Setting both spinners back to row 0 ("All") clears the filter, and the button's icon
      // returns to the plain one.
      phone.Send("row spnFilterDepartment 0");
      phone.Send("row spnFilterProject 0");
      phone.Send("dialog Apply");
      phone.Send("tab tabTasks 0");
      var all = phone.Screen();
      // Four is the count of the first tab's assets in the first test, so every asset is back.
      Assert.Equal(4, AssetsOnDevice.Names(all).Length);
      Assert.Contains("image=drawable/ic_asset_filter", DeviceHost.View(all, "btnFilter"));
    }
  }

  public class AssetCommandTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Asset id 1 is the van; the property looks it up in the server state on every read, so each
    /// assertion sees the record as it stands at that moment.
    /// </summary>
    AssetRecord Van => _server.State.Assets.Single(a => a.Id == 1);

    [Fact]
    public void EachRemoteCommandOfTheLiveViewChangesTheAssetOnTheServerAndOnScreen()
    {
      using var phone = AssetsOnDevice.Open(_server);
      // Row 3 is "Van 01 - Sprinter" in the alphabetical list, which opens the live view of the
      // asset that Van reads.
      phone.Send("row lstAssets 3");

      // Each command asks for confirmation, so every click is followed by "dialog Yes"; once
      // confirmed, the button text flips to the opposite action.
      phone.Send("click btnMovementAlert");
      phone.Send("dialog Yes");
      Assert.True(Van.HasMovementAlert);
      Assert.Contains("\"Remove Movement Alert\"", DeviceHost.View(phone.Screen(), "btnMovementAlert"));
      phone.Send("click btnMovementAlert");
      phone.Send("dialog Yes");
      Assert.False(Van.HasMovementAlert);
      Assert.Contains("\"Set Movement Alert\"", DeviceHost.View(phone.Screen(), "btnMovementAlert"));

      // Recovery mode for the chosen time: 1 hour.
      phone.Send("click btnRecoveryMode");
      // The 59 to 61 minute window absorbs the time between the command and the assertion; the
      // same margin is used for the 30 and 15 minute checks below.
      phone.Send("dialogitem 1");
      phone.Send("dialog Yes");
      Assert.True(Van.InRecoveryMode);
      Assert.InRange(Van.RecoveryModeUntil.Value, DateTime.UtcNow.AddMinutes(59), DateTime.UtcNow.AddMinutes(61));
      Assert.Contains("\"Leave Recovery Mode\"", DeviceHost.View(phone.Screen(), "btnRecoveryMode"));
      phone.Send("click btnRecoveryMode");
      phone.Send("dialog Yes");
      Assert.False(Van.InRecoveryMode);
      Assert.Contains("\"Enter Recovery Mode\"", DeviceHost.View(phone.Screen(), "btnRecoveryMode"));

      // Immobilised now; its end scheduled in 30 minutes keeps it so until then; off now.
      phone.Send("click btnImmobiliser");
      // In the first immobiliser list, item 0 acts now; item 1 then item 0 schedules the end,
      // which the "Schedule Immobilisation Inactive?" prompt confirms.
      phone.Send("dialogitem 0");
      phone.Send("dialog Yes");
      Assert.True(Van.Immobilised);
      Assert.Contains("\"Remove Immobilisation\"", DeviceHost.View(phone.Screen(), "btnImmobiliser"));
      phone.Send("click btnImmobiliser");
      phone.Send("dialogitem 1");
      phone.Send("dialogitem 0");
      Assert.Contains("dialog \"Schedule Immobilisation Inactive?\"", phone.Screen());
      phone.Send("dialog Yes");
      // A scheduled end leaves the asset immobilised until then, with ImmobilisedUntil about 30
      // minutes ahead.
      Assert.True(Van.Immobilised);
      Assert.InRange(Van.ImmobilisedUntil.Value, DateTime.UtcNow.AddMinutes(29), DateTime.UtcNow.AddMinutes(31));
      Assert.Contains("\"Remove Immobilisation\"", DeviceHost.View(phone.Screen(), "btnImmobiliser"));
      phone.Send("click btnImmobiliser");
      phone.Send("dialogitem 0");
      phone.Send("dialog Yes");
      Assert.False(Van.Immobilised);
      Assert.Contains("\"Immobilise\"", DeviceHost.View(phone.Screen(), "btnImmobiliser"));

      // Timed: immobilised for the 15 minutes chosen, shown in the asset list too.
      phone.Send("click btnImmobiliser");
      // Item 2 of the first list is the timed mode, and item 2 of the second list is the 15
      // minutes that the prompt gives as 900 seconds (15 × 60).
      phone.Send("dialogitem 2");
      phone.Send("dialogitem 2");
      Assert.Contains("\"Activate timed immobilisation for 900 seconds?", phone.Screen());
      phone.Send("dialog Yes");
      Assert.True(Van.Immobilised);
      Assert.InRange(Van.ImmobilisedUntil.Value, DateTime.UtcNow.AddMinutes(14), DateTime.UtcNow.AddMinutes(16));
      phone.Send("back");
      // Row cuts the list at its "row N" lines and keeps the van's block; the exact equality means
      // the status image's line carries no extra attribute, such as a trailing "gone".
      Assert.Equal("assetItem_immobilise_status ImageView", DeviceHost.View(AssetsOnDevice.Row(phone.Screen(), "Van 01 - Sprinter"), "assetItem_immobilise_status"));
    }

    [Fact]
    public void EditedDetailsRenameTheAssetAndADisabledAssetMovesToTheDisabledTabUntilEnabled()
    {
      using var phone = AssetsOnDevice.Open(_server);
      phone.Send("row lstAssets 3");
      phone.Send("click btnEditDetails");
      // The trailing space types an empty name, which the app refuses with an error dialog; the
      // title keeps the old name.
      phone.Send("dialogtype ");
      phone.Send("dialog Submit");
      Assert.Contains("dialog \"Unable To Update Asset Details\"", phone.Screen());
      phone.Send("dialog positive");
      Assert.Contains("\"Van 01 - Sprinter\"", DeviceHost.View(phone.Screen(), "txtToolbarTitle"));

      phone.Send("click btnEditDetails");
      phone.Send("dialogtype Van 01 - eSprinter");
      phone.Send("dialog Submit");
      // Only the name changes on the server, while the code and department keep their seeded
      // values.
      Assert.Equal("Van 01 - eSprinter", Van.Name);
      Assert.Equal("NW-V01", Van.Code);
      Assert.Equal(1, Van.DepartmentId);
      Assert.Contains("\"Van 01 - eSprinter\"", DeviceHost.View(phone.Screen(), "txtToolbarTitle"));
      phone.Send("back");
      Assert.Contains("Van 01 - eSprinter", AssetsOnDevice.Names(phone.Screen()));

      // Back on the first tab, row 0 is "Car 12 - Golf", asset id 3; disabling it goes through two
      // menus and a confirmation.
      phone.Send("longclick lstAssets 0");
      phone.Send("menu Asset Management");
      phone.Send("menu Disable");
      phone.Send("dialog Yes");
      Assert.False(_server.State.Assets.Single(a => a.Id == 3).IsEnabled);
      Assert.DoesNotContain("Car 12 - Golf", AssetsOnDevice.Names(phone.Screen()));
      phone.Send("tab tabTasks 3");
      // The disabled tab now lists the car ahead of Trailer 03, in alphabetical order.
      Assert.Equal(new[] { "Car 12 - Golf", "Trailer 03" }, AssetsOnDevice.Names(phone.Screen()));

      // Row 0 of the disabled tab is the car again; enabling it takes it off this tab.
      phone.Send("longclick lstAssets 0");
      phone.Send("menu Asset Management");
      phone.Send("menu Enable");
      phone.Send("dialog Yes");
      Assert.True(_server.State.Assets.Single(a => a.Id == 3).IsEnabled);
      Assert.Equal(new[] { "Trailer 03" }, AssetsOnDevice.Names(phone.Screen()));
    }
  }

  public class LiveViewTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void TheLiveViewShowsTheAssetAndFollowsItAtTheRefreshPeriod()
    {
      using var phone = AssetsOnDevice.Open(_server);
      // Row 0 is the car, asset id 3; each marker line gives the index, the title, an empty
      // snippet and then "lat,lng".
      phone.Send("row lstAssets 0");
      var live = phone.Screen();
      Assert.Equal("LiveTrackingActivity", DeviceHost.Activity(live));
      Assert.Contains("marker 0 \"Car 12 - Golf\" \"\" 52.3731,4.8926", live);
      Assert.Contains("\"Parked", DeviceHost.View(live, "txtAssetStatus"));

      // Change applies the edit to the server state; adding a newer point moves the asset, and the
      // 10.5 s wait gives the live view's periodic refresh time to fetch it.
      _server.Change(s => s.Assets.Single(a => a.Id == 3).Points.Add(new Point { Time = DateTime.UtcNow, Lat = 52.3602, Lng = 4.8852 }));
      phone.Send("wait 10500");
      var moved = phone.Screen();
      Assert.Contains("marker 0 \"Car 12 - Golf\" \"\" 52.3602,4.8852", moved);
      // The location text shows both coordinates with five decimals.
      Assert.Contains("\"52.36020, 4.88520\"", DeviceHost.View(moved, "txtAssetLocation"));
    }

    [Fact]
    public void TheRadarGivesTheDistanceAndBearingFromThePhoneWithoutACompass()
    {
      using var phone = AssetsOnDevice.Open(_server);
      // One kilometre east of Car 12: it lies due west.
      phone.Send("location 52.3731 4.9074");
      phone.Send("row lstAssets 0");
      phone.Send("click btnRadar");
      var radar = phone.Screen();
      Assert.Equal("AssetRadarActivity", DeviceHost.Activity(radar));
      Assert.Contains("\"1004 m\"", DeviceHost.View(radar, "txtDistanceToAsset"));
      // West is a bearing of 270° clockwise from north; with no compass heading applied, the
      // pointer's rotation equals the bearing itself.
      Assert.Contains("rotation=270", DeviceHost.View(radar, "imgNavPointer"));
      Assert.Matches("AssetItem_status TextView \"Out Of Trip\"", radar);

      // Back from the radar returns to the live view, not to the list.
      phone.Send("back");
      Assert.Equal("LiveTrackingActivity", DeviceHost.Activity(phone.Screen()));
    }
  }

  public class TaggedAssetTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void TheTaggedAssetsAreListedAndTheLiveViewOfOneFollowsItsGateway()
    {
      using var phone = AssetsOnDevice.Open(_server);
      // Tab 3 of the landing navigation lists the tagged assets; [\s\S]* lets the pattern cross
      // lines, so Tag A must come before Tag B.
      phone.Send("tab tabLandingNavigation 3");
      var list = phone.Screen();
      Assert.Matches("TaggedAssetNameTextView TextView \"Pallet Tag A\"[\\s\\S]*TaggedAssetNameTextView TextView \"Toolbox Tag B\"", list);
      Assert.DoesNotContain("Cooler Tag C", list);

      // Row 1 is "Toolbox Tag B", and its last gateway is the truck, asset id 2.
      phone.Send("row lstTaggedAssets 1");
      var live = phone.Screen();
      Assert.Equal("LiveTaggedAssetActivity", DeviceHost.Activity(live));
      Assert.Contains("\"Truck 07 - Actros\"", DeviceHost.View(live, "txtLastGateway"));

      // The point is added to the gateway, not to the tag, yet the tag's marker moves to it with
      // the snippet "Near" plus the gateway's name.
      _server.Change(s => s.Assets.Single(a => a.Id == 2).Points.Add(new Point { Time = DateTime.UtcNow, Lat = 52.3121, Lng = 4.7702 }));
      phone.Send("wait 10500");
      Assert.Contains("marker 0 \"Toolbox Tag B\" \"Near Truck 07 - Actros\" 52.3121,4.7702", phone.Screen());

      // Its gateway is found by name and shown on the map.
      phone.Send("type txtSearch truck");
      // Searching "truck" lists the gateway, and choosing it moves the map camera to the gateway's
      // latest point.
      phone.Send("row lstSearchResults 0");
      Assert.Contains("camera=52.3121,4.7702", phone.Screen());
    }
  }

  static class AssetsOnDevice
  {
    // The app started and signed in as Anna, on Northwind Logistics' asset list.
    public static DeviceHost Open(TestServer server)
    {
      // The new DeviceHost starts the app against this server; LogIn signs in, row 1 picks the
      // second organisation listed, and dismissing the app information notice leaves the phone on
      // the asset list.
      var phone = new DeviceHost(server);
      phone.LogIn("anna.driver@northwind.example", "drive-safe-1");
      phone.Send("row lstOrganisations 1");
      phone.Send("click buttonAppInfo_Dismiss");
      return phone;
    }

    // The asset names of the list on the screen, in order.
    public static string[] Names(string screen) =>
      Regex.Matches(screen, "assetItem_assetName TextView \"(.*)\"").Select(m => m.Groups[1].Value).ToArray();

    // The lines of the list row that shows that asset.
    public static string Row(string screen, string name) =>
      Regex.Split(screen, @"\n\s*row \d+\n").Last(r => r.Contains($"assetItem_assetName TextView \"{name}\""));
  }
}
