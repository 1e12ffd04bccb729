namespace DrataNix.Mobile.Common.Utilities
{
  public class UnitOfLength
  {
    readonly double _fromMilesFactor;

    /// <summary>
    /// Private, so only the static instances below exist.
    /// </summary>
    UnitOfLength(double fromMilesFactor)
    {
      _fromMilesFactor = fromMilesFactor;
    }

    /// <summary>
    /// For example, Kilometers.ConvertFromMiles(2) returns 3.218688.
    /// </summary>
    public double ConvertFromMiles(double input)
    {
      return input * _fromMilesFactor;
    }

    // Source: Google "miles in kilometers"
    public static UnitOfLength Kilometers = new UnitOfLength(1.609344);

    // Source: Google "kilometer in meter"
    public static UnitOfLength Meters = new UnitOfLength(1609.344);

    // Source: Google "miles in nautical mile"
    public static UnitOfLength NauticalMiles = new UnitOfLength(0.8684);

    public static UnitOfLength Miles = new UnitOfLength(1);
  }
}
