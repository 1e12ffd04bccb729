// Stand-in for Xamarin.Essentials.Geolocation: the position is the one the device host was
// given with its location command; with none given there is no fix (null).
using System;
using System.Threading.Tasks;
using Android.StandIn;

namespace Xamarin.Essentials
{
  public enum GeolocationAccuracy
  {
    Default,
    Lowest,
    Low,
    Medium,
    High,
    Best
  }

  public class GeolocationRequest
  {
    public GeolocationRequest(GeolocationAccuracy accuracy) => DesiredAccuracy = accuracy;

    public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) : this(accuracy) => Timeout = timeout;

    public GeolocationAccuracy DesiredAccuracy { get; }

    public TimeSpan Timeout { get; }
  }

  public class Location
  {
    public Location(double latitude, double longitude)
    {
      Latitude = latitude;
      Longitude = longitude;
    }

    public double Latitude { get; }

    public double Longitude { get; }
  }

  public class FeatureNotEnabledException : InvalidOperationException
  {
    public FeatureNotEnabledException(string message) : base(message)
    {
    }
  }

  public class PermissionException : UnauthorizedAccessException
  {
    public PermissionException(string message) : base(message)
    {
    }
  }

  public static class Geolocation
  {
    /// <summary>
    /// Ignores accuracy and timeout and never throws, unlike Xamarin.Essentials, which applies both
    /// and throws when location is disabled or denied.
    /// </summary>
    public static Task<Location> GetLocationAsync(GeolocationRequest request) =>
      Task.FromResult(Phone.Location is var (latitude, longitude) ? new Location(latitude, longitude) : null);
  }
}
