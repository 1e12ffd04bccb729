// Stand-in for Xamarin.Essentials.MainThread: posts to the app's main thread, whose
// synchronization context Platform.Init records; with none recorded the action runs at once.
using System;
using System.Threading;

namespace Xamarin.Essentials
{
  public static class MainThread
  {
    internal static SynchronizationContext MainContext;

    public static void BeginInvokeOnMainThread(Action action)
    {
      if (MainContext == null || SynchronizationContext.Current == MainContext)
        action();
      else
        MainContext.Post(_ => action(), null);
    }
  }
}
