/*
 * End-to-end dispatch tests that drive the app in a DeviceHost child process by text commands and
 * read its screen dumps. Each test runs against its own TestServer, created per test instance and
 * disposed by xUnit afterwards. The DeviceSteps extensions supply the shared moves: polling until
 * a screen shows something, signing in, opening an asset's menu, and sending a push built from a
 * server request. Assertions read request objects straight from the server's state after each
 * step, so they expect the handlers to change those objects in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Storage;
using SQLite;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // Dispatch through the app's screens against the server: one class a job, so that they run side by side.
  public class DispatchRequestTests : IDisposable
  {
    /// <summary>
    /// A new server per test keeps duty, requests and the phone folder from leaking between tests.
    /// Dispose stops the server and deletes the folder.
    /// </summary>
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void APushedRequestIsReadAcceptedBegunPausedAndCompletedAndTheServerFollows()
    {
      // The using declaration quits the app at the end of the method, before xUnit disposes the
      // server it talks to.
      using var phone = new DeviceHost(_server);
      phone.SignInToNorthwind();
      // This is seeded request 1, and this same object is the one the later assertions watch.
      var request = _server.State.DispatchRequests.Single(r => r.DestinationDispatchId == 1);

      phone.Push(request, PushNotificationTypes.DestinationDispatchRequest);
      // The user is not on duty yet, so the push first asks to log on for dispatch. Answering Yes
      // puts user 1 on duty for asset 1, which is checked below.
      Assert.Contains("Log on for dispatch duty to receive this request?", phone.Until("dialog \"New dispatch request\""));
      phone.Send("dialog Yes");
      phone.Until("button positive \"View\"");
      phone.Send("dialog View");
      var list = phone.Until("DispatchTitle TextView \"Collect pallets at Schiphol\"");
      Assert.Equal("DispatchActivity", DeviceHost.Activity(list));
      Assert.Equal(1, _server.State.DutyUserByAsset[1]);

      // Opening the row is what marks the request Read on the server, before anything is accepted.
      phone.Send("row lstDispatchRequests 0");
      Assert.Contains("\"Accept assigned dispatch?\"", phone.Until("button positive \"Accept\""));
      Assert.Equal((byte)DestinationDispatchStateEnum.Read, request.DestinationDispatchStateId);
      phone.Send("dialog Accept");
      // Accepting leads straight into the begin prompt, so waiting for that prompt also waits for
      // the Accepted state to be shown.
      Assert.Contains("DispatchState TextView \"Accepted\"", phone.Until("\"Begin assigned dispatch now?\""));
      Assert.Equal((byte)DestinationDispatchStateEnum.Accepted, request.DestinationDispatchStateId);

      phone.Send("dialog Begin");
      var begun = phone.Until("DispatchState TextView \"In Progress\"");
      // Beginning opens a map at the request's coordinates and location text, which the host
      // reports as the geo link it launched.
      Assert.Contains("opened geo:0,0?q=52.3105000,4.7683000(Schiphol Airport, Haarlemmermeer, Netherlands)", begun);
      Assert.Equal((byte)DestinationDispatchStateEnum.InProgress, request.DestinationDispatchStateId);

      // Paused, the request is accepted again, from where it is begun again.
      phone.Send("row lstDispatchRequests 0");
      // Pause sits behind the neutral More button, so two dialogs are needed to reach it.
      phone.Until("button neutral \"More\"");
      phone.Send("dialog More");
      phone.Until("button positive \"Pause\"");
      phone.Send("dialog Pause");
      phone.Until("DispatchState TextView \"Accepted\"");
      Assert.Equal((byte)DestinationDispatchStateEnum.Accepted, request.DestinationDispatchStateId);
      phone.Send("row lstDispatchRequests 0");
      phone.Until("button positive \"Begin\"");
      phone.Send("dialog Begin");
      phone.Until("DispatchState TextView \"In Progress\"");

      phone.Send("row lstDispatchRequests 0");
      phone.Until("button positive \"Mark as Complete\"");
      phone.Send("dialog Mark as Complete");
      // A completed request leaves the list, so the test waits for the list view to disappear
      // rather than for some text.
      var done = phone.Until(s => DeviceHost.View(s, "lstDispatchRequests") == null);
      Assert.Null(DeviceHost.View(done, "DispatchTitle"));
      Assert.Equal("txtDispatchNoRequests TextView \"No dispatch requests\"", DeviceHost.View(done, "txtDispatchNoRequests"));
      Assert.Equal((byte)DestinationDispatchStateEnum.Completed, request.DestinationDispatchStateId);
    }
  }

  public class DispatchRejectionTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    // A comment on an accepted request reaches the server; a rejection carries its reason; a cancelled
    // request is shown with the manager's reason until it is removed.
    [Fact]
    public void ACommentAndARejectionReasonReachTheServerAndACancellationIsShownUntilRemoved()
    {
      using var phone = new DeviceHost(_server);
      phone.SignInToNorthwind();
      // Here duty is taken from the asset menu, so the later push lands directly on the dispatch
      // list with no log-on prompt.
      phone.AssetMenu("Van 01 - Sprinter");
      phone.Send("menu Log On for Dispatch");
      phone.Until(s => DeviceHost.Activity(s) == "DispatchActivity");
      var parts = _server.State.DispatchRequests.Single(r => r.DestinationDispatchId == 2);
      phone.Push(parts, PushNotificationTypes.DestinationDispatchRequest);
      phone.Until("DispatchTitle TextView \"Deliver spare parts to Utrecht\"");

      phone.Send("row lstDispatchRequests 0");
      phone.Until("button positive \"Accept\"");
      phone.Send("dialog Accept");
      // Later dismisses the begin prompt and leaves the request Accepted, which the comment flow
      // below relies on.
      phone.Until("button negative \"Later\"");
      phone.Send("dialog Later");
      phone.Send("row lstDispatchRequests 0");
      phone.Until("button neutral \"Send Comment\"");
      phone.Send("dialog Send Comment");
      phone.Until("hint=\"Comment for dispatch manager\"");
      // dialogtype fills the dialog's text field; Submit then sends it.
      phone.Send("dialogtype Loading now");
      phone.Send("dialog Submit");
      phone.Until("DispatchUserComment TextView \"Loading now\"");
      // The comment is stored in the request's Reason field on the server, and the state stays
      // Accepted.
      Assert.Equal("Loading now", parts.Reason);
      Assert.Equal((byte)DestinationDispatchStateEnum.Accepted, parts.DestinationDispatchStateId);

      phone.Send("row lstDispatchRequests 0");
      phone.Until("button negative \"Reject\"");
      phone.Send("dialog Reject");
      phone.Until("hint=\"Reason for rejection\"");
      phone.Send("dialogtype Van broke down");
      phone.Send("dialog Submit");
      // The confirmation dialog repeats the typed reason as its message.
      Assert.Contains("\"Reject Dispatch Request?\" \"Van broke down\"", phone.Until("\"Reject Dispatch Request?\""));
      phone.Send("dialog Yes");
      phone.Until(s => DeviceHost.View(s, "lstDispatchRequests") == null);
      Assert.Equal((byte)DestinationDispatchStateEnum.Rejected, parts.DestinationDispatchStateId);
      Assert.Equal("Van broke down", parts.Reason);

      var pallets = _server.State.DispatchRequests.Single(r => r.DestinationDispatchId == 1);
      // Request 1 was never pushed in this test; the cancellation alone puts it on the list,
      // together with its reason.
      phone.Push(pallets, PushNotificationTypes.DestinationDispatchCancellation, "Customer cancelled");
      var cancelled = phone.Until("DispatchState TextView \"Cancelled\"");
      Assert.Contains("DispatchUserComment TextView \"Customer cancelled\"", cancelled);
      phone.Send("row lstDispatchRequests 0");
      // Opening a cancelled row shows the manager's reason, and pressing OK then offers to remove
      // it.
      Assert.Contains("dialog \"Dispatch request cancelled\" \"Customer cancelled\"", phone.Until("\"Dispatch request cancelled\""));
      phone.Send("dialog OK");
      phone.Until("\"Remove Cancelled Dispatch Request?\"");
      phone.Send("dialog Yes");
      // Once the request is removed, neither a dispatch title nor the list remains.
      Assert.Null(DeviceHost.View(phone.Until(s => DeviceHost.View(s, "lstDispatchRequests") == null), "DispatchTitle"));
    }
  }

  public class DispatchDutyTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void TheAssetMenuLogsOnForDutyAndLoggingOffRejectsTheOpenRequests()
    {
      using var phone = new DeviceHost(_server);
      phone.SignInToNorthwind();
      phone.AssetMenu("Van 01 - Sprinter");
      phone.Send("menu Log On for Dispatch");
      // The dispatch page title carries the asset's name, and the server records user 1 as on duty
      // for asset 1.
      Assert.Contains("\"Dispatch - Van 01 - Sprinter\"", phone.Until(s => DeviceHost.Activity(s) == "DispatchActivity"));
      Assert.Equal(1, _server.State.DutyUserByAsset[1]);
      var parts = _server.State.DispatchRequests.Single(r => r.DestinationDispatchId == 2);
      phone.Push(parts, PushNotificationTypes.DestinationDispatchRequest);
      phone.Until("DispatchTitle TextView \"Deliver spare parts to Utrecht\"");

      // Logging off from the toolbar first warns that open requests will be rejected.
      phone.Send("click btn_toolbar_log_off");
      Assert.Contains("\"Log off duty?\" \"Current dispatch requests will be rejected\"", phone.Until("button positive \"Yes\""));
      phone.Send("dialog Yes");
      phone.Until(s => DeviceHost.Activity(s) == "LandingPageActivity");
      // Logging off empties the server's duty map and rejects the open request with a fixed
      // reason.
      Assert.Empty(_server.State.DutyUserByAsset);
      Assert.Equal((byte)DestinationDispatchStateEnum.Rejected, parts.DestinationDispatchStateId);
      Assert.Equal("User logged off duty", parts.Reason);

      phone.AssetMenu("Van 01 - Sprinter");
      // Back on the asset menu, logging on for dispatch is offered again.
      Assert.Contains("item action_assetsDispatchLogon \"Log On for Dispatch\"", phone.Screen());
    }
  }

  public class DispatchDutyTimerTests : IDisposable
  {
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    // Twelve hours after logging on, the dispatch page asks before anything else whether to stay on duty.
    [Fact]
    public void AfterTwelveHoursOnDutyTheDispatchPageOffersToLogOff()
    {
      // The first run logs on. The using block quits the app before the database is edited, so the
      // second run reads the edited timer when it starts.
      using (var phone = new DeviceHost(_server))
      {
        phone.SignInToNorthwind();
        phone.AssetMenu("Van 01 - Sprinter");
        phone.Send("menu Log On for Dispatch");
        phone.Until(s => DeviceHost.Activity(s) == "DispatchActivity");
        // Just after logging on, no dialog is shown.
        Assert.Null(DeviceHost.View(phone.Screen(), "dialog"));
      }

      // The phone as thirteen hours on duty leave it.
      using (var database = new SQLiteConnection(Path.Combine(_server.PhoneFolder, "Documents", "DrataNixDatabase.db3")))
        new StringClient(database).Save(1, StorageKeys.DispatchDutyTimer, DateTime.UtcNow.AddHours(-13).ToString());

      // The second run is the app restarted on the same phone. There is no sign-in because the
      // stored session is used, and the asset menu offers to view requests because duty was kept.
      using (var phone = new DeviceHost(_server))
      {
        phone.AssetMenu("Van 01 - Sprinter");
        phone.Send("menu View Dispatch Requests");
        // Thirteen hours is past the twelve-hour limit, so this prompt comes first. Log Off takes
        // the user off duty on the server.
        Assert.Contains("dialog \"Remain On Duty?\"", phone.Until("button negative \"Log Off\""));
        phone.Send("dialog Log Off");
        phone.Until(s => DeviceHost.Activity(s) == "LandingPageActivity");
        Assert.Empty(_server.State.DutyUserByAsset);
      }
    }
  }

  // The steps the dispatch, push and settings tests share.
  static class DeviceSteps
  {
    // The screen once it shows what the test waits for: the device can report idle before a server's answer is in.
    public static string Until(this DeviceHost phone, Func<string, bool> shown)
    {
      // The screen is checked before any wait, so a state that is already shown returns at once.
      var screen = phone.Screen();
      // The loop runs at most 100 rounds of a "wait 50" command. After that the last screen is
      // returned unchecked, so it is the caller's next assertion or step that fails.
      for (var i = 0; i < 100 && !shown(screen); i++)
      {
        phone.Send("wait 50");
        screen = phone.Screen();
      }
      return screen;
    }

    /// <summary>
    /// This text form waits for the dump to contain the string, quotes included.
    /// </summary>
    public static string Until(this DeviceHost phone, string text) => phone.Until(s => s.Contains(text));

    // Anna in Northwind Logistics, past the what's-new dialog: the landing page.
    public static string SignInToNorthwind(this DeviceHost phone)
    {
      // The step waits for Northwind to be listed but then chooses it by position. Row 1 is the
      // second row, so the seed's order of organisations matters.
      phone.LogIn("anna.driver@northwind.example", "drive-safe-1");
      phone.Until("OrganisationName TextView \"Northwind Logistics\"");
      phone.Send("row lstOrganisations 1");
      // The what's-new dialog appears after choosing. The final wait needs both the landing page
      // shown and the dialog gone.
      phone.Until("buttonAppInfo_Dismiss");
      phone.Send("click buttonAppInfo_Dismiss");
      return phone.Until(s => DeviceHost.Activity(s) == "LandingPageActivity" && DeviceHost.View(s, "buttonAppInfo_Dismiss") == null);
    }

    // Holds the asset's row in the asset list: its menu opens.
    public static void AssetMenu(this DeviceHost phone, string asset)
    {
      // Row indices come from the dump: each match pairs a row number with the name on the line
      // after its status. A matching name elsewhere therefore does not count, and First throws if
      // the asset has no row.
      var rows = Regex.Matches(phone.Until($"assetItem_assetName TextView \"{asset}\""), @"row (\d+)\s+assetItem_status[^\n]*\n\s+assetItem_assetName TextView ""([^""]*)""");
      // A long click on that row opens the asset's context menu.
      phone.Send("longclick lstAssets " + rows.First(m => m.Groups[2].Value == asset).Groups[1].Value);
    }

    // The push message the server sends the assigned user about a dispatch request.
    public static void Push(this DeviceHost phone, DestinationDispatchRequest request, PushNotificationTypes type, string reason = "")
    {
      // Any type other than a request gets the cancellation title.
      var title = type == PushNotificationTypes.DestinationDispatchRequest ? "New dispatch request" : "Dispatch request cancelled";
      // The fields are key=value pairs taken from the server's request, so the push matches what
      // the server holds. The reason is empty unless a cancellation supplies one.
      phone.Send($"push ServerCode=DMEU01 UserId={request.AssignedUserId} OrganisationId={request.OrganisationId} TypeId={(int)type} AssetId={request.AssetId}"
        + $" Latitude={request.Latitude} Longitude={request.Longitude} DateTimeUtcSeconds={request.CreatedDateUtcSeconds} DestinationDispatchId={request.DestinationDispatchId}"
        + $" DestinationDispatchDescription={request.Description} DestinationDispatchLocationText={request.Location} DestinationDispatchReason={reason}"
        + $" Title={title} Message={request.Title}");
    }
  }
}
