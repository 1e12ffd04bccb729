// Stand-in for Xamarin.Essentials' Android platform parts: Platform.Init records the main
// thread's synchronization context for MainThread; DeviceInfo answers from the device the app
// runs on (the device stand-in).
using System;
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
  public static class Platform
  {
    public static void Init(Activity activity, Bundle bundle)
    {
      MainThread.MainContext = System.Threading.SynchronizationContext.Current;
    }
  }

  public static class DeviceInfo
  {
    public static string Name => System.Environment.MachineName;

    public static string Manufacturer => Build.Manufacturer;

    public static string Model => Build.Model;

    public static string VersionString => Build.VERSION.Release;
  }
}
