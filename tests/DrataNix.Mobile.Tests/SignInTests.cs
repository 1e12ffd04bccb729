/*
 * Drives sign-in through a Device wrapper around the app's providers, against a server with
 * several regions. LogIn gives back a map from each region offered to its token result, and Choose
 * picks one, after which the providers answer with that region's user and data. The tests cover
 * accounts in one or two regions, a one-time code followed by a trusted device, refused
 * credentials, a server that drops the session, and a cached region list that goes stale.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Storage.Interface;
using Newtonsoft.Json;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // Sign-in through UserProvider and ApiProvider against both regions of the server stand-in.
  public class SignInTests : IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server, freed again in
    /// Dispose.
    /// </summary>
    readonly TestServer _server = new TestServer();

    public void Dispose() => _server.Dispose();

    [Fact]
    public void ARegionThatRefusesTheAccountIsDroppedAndEachRegionOfTheAccountIsOffered()
    {
      var device = new Device(_server);
      device.Start();

      // Anna's account is refused by every region but Europe, so only Europe stays in the map.
      var annasRegions = device.LogIn("anna.driver@northwind.example", "drive-safe-1");
      Assert.Equal(new[] { "Europe" }, annasRegions.Keys.Select(a => a.Name));
      Assert.False(string.IsNullOrEmpty(annasRegions.Values.Single().AccessToken));

      var beasRegions = device.LogIn("bea.both@fleet.example", "two-regions-3");
      // Sorted, since the two regions may answer in either order.
      Assert.Equal(new[] { "Europe", "United States" }, beasRegions.Keys.Select(a => a.Name).OrderBy(n => n));
      Assert.All(beasRegions.Values, token => Assert.False(string.IsNullOrEmpty(token.AccessToken)));

      device.Choose("United States");
      // After choosing the United States the user and organisation come from that region: user 3
      // and organisation 3 only.
      Assert.Equal(3, device.Get<IUserProvider>().GetAuthenticatedUser().Id);
      Assert.Equal(new[] { 3 }, device.Get<IOrganisationProvider>().LoadAllWithAssets().Select(o => o.Id));
    }

    [Fact]
    public void AOneTimeCodeIsAskedOnceAndTheTrustedDeviceSignsInWithoutOne()
    {
      var device = new Device(_server);
      device.Start();
      const string email = "otto.secure@northwind.example", password = "otp-please-2";

      // Without a code the single region answers with no session: Has2FaDependency is set and Uri
      // carries the OtpMissing error number.
      var asked = device.LogIn(email, password).Single();
      Assert.True(asked.Value.Has2FaDependency);
      Assert.Equal((int)ApiResponseErrorEnum.OtpMissing, asked.Value.Uri);
      // The server prints the code to its console; the braces are doubled so the interpolated
      // string hands {6} to the regex, matching six digits.
      var code = Regex.Match(_server.Console.ToString(), $@"OTP for {email}: (\d{{6}})").Groups[1].Value;

      var withCode = device.LogIn(email, password, code).Single();
      Assert.False(string.IsNullOrEmpty(withCode.Value.AccessToken));
      Assert.False(string.IsNullOrEmpty(withCode.Value.TrustedDeviceToken));
      device.Choose("Europe");
      Assert.Equal(2, device.Get<IUserProvider>().GetAuthenticatedUser().Id);

      // The third sign-in needs no code, and the console still holds a single OTP line, so no
      // second code was issued.
      var trusted = device.LogIn(email, password).Single();
      Assert.False(trusted.Value.Has2FaDependency);
      Assert.False(string.IsNullOrEmpty(trusted.Value.AccessToken));
      Assert.Single(Regex.Matches(_server.Console.ToString(), "OTP for"));
    }

    [Fact]
    public void AWrongPasswordGivesTheServersMessageAndAnUnknownAccountNoRegion()
    {
      var device = new Device(_server);
      device.Start();

      // A wrong password still gives the region, with no access token and the server's own text in
      // UriMessage.
      var refused = device.LogIn("anna.driver@northwind.example", "wrong-password").Single();
      Assert.Null(refused.Value.AccessToken);
      Assert.Equal("The email or password is incorrect.", refused.Value.UriMessage);

      // An unknown account gives no region at all: LogIn throws, with
      // UserNotAuthenticatedException inside the AggregateException.
      var unknown = Assert.Throws<AggregateException>(() => device.LogIn("nobody@northwind.example", "drive-safe-1"));
      Assert.Equal("Unable to login with the provided credentials", Assert.IsType<UserNotAuthenticatedException>(unknown.InnerException).Message);
    }

    [Fact]
    public void ARefusedTokenSignsOutAndAForbiddenListIsNoData()
    {
      var viewer = new Device(_server).SignIn("lee.viewer@northwind.example", "view-only-6");
      Assert.NotEmpty(viewer.Get<IAssetProvider>().LoadAll());
      // The viewer may list assets, but the departments, drivers and projects it is refused come
      // back as null.
      Assert.Null(viewer.Get<IDepartmentProvider>().LoadForOrganisation());
      Assert.Null(viewer.Get<IDriverProvider>().LoadForOrganisation());
      Assert.Null(viewer.Get<IProjectProvider>().LoadForOrganisation());

      // Clearing the server's sessions makes it refuse the token the device holds.
      _server.Change(state => state.Sessions.Clear());
      var refused = Assert.Throws<AggregateException>(() => viewer.Get<IOrganisationProvider>().LoadAllWithAssets(true));
      Assert.IsType<UserNotAuthenticatedException>(refused.InnerException);

      var restarted = new Device(_server);
      // The stored sign-in carries over to a new Device before Start; after Start the refused
      // token has signed it out.
      Assert.True(restarted.Get<IUserProvider>().IsAuthenticated());
      restarted.Start();
      Assert.False(restarted.Get<IUserProvider>().IsAuthenticated());
    }

    [Fact]
    public void TheRegionListIsKeptForDaysAndARegionNoLongerListedAsksForANewSignIn()
    {
      new Device(_server).SignIn("anna.driver@northwind.example", "drive-safe-1");
      _server.Change(state =>
      {
        // Europe is dropped and the United States made the default.
        state.Regions.RemoveAll(r => r.Prefix == "eu");
        state.Regions.Single(r => r.Prefix == "us").IsDefault = true;
      });

      var restarted = new Device(_server);
      restarted.Start();
      // Right after the change the cached list is still used, with Europe, and the user stays
      // signed in.
      Assert.Equal(new[] { "Europe", "QA", "United States" }, restarted.Get<IApiProvider>().GetPossibleApiEndpoints().Select(a => a.Name));
      Assert.True(restarted.Get<IUserProvider>().IsAuthenticated());

      var strings = restarted.Get<IStringClient>();
      var list = JsonConvert.DeserializeObject<ApiDetailList>(strings.Load(StorageKeys.ApiEndpoints));
      // Moves the last load 16 days back so the cached list counts as stale without waiting.
      list.LastLoadUtc = DateTime.UtcNow.AddDays(-16);
      strings.Save(StorageKeys.ApiEndpoints, JsonConvert.SerializeObject(list));

      var afterDays = new Device(_server);
      afterDays.Start();
      // After the reload Europe is gone, the current region falls to the new default DMUS01, and
      // the user who signed in on Europe is signed out.
      Assert.Equal(new[] { "QA", "United States" }, afterDays.Get<IApiProvider>().GetPossibleApiEndpoints().Select(a => a.Name));
      Assert.Equal("DMUS01", afterDays.Get<IApiProvider>().CurrentApi.Code);
      Assert.False(afterDays.Get<IUserProvider>().IsAuthenticated());
    }
  }
}
