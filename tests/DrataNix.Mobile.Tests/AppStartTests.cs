/*
 * End-to-end tests that run the app on a DeviceHost wired to a TestServer and check its screens as
 * text dumps. xUnit builds a new instance of each class for every test, so each test gets its own
 * server, which Dispose tears down. Closing one DeviceHost and opening another on the same server
 * acts as a restart, and what the app stored on the phone is still there: a session, the last
 * email typed, the version already seen. Activity reads the current activity's name from a dump,
 * and View reads one view's line, which is null when that view is not on screen.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Storage;
using SQLite;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // The app's start on the device against the server: one class a job, so that they run side by side.
  public class StartTests : IDisposable
  {
    /// <summary>
    /// One server per test instance; its phone folder and state outlive each DeviceHost opened in
    /// the test.
    /// </summary>
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void TheLauncherShowsTheLoginScreenAndAStoredSessionOpensTheLandingPage()
    {
      using (var phone = new DeviceHost(_server))
      {
        // A fresh phone opens on the login screen.
        Assert.Equal("LoginActivity", DeviceHost.Activity(phone.Screen()));
        phone.LogIn("anna.driver@northwind.example", "drive-safe-1");
        // For Anna, row 1 of the organisation list is Northwind Logistics; choosing it stores the
        // session that the restart below relies on.
        phone.Send("row lstOrganisations 1");
      }

      // Second start on the same server: the kept session skips login and opens the landing page,
      // titled with the organisation chosen before.
      using (var phone = new DeviceHost(_server))
      {
        var screen = phone.Screen();
        Assert.Equal("LandingPageActivity", DeviceHost.Activity(screen));
        Assert.Contains("\"Northwind Logistics\"", DeviceHost.View(screen, "txtToolbarTitle"));
      }
    }
  }

  public class LogInTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void AnEmptyEmailIsRefusedAndAnAccountInBothRegionsChoosesItsRegion()
    {
      using var phone = new DeviceHost(_server);
      // Submitting with nothing typed puts the error on the email field itself.
      phone.Send("click btnLogin");
      Assert.Contains("error=\"Email is required\"", DeviceHost.View(phone.Screen(), "txtEmail"));

      // Bea's account exists in both regions, so login stops at the region chooser, with Europe in
      // row 0 and United States in row 1.
      var regions = phone.LogIn("bea.both@fleet.example", "two-regions-3");
      Assert.Equal("ApiSelectorActivity", DeviceHost.Activity(regions));
      Assert.Matches("row 0\\s+txt_search_result TextView \"Europe\"\\s+row 1\\s+txt_search_result TextView \"United States\"", regions);

      // Row 1 signs her in to the United States, whose organisation list holds Lone Star Haulage
      // and not Northwind Logistics.
      phone.Send("row lstSelectApi 1");
      var organisations = phone.Screen();
      Assert.Equal("OrganisationsActivity", DeviceHost.Activity(organisations));
      Assert.Contains("\"Lone Star Haulage\"", organisations);
      Assert.DoesNotContain("\"Northwind Logistics\"", organisations);

      // The United States knows Bea as a user of its organisation, not as Northwind's driver.
      phone.Send("row lstOrganisations 0");
      var landing = phone.Screen();
      Assert.Equal("LandingPageActivity", DeviceHost.Activity(landing));
      Assert.Contains("\"Lone Star Haulage\"", DeviceHost.View(landing, "txtToolbarTitle"));
      // The landing page lists the chosen organisation's assets, here Pickup 21.
      Assert.Contains("\"Pickup 21 - F150\"", landing);
    }

    [Fact]
    public void AWrongPasswordIsReportedOnceAndTheRightOneThenSignsIn()
    {
      using (var phone = new DeviceHost(_server))
      {
        // Refused in the region chosen afterwards: back to the login screen, not to the regions.
        phone.LogIn("bea.both@fleet.example", "not-her-password");
        // Choosing Europe sends the wrong password there; the error dialog is dismissed with its
        // positive button, and the login screen comes back with the password emptied.
        phone.Send("row lstSelectApi 0");
        phone.Send("dialog positive");
        Assert.Contains("txtPassword EditText \"\"", phone.Screen());

        // An account in one region is refused straight from the login button with a single
        // Authentication Error dialog.
        Assert.Contains("dialog \"Authentication Error\" \"The email or password is incorrect.\"", phone.LogIn("anna.driver@northwind.example", "not-her-password"));
        phone.Send("dialog positive");
        var login = phone.Screen();
        // After one dismissal no dialog is left, the email stays filled in and only the password
        // is cleared.
        Assert.DoesNotContain("dialog ", login);
        Assert.Contains("\"anna.driver@northwind.example\"", DeviceHost.View(login, "txtEmail"));
        Assert.Contains("txtPassword EditText \"\"", login);
      }

      // Restart: the error is not shown again, and typing only the password is enough because the
      // email field still holds Anna's address.
      using (var phone = new DeviceHost(_server))
      {
        var restarted = phone.Screen();
        Assert.Equal("LoginActivity", DeviceHost.Activity(restarted));
        Assert.DoesNotContain("dialog ", restarted);
        phone.Send("type txtPassword drive-safe-1");
        phone.Send("click btnLogin");
        Assert.Equal("OrganisationsActivity", DeviceHost.Activity(phone.Screen()));
      }
    }

    [Fact]
    public void TheOneTimeCodeFromTheServerCompletesTheLogIn()
    {
      using var phone = new DeviceHost(_server);
      var asked = phone.LogIn("otto.secure@northwind.example", "otp-please-2");
      Assert.Contains("dialog \"Authentication Pin Required\"", asked);
      Assert.Equal("LoginActivity", DeviceHost.Activity(asked));

      // The server writes each one-time code to its console; the six digits for Otto are read from
      // there and typed into the PIN dialog.
      var code = Regex.Match(_server.Console.ToString(), @"OTP for otto.secure@northwind.example: (\d{6})").Groups[1].Value;
      phone.Send("dialogtype " + code);
      phone.Send("dialog Submit");
      Assert.Equal("OrganisationsActivity", DeviceHost.Activity(phone.Screen()));
    }
  }

  public class OrganisationsTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void TheOrganisationsWithAssetsAreListedAndTheChosenOneTitlesTheLandingPage()
    {
      using var phone = new DeviceHost(_server);
      var organisations = phone.LogIn("anna.driver@northwind.example", "drive-safe-1");
      // Harbour Services is in row 0 and Northwind Logistics in row 1; Northwind Archive is not
      // listed at all.
      Assert.Matches("row 0\\s+OrganisationName TextView \"Harbour Services\"\\s+row 1\\s+OrganisationName TextView \"Northwind Logistics\"", organisations);
      Assert.DoesNotContain("Northwind Archive", organisations);

      phone.Send("row lstOrganisations 1");
      Assert.Contains("\"Northwind Logistics\"", DeviceHost.View(phone.Screen(), "txtToolbarTitle"));

      // After a first login the What's New panel covers the landing page, so it is dismissed
      // before the menu is used.
      phone.Send("click buttonAppInfo_Dismiss");
      phone.Send("menu action_changeOrganisation");
      Assert.Equal("OrganisationsActivity", DeviceHost.Activity(phone.Screen()));
      // Switching to row 0 retitles the landing page and lists Harbour Services' assets.
      phone.Send("row lstOrganisations 0");
      var landing = phone.Screen();
      Assert.Equal("LandingPageActivity", DeviceHost.Activity(landing));
      Assert.Contains("\"Harbour Services\"", DeviceHost.View(landing, "txtToolbarTitle"));
      Assert.Contains("\"Forklift 1\"", landing);
      Assert.Contains("\"Harbour Van\"", landing);
    }
  }

  public class WhatsNewTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void TheWhatsNewDialogShowsOnceForEachNewVersion()
    {
      // First start of this version: after an organisation is chosen the What's New panel appears,
      // and dismissing it removes it from the screen.
      using (var phone = new DeviceHost(_server))
      {
        phone.LogIn("anna.driver@northwind.example", "drive-safe-1");
        phone.Send("row lstOrganisations 1");
        Assert.Contains("\"New Features Available\"", DeviceHost.View(phone.Screen(), "textviewAppInfo_AppName"));
        phone.Send("click buttonAppInfo_Dismiss");
        Assert.Null(DeviceHost.View(phone.Screen(), "textviewAppInfo_AppName"));
      }

      // Restart on the same version: the panel stays hidden.
      using (var phone = new DeviceHost(_server))
        Assert.Null(DeviceHost.View(phone.Screen(), "textviewAppInfo_AppName"));

      // The phone as an older version of the app left it.
      using (var database = new SQLiteConnection(Path.Combine(_server.PhoneFolder, "Documents", "DrataNixDatabase.db3")))
        new StringClient(database).Save(StorageKeys.CurrentAppVersion, "13.2.1");

      // With the stored version set back to 13.2.1 in the app's SQLite database, the next start
      // counts as an upgrade and shows the panel again.
      using (var phone = new DeviceHost(_server))
        Assert.Contains("\"New Features Available\"", DeviceHost.View(phone.Screen(), "textviewAppInfo_AppName"));
    }
  }

  public class PrivacyPolicyTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void ThePrivacyPolicyLinkOfTheLoginScreenOpensItsPage()
    {
      using var phone = new DeviceHost(_server);
      // The privacy link on the login screen opens a page whose web view loads the privacy-policy
      // address; back returns to login.
      phone.Send("click lblPrivacyKeyboardDown");
      var policy = phone.Screen();
      Assert.Equal("PrivacyPolicyActivity", DeviceHost.Activity(policy));
      Assert.Contains("privacy-policy", DeviceHost.View(policy, "webview"));

      phone.Send("back");
      Assert.Equal("LoginActivity", DeviceHost.Activity(phone.Screen()));
    }
  }

  public class SignOutTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void SigningOutReturnsToTheLoginScreenAndTheNextStartStaysThere()
    {
      using (var phone = new DeviceHost(_server))
      {
        phone.LogIn("anna.driver@northwind.example", "drive-safe-1");
        phone.Send("row lstOrganisations 1");
        phone.Send("click buttonAppInfo_Dismiss");
        // Sign Out is picked by its menu title and leaves the login screen with an empty password.
        phone.Send("menu Sign Out");
        var login = phone.Screen();
        Assert.Equal("LoginActivity", DeviceHost.Activity(login));
        Assert.Contains("txtPassword EditText \"\"", DeviceHost.View(login, "txtPassword"));
      }

      // Restart after signing out: no session is left, so the app opens on login.
      using (var phone = new DeviceHost(_server))
        Assert.Equal("LoginActivity", DeviceHost.Activity(phone.Screen()));
    }
  }

  public class BiometricLoginTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    // A phone with an enrolled finger: switched on in the settings with the finger, biometric login
    // takes only that finger after a sign-out and prompts at the next start until it is switched off.
    [Fact]
    public void TheEnrolledFingerLogsInAfterASignOutAndAtTheNextStartUntilSwitchedOff()
    {
      // The --fingerprint argument gives the phone an enrolled finger.
      using (var phone = new DeviceHost(_server, "--fingerprint"))
      {
        phone.SignInToNorthwind();
        // Tab 4 of the landing navigation is the settings screen, which holds swtBiometrics and
        // btnTroubleshoot.
        phone.Send("tab tabLandingNavigation 4");
        phone.Until("btnTroubleshoot");
        // Switching biometrics on prompts for the finger, and the switch reads checked only after
        // the finger is given.
        phone.Send("click swtBiometrics");
        Assert.Contains("dialog \"Biometric login\"", phone.Screen());
        phone.Send("finger");
        Assert.Contains("swtBiometrics Switch \"Biometric login\" checked", phone.Screen());

        phone.Send("menu Sign Out");
        // After a sign-out the biometric button prompts: another finger leaves the app on login
        // with the prompt still open, and the enrolled one opens the landing page.
        phone.Send("click btnBiometric");
        phone.Send("finger other");
        var refused = phone.Screen();
        Assert.Equal("LoginActivity", DeviceHost.Activity(refused));
        Assert.Contains("dialog \"Biometric login\"", refused);
        phone.Send("finger");
        Assert.Equal("LandingPageActivity", DeviceHost.Activity(phone.Screen()));
        // Signing out with biometrics still on makes the next start prompt at once.
        phone.Send("menu Sign Out");
      }

      using (var phone = new DeviceHost(_server, "--fingerprint"))
      {
        Assert.Contains("dialog \"Biometric login\"", phone.Screen());
        phone.Send("finger");
        phone.Send("tab tabLandingNavigation 4");
        phone.Until("btnTroubleshoot");
        phone.Send("click swtBiometrics");
        // Switching biometrics off asks for confirmation; after Yes and a sign-out the biometric
        // button is gone from the login screen.
        phone.Send("dialog Yes");
        phone.Send("menu Sign Out");
        Assert.Contains("btnBiometric TextView \"Login with biometrics\" gone", phone.Screen());
      }
    }
  }
}
