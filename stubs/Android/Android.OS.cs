// Stand-in for Mono.Android's Android.OS and Android.Runtime: the main thread's message loop
// (Looper, with the SynchronizationContext that Xamarin installs on it), Bundle, Build; Android.Security.Keystore's UserNotAuthenticatedException.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Android.Runtime
{
  public enum JniHandleOwnership
  {
    DoNotTransfer,
    TransferLocalRef,
    TransferGlobalRef
  }

  public interface IJavaObject
  {
    IntPtr Handle { get; }
  }

  [AttributeUsage(AttributeTargets.All)]
  public sealed class GeneratedEnumAttribute : Attribute
  {
  }

  public static class ResourceIdManager
  {
    // The generated Resource constants are already final here.
    public static void UpdateIdValues()
    {
    }
  }

  public static class Extensions
  {
    // A cast as JavaCast does it: the wrong type throws InvalidCastException.
    public static T JavaCast<T>(this IJavaObject instance) where T : class, IJavaObject => (T)instance;
  }
}

namespace Android.OS
{
  // The main thread's message queue: work posted with an optional delay, run in due order.
  public sealed class Looper : Java.Lang.Object
  {
    readonly object _lock = new object();
    readonly List<(DateTime Due, long Seq, Action Action)> _queue = new List<(DateTime, long, Action)>();
    long _seq;
    bool _running;

    public static Looper MainLooper { get; private set; }

    public Thread Thread { get; private set; }

    // Raised on the main thread for an exception that escapes posted work.
    public static event Action<Exception> UncaughtException;

    internal SynchronizationContext Context { get; private set; }

    public static void PrepareMainLooper()
    {
      MainLooper = new Looper { Thread = Thread.CurrentThread };
      MainLooper.Context = new LooperSynchronizationContext(MainLooper);
      SynchronizationContext.SetSynchronizationContext(MainLooper.Context);
    }

    internal bool IsCurrentThread => Thread == Thread.CurrentThread;

    internal void Post(Action action, long delayMillis = 0)
    {
      lock (_lock)
      {
        _queue.Add((DateTime.UtcNow.AddMilliseconds(delayMillis), _seq++, action));
        Monitor.PulseAll(_lock);
      }
    }

    // True when nothing is queued or being run, and nothing falls due within the quiet period.
    public bool IsIdle(TimeSpan quiet)
    {
      lock (_lock)
      {
        var limit = DateTime.UtcNow + quiet;
        return !_running && _queue.All(m => m.Due > limit);
      }
    }

    public static void Loop()
    {
      var looper = MainLooper;
      while (true)
      {
        Action action;
        lock (looper._lock)
        {
          looper._running = false;
          while (true)
          {
            var now = DateTime.UtcNow;
            var next = looper._queue.OrderBy(m => m.Due).ThenBy(m => m.Seq).FirstOrDefault();
            if (next.Action != null && next.Due <= now)
            {
              looper._queue.Remove(next);
              action = next.Action;
              break;
            }
            Monitor.Wait(looper._lock, next.Action == null ? Timeout.InfiniteTimeSpan : next.Due - now);
          }
          looper._running = true;
        }
        try
        {
          action();
        }
        catch (Exception ex)
        {
          UncaughtException?.Invoke(ex);
        }
      }
    }
  }

  public sealed class LooperSynchronizationContext : SynchronizationContext
  {
    readonly Looper _looper;

    public LooperSynchronizationContext(Looper looper) => _looper = looper;

    public override void Post(SendOrPostCallback d, object state) => _looper.Post(() => d(state));

    public override void Send(SendOrPostCallback d, object state)
    {
      if (_looper.IsCurrentThread)
      {
        d(state);
        return;
      }
      using var done = new ManualResetEventSlim();
      Exception error = null;
      _looper.Post(() =>
      {
        try { d(state); }
        catch (Exception ex) { error = ex; }
        finally { done.Set(); }
      });
      done.Wait();
      if (error != null)
        throw error;
    }
  }

  public class Bundle : Java.Lang.Object
  {
    readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    public bool ContainsKey(string key) => _values.ContainsKey(key);

    public string GetString(string key) => _values.TryGetValue(key, out var v) ? v as string : null;

    public int GetInt(string key) => _values.TryGetValue(key, out var v) && v is int i ? i : 0;

    internal void Put(string key, object value) => _values[key] = value;

    internal object Get(string key) => _values.TryGetValue(key, out var v) ? v : null;
  }

  public static class Environment
  {
    public const string DirectoryPictures = "Pictures";
  }

  // Thread and VM policies: the device stand-in checks none.
  public static class StrictMode
  {
    public static void SetVmPolicy(VmPolicy policy)
    {
    }

    public class VmPolicy : Java.Lang.Object
    {
      public class Builder : Java.Lang.Object
      {
        public VmPolicy Build() => new VmPolicy();
      }
    }
  }

  public enum BuildVersionCodes
  {
    M = 23,
    Q = 29
  }

  public static class Build
  {
    // The device stand-in names itself; its maker is unknown, as Build.UNKNOWN reports.
    public static string Model => "AndroidHost";

    public static string Manufacturer => "unknown";

    public static class VERSION
    {
      public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;

      public static string Release => "10";
    }
  }
}

namespace Android.Security.Keystore
{
  public class UserNotAuthenticatedException : Exception
  {
  }
}
