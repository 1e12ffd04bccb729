using System;
using System.IO;
using System.Linq;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Storage;
using Newtonsoft.Json;
using SQLite;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // Push notifications through the app's screens against the server: one class a job, so that they run side by side.
  public class PushRegistrationTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    // The settings' troubleshooter registers the phone with its messaging token; the switches set the
    // notification types the server keeps, and show them again on the next start.
    [Fact]
    public void TheTroubleshooterRegistersThePhoneAndTheSwitchesSetItsNotificationTypes()
    {
      using (var phone = new DeviceHost(_server))
      {
        phone.SignInToNorthwind();
        phone.Send("tab tabLandingNavigation 4");
        // Push is off until the troubleshooter has run.
        Assert.Contains("swtEnabledStatus Switch \"Push notifications\" unchecked", phone.Until("btnTroubleshoot"));
        phone.Send("click btnTroubleshoot");
        Assert.Contains("dialog \"Troubleshooter succeeded\" \"Successfully reconfigured\"", phone.Until("\"Troubleshooter succeeded\""));

        // The troubleshooter registers exactly one installation.
        var installation = _server.State.Installations.Values.Single();
        string token;
        // The phone keeps the token as JSON text, hence the string deserialisation.
        using (var database = new SQLiteConnection(Path.Combine(_server.PhoneFolder, "Documents", "DrataNixDatabase.db3")))
          token = JsonConvert.DeserializeObject<string>(new StringClient(database).Load(1, StorageKeys.CurrentFcmToken));
        Assert.Equal(token, installation.Device.FCMToken);
        Assert.Equal(1, installation.Device.UserId);

        phone.Send("dialog OK");
        phone.Send("click swtEndOfTripEnableStatus");
        phone.Until("toast \"Preferences updated\"");
        // The types are flags: end of trip is added to the asset alerts the troubleshooter turned
        // on.
        Assert.Equal(PushNotificationTypes.AssetAlert | PushNotificationTypes.EndOfTrip, (PushNotificationTypes)installation.Types);
      }

      // Started again without signing in; the switches come back from what was stored.
      using (var phone = new DeviceHost(_server))
      {
        phone.Send("tab tabLandingNavigation 4");
        var settings = phone.Until("swtEndOfTripEnableStatus Switch \"End of trip notifications\" checked");
        Assert.Contains("swtEnabledStatus Switch \"Push notifications\" checked", settings);
      }
    }
  }

  public class PushAlertTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    // An asset alert is kept quiet on the login screen; in the app it shows a banner that opens the landing page.
    [Fact]
    public void AnAssetAlertShowsABannerInTheAppThatOpensTheLandingPage()
    {
      const string alert = "push ServerCode=DMEU01 UserId=1 OrganisationId=1 TypeId=1 AssetId=1 EventId=55 Title=Van 01 - Sprinter Message=Harsh braking near Amstelveen";
      using var phone = new DeviceHost(_server);
      phone.Send(alert);
      // Before sign-in the alert is dropped: no notification is shown.
      Assert.DoesNotContain("notification ", phone.Screen());

      phone.SignInToNorthwind();
      // Away from the tasks tab, so opening the notification is seen to bring tabTasks back.
      phone.Send("tab tabLandingNavigation 4");
      phone.Send(alert);
      Assert.Contains("notification 101 \"Van 01 - Sprinter\" \"Harsh braking near Amstelveen\"", phone.Until("notification 101"));

      phone.Send("notification 101");
      var landing = phone.Until(s => DeviceHost.View(s, "tabTasks") != null);
      Assert.Equal("LandingPageActivity", DeviceHost.Activity(landing));
      // Opening the notification removes it.
      Assert.DoesNotContain("notification 101", landing);
    }
  }
}
