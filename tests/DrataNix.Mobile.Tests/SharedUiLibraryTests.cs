/*
 * Calls SharedUi's geofence and geocoding loaders directly on a signed-in Device whose platform UI
 * is swapped for a proxy that answers every call with a default value. Each loader reports through
 * failure, success and timeout callbacks, and Await turns them into a blocking wait with a result
 * the test can assert on. The geocoding key is fetched first because the address lookup takes it
 * as an argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Ui;
using Xunit;

namespace DrataNix.Mobile.Tests
{
  // The SharedUi calls that no screen makes (geofences, geocoding), through the library as
  // the app joins it; the platform side answers nothing (no dialog, always in the background).
  public class SharedUiLibraryTests
  {
    /// <summary>
    /// Every IPlatformUi method called on the proxy lands in Invoke, so no dialog is shown and no
    /// platform answer is given.
    /// </summary>
    public class SilentPlatformUi : DispatchProxy
    {
      /// <summary>
      /// Value-type returns get their default (false for bool, 0 for int); reference types and void
      /// get null. The void check is needed because Activator.CreateInstance cannot build void.
      /// </summary>
      protected override object Invoke(MethodInfo targetMethod, object[] args) =>
        targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType) : null;
    }

    /// <summary>
    /// Binds the success and failure callbacks to one TaskCompletionSource; Task.Result then gives
    /// the value, or rethrows the failure wrapped in an AggregateException.
    /// </summary>
    static T Await<T>(Action<Action<T>, Action<Exception>> call)
    {
      var result = new TaskCompletionSource<T>();
      call(r => result.SetResult(r), e => result.SetException(e));
      // Fails the test with this message if neither callback fires within 20 seconds.
      Assert.True(result.Task.Wait(TimeSpan.FromSeconds(20)), "SharedUi did not answer");
      return result.Task.Result;
    }

    [Fact]
    public void TheOrganisationsGeofencesAndAPlacesAddressAreLoaded()
    {
      using var server = new TestServer();
      var device = new Device(server).SignIn("anna.driver@northwind.example", "drive-safe-1");
      device.Use(DispatchProxy.Create<IPlatformUi, SilentPlatformUi>());
      var sharedUi = device.Get<SharedUi>();

      // The timeout callback is routed into the failure path as a TimeoutException, so a timeout
      // ends the wait at once instead of running out the 20 seconds.
      var geoFences = Await<List<GeoFence>>((done, failed) => sharedUi.LoadGeoFences(null, true, failed, done, () => failed(new TimeoutException())));
      // The names are sorted so the check does not depend on the order the server sends them in.
      Assert.Equal(new[] { "Dam Square", "Northwind Depot", "Schiphol Cargo Zone" }, geoFences.Select(f => f.Name).OrderBy(n => n));

      var key = Await<string>((done, failed) => sharedUi.LoadGeocodingApiKey(null, true, failed, done, () => failed(new TimeoutException())));
      var address = Await<GeocodingAddress>((done, failed) => sharedUi.LoadGeocodingAddress(null, true, "dam square", key, failed, done, () => failed(new TimeoutException())));
      Assert.Equal("OK", address.status);
      var place = Assert.Single(address.results);
      Assert.Equal("Dam Square, Amsterdam, Netherlands", place.formatted_address);
      // The latitude comes as a string; invariant parsing keeps its decimal point valid under any
      // culture, and precision 4 compares after rounding to four decimals.
      Assert.Equal(52.3731, double.Parse(place.geometry.location.lat, System.Globalization.CultureInfo.InvariantCulture), 4);
    }
  }
}
