/*
 * Gives the app a stable device ID: the value stored in Preferences under device_id, or, when that
 * is missing or blank, a new GUID string that is saved there and returned.
 */
using System;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Common.Utilities
{
  public static class PhoneManager
  {
    private static string _deviceId = string.Empty;

    public static string GetDeviceId()
    {
      _deviceId = Preferences.Get("device_id", string.Empty);

      if (!string.IsNullOrWhiteSpace(_deviceId))
      {
        return _deviceId;
      }

      _deviceId = Guid.NewGuid().ToString();
      Preferences.Set("device_id", _deviceId);

      return _deviceId;
    }
  }
}
