/*
 * Wraps the Xamarin.Essentials compass so the latest magnetic-north heading is kept in Heading,
 * with ToggleCompass starting or stopping monitoring at UI speed.
 */
using System;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Common.Utilities
{
  public class DeviceCompass
  {
    const SensorSpeed Speed = SensorSpeed.UI;

    public double Heading { get; private set; }

    public DeviceCompass()
    {
      // Subscribing here lets readings update Heading as soon as monitoring starts.
      Compass.ReadingChanged += Compass_ReadingChanged;
    }

    public void ToggleCompass()
    {
      try
      {
        if (Compass.IsMonitoring == true)
        {
          // After stopping, Heading keeps its last value; it stays 0 if no reading ever arrived.
          Compass.ReadingChanged -= Compass_ReadingChanged;
          Compass.Stop();
        }
        else
        {
          // Removing before adding leaves exactly one subscription, since the constructor already
          // subscribed and removing an absent handler does nothing.
          Compass.ReadingChanged -= Compass_ReadingChanged;
          Compass.ReadingChanged += Compass_ReadingChanged;
          // The true argument asks the compass to smooth readings with a low-pass filter.
          Compass.Start(Speed,
                        true);
        }
      }
      catch (FeatureNotSupportedException)
      {
        // Feature not supported on device
      }
      catch (Exception)
      {
        // Other error has occurred.   
      }
    }

    void Compass_ReadingChanged(object sender, CompassChangedEventArgs e)
    {
      Heading = e.Reading.HeadingMagneticNorth;
    }
  }
}
