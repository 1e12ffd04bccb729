// Stand-in for Xamarin.Essentials' compass: the device stand-in has no magnetometer, so
// starting it fails as it does on a phone without that sensor.
using System;

namespace Xamarin.Essentials
{
  public enum SensorSpeed
  {
    Default,
    UI,
    Game,
    Fastest
  }

  public class FeatureNotSupportedException : NotSupportedException
  {
    public FeatureNotSupportedException(string message) : base(message)
    {
    }
  }

  public readonly struct CompassData
  {
    public CompassData(double headingMagneticNorth) => HeadingMagneticNorth = headingMagneticNorth;

    public double HeadingMagneticNorth { get; }
  }

  public class CompassChangedEventArgs : EventArgs
  {
    public CompassChangedEventArgs(CompassData reading) => Reading = reading;

    public CompassData Reading { get; }
  }

  public static class Compass
  {
    public static event EventHandler<CompassChangedEventArgs> ReadingChanged;

    public static bool IsMonitoring { get; private set; }

    public static void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter)
    {
      throw new FeatureNotSupportedException("This device has no compass.");
    }

    public static void Stop()
    {
      IsMonitoring = false;
    }
  }
}
