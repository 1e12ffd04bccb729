using System;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // The settings screen through the app against the server.
  public class SettingsTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    // Map type and renderer, pan to asset, labels, overlays, refresh periods and trip-history period
    // are kept on the phone and shown again after the app starts again.
    [Fact]
    public void ChangedSettingsAreShownAgainAfterARestart()
    {
      using (var phone = new DeviceHost(_server))
      {
        phone.SignInToNorthwind();
        phone.Send("tab tabLandingNavigation 4");
        var defaults = phone.Until("btnTroubleshoot");
        Assert.Contains("swtEnableSatelliteView Switch \"Satellite view\" unchecked", defaults);
        Assert.Contains("swtNewMapsRenderer Switch \"New maps renderer\" checked", defaults);
        // Each click flips a default asserted above; the restart below expects the opposite of
        // each.
        foreach (var id in new[] { "swtEnableSatelliteView", "swtNewMapsRenderer", "swtEnablePanToAssetPosition", "swtEnableLiveViewAssetCodeLabels", "swtEnableMapOverlays" })
          phone.Send("click " + id);
        // Typing sets a slider's value; 300 is shown as "5.0 min", 30 as "30 sec".
        phone.Send("type sldrSelectedAssetRefreshPeriod 30");
        phone.Send("type sldrSurroundingAssetsRefreshPeriod 300");
        phone.Send("type sldrTripsHistoryPeriod 14");
        // The new value is shown at once, before any restart.
        Assert.Contains("txtSurroundingAssetsRefreshValue TextView \"5.0 min\"", phone.Screen());
      }

      // Started again on the same phone, still signed in.
      using (var phone = new DeviceHost(_server))
      {
        phone.Send("tab tabLandingNavigation 4");
        var settings = phone.Until("btnTroubleshoot");
        Assert.Contains("swtEnableSatelliteView Switch \"Satellite view\" checked", settings);
        Assert.Contains("swtNewMapsRenderer Switch \"New maps renderer\" unchecked", settings);
        Assert.Contains("swtEnablePanToAssetPosition Switch \"Pan to asset position\" checked", settings);
        Assert.Contains("swtEnableLiveViewAssetCodeLabels Switch \"Asset code labels\" checked", settings);
        Assert.Contains("swtEnableMapOverlays Switch \"Map overlays\" checked", settings);
        Assert.Contains("txtSelectedAssetRefreshValue TextView \"30 sec\"", settings);
        Assert.Contains("txtSurroundingAssetsRefreshValue TextView \"5.0 min\"", settings);
        Assert.Contains("txtTripsHistoryPeriod TextView \"14 days\"", settings);
      }
    }

    // The settings' upload of pending checklists offers to clear one the server will not take.
    [Fact]
    public void APendingChecklistTheServerRefusesIsClearedFromTheSettings()
    {
      using var phone = new DeviceHost(_server);
      Checklists.Open(phone);
      Checklists.LeaveRefusedPending(phone, _server);

      Checklists.Do(phone, "tab tabLandingNavigation 4");
      // The refused upload leaves its checklist pending.
      Assert.Contains("txtChecklists TextView \"Pending checklists: 1\"", phone.Until("txtChecklists"));
      Checklists.Do(phone, "click btnChecklistSync");
      // The refusal leads to an offer to clear the pending uploads, not to a retry.
      Assert.Contains("dialog \"Error Uploading Checklists\" \"A compatibility issue may exist. Clear pending uploads?\"", phone.Until("\"Error Uploading Checklists\""));
      Checklists.Do(phone, "dialog Yes");
      Assert.Contains("txtChecklists TextView \"Pending checklists: 0\"", phone.Until("\"Pending checklists: 0\""));
      // Clearing sends nothing: the server has no checklist from this phone.
      Assert.Empty(Checklists.Uploaded(_server));
    }
  }
}
