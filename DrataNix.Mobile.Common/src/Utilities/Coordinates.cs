/*
 * Holds a latitude and longitude pair and computes the compass bearing from one point to another.
 * AngleTo uses the rhumb-line method: it takes the difference of the Mercator-projected latitudes
 * and the longitude difference, wraps that difference to the shorter way round, and turns atan2 of
 * the two into a 0 to 360 degree bearing.
 */
using System;

namespace DrataNix.Mobile.Common.Utilities
{
  public class Coordinates
  {
    public double Latitude { get; private set; }
    public double Longitude { get; private set; }
    public double Bearing { get; private set; }

    public Coordinates(double latitude,
                       double longitude)
    {
      Latitude = latitude;
      Longitude = longitude;
    }
  }

  public static class CoordinatesAngleExtensions
  {
    // Via https://stackoverflow.com/questions/23149443/determine-cardinal-heading-to-geocoordinate-from-north-america
    // Adapted from https://stackoverflow.com/questions/3225274/what-is-the-formula-for-calculating-the-direction-of-a-bearing/3225443
    public static double AngleTo(this Coordinates baseCoordinates,
                                 Coordinates targetCoordinates)
    {
      var blat = ToRadians(targetCoordinates.Latitude);
      var Lat2 = ToRadians(baseCoordinates.Latitude);
      var DLon = ToRadians(targetCoordinates.Longitude - baseCoordinates.Longitude);
      // Mercator-projected latitude difference, target minus base, in radians.
      var Lmay = Math.Log(Math.Tan(blat / 2.0 + Math.PI / 4.0) / Math.Tan(Lat2 / 2.0 + Math.PI / 4.0));
      // A longitude difference beyond 180 degrees is taken the other way round, e.g. 350 degrees
      // east becomes 10 degrees west.
      if (Math.Abs(DLon) > Math.PI)
      {
        DLon = DLon > 0
                 ? -(2.0 * Math.PI - DLon)
                 : 2.0 * Math.PI + DLon;
      }

      return ToBearing(Math.Atan2(DLon,
                                  Lmay));
    }

    public static double ToRadians(double degrees)
    {
      return degrees * (Math.PI / 180);
    }

    public static double ToDegrees(double radians)
    {
      return radians * 180 / Math.PI;
    }

    /// <summary>
    /// Adding 360 before the modulo maps atan2's -180 to 180 range onto 0 to 360, e.g. -90 gives
    /// 270.
    /// </summary>
    public static double ToBearing(double radians)
    {
      // convert radians to degrees (as bearing: 0...360)
      return (ToDegrees(radians) + 360) % 360;
    }
  }
}
