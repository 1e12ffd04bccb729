// Stand-in for Xamarin.Essentials.MainThread: posts to the app's main thread, whose
// synchronization context Platform.Init records (before that, the device's main looper's);
// with none the action runs at once.
using System;
using System.Threading;

namespace Xamarin.Essentials
{
  public static class MainThread
  {
    internal static SynchronizationContext MainContext;

    public static void BeginInvokeOnMainThread(Action action)
    {
      var context = MainContext ?? Android.OS.Looper.MainLooper?.Context;
      if (context == null || SynchronizationContext.Current == context)
        action();
      else
        context.Post(_ => action(), null);
    }
  }
}
