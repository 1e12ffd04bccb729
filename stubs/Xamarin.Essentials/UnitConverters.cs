// Stand-in for Xamarin.Essentials.UnitConverters: the unit arithmetic the app uses.
using System;

namespace Xamarin.Essentials
{
  /// <summary>
  /// Unit arithmetic on doubles: metres to international feet, kilometres to and from miles, and
  /// haversine distances on a 6371 km sphere.
  /// </summary>
  public static class UnitConverters
  {
    const double MetersPerInternationalFoot = 0.3048;
    const double KilometersPerMile = 1.609344;
    const double MeanEarthRadiusInKilometers = 6371.0;

    public static double MetersToInternationalFeet(double meters) => meters / MetersPerInternationalFoot;

    public static double KilometersToMiles(double kilometers) => kilometers / KilometersPerMile;

    public static double MilesToKilometers(double miles) => miles * KilometersPerMile;

    static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;

    // Great-circle (haversine) distance between two coordinates.
    public static double CoordinatesToKilometers(double lat1, double lon1, double lat2, double lon2)
    {
      var dLat = DegreesToRadians(lat2 - lat1);
      var dLon = DegreesToRadians(lon2 - lon1);
      var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
              Math.Cos(DegreesToRadians(lat1)) * Math.Cos(DegreesToRadians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
      return MeanEarthRadiusInKilometers * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
  }
}
