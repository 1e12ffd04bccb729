// Stand-in for the phone itself: what the Android system keeps for the app (the installed
// package and its resources, the activity stack, dialogs, toasts, notifications, intents
// handed to other apps) and what the device host hands it (camera picture, scanned code,
// position, push messages, signature, a finger on the sensor).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.StandIn
{
  public static class Phone
  {
    static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
    static Dictionary<string, string> _values;

    public static string PackageName { get; set; } = "";
    public static string VersionName { get; set; } = "";
    public static string Label { get; set; } = "";
    public static Dictionary<string, string> MetaData { get; } = new Dictionary<string, string>();
    public static string ResourcesFolder { get; set; } = "";
    public static string DataFolder { get; set; } = Path.GetTempPath();
    public static Type ResourceClass { get; set; }
    public static Type MessagingService { get; set; }

    public static List<Activity> Activities { get; } = new List<Activity>();
    public static List<Dialog> Dialogs { get; } = new List<Dialog>();
    public static List<string> Toasts { get; } = new List<string>();
    public static List<string> Opened { get; } = new List<string>();
    public static SortedDictionary<int, Notification> Notifications { get; } = new SortedDictionary<int, Notification>();
    public static Widget.PopupMenu OpenPopup { get; set; }

    // A camera or scanner app that the app is waiting on.
    public static (Activity Caller, int RequestCode, string Output)? PendingCamera { get; set; }
    public static System.Threading.Tasks.TaskCompletionSource<ZXing.Result> PendingScan { get; set; }

    // The position the host gave with its location command; null until then.
    public static (double Latitude, double Longitude)? Location { get; set; }

    // The fingerprint sensor: whether the host's start enrolled a finger.
    public static bool FingerprintEnrolled { get; set; }

    /// <summary>
    /// The token is a random id made once per run, not one issued by Firebase.
    /// </summary>
    public static string FirebaseToken { get; } = Guid.NewGuid().ToString("N");

    public static Activity CurrentActivity => Activities.LastOrDefault(a => !a.IsFinishing);

    // The dialog in front: the newest of the activity in front, as a dialog belongs to its activity's window.
    public static Dialog TopDialog => Dialogs.LastOrDefault(d => !(d.Context is Activity activity) || activity == CurrentActivity);

    public static void Post(Action action, long delayMillis = 0) => Looper.MainLooper.Post(action, delayMillis);

    static Dictionary<string, Type> _types;
    static int _assemblies;

    // A type of the app or of the stand-in by its full name, any case.
    internal static Type FindType(string fullName)
    {
      var assemblies = AppDomain.CurrentDomain.GetAssemblies();
      if (_types == null || _assemblies != assemblies.Length)
      {
        _assemblies = assemblies.Length;
        _types = new Dictionary<string, Type>();
        foreach (var assembly in assemblies.Where(a => !a.IsDynamic))
        {
          Type[] types;
          try
          {
            types = assembly.GetTypes();
          }
          catch (ReflectionTypeLoadException ex)
          {
            types = ex.Types.Where(t => t != null).ToArray();
          }
          foreach (var t in types.Where(t => t.FullName != null))
            _types.TryAdd(t.FullName.Replace('+', '.').ToLowerInvariant(), t);
        }
      }
      return _types.TryGetValue(fullName.ToLowerInvariant(), out var type) ? type : null;
    }

    // Resources: the app's generated Resource class and its Resources folder.
    static void IndexResources()
    {
      if (_names.Count > 0 || ResourceClass == null)
        return;
      foreach (var kind in ResourceClass.GetNestedTypes())
        foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
          _names.TryAdd((int)field.GetValue(null), kind.Name.ToLowerInvariant() + "/" + field.Name);
    }

    public static int ResourceId(string type, string name)
    {
      var kind = ResourceClass?.GetNestedTypes().FirstOrDefault(t => string.Equals(t.Name, type == "anim" ? "Animation" : type == "attr" ? "Attribute" : type, StringComparison.OrdinalIgnoreCase));
      var field = kind?.GetField(name.Replace('.', '_'), BindingFlags.Public | BindingFlags.Static);
      return field != null ? (int)field.GetValue(null) : 0;
    }

    // "kind/name" of a resource id, e.g. "id/btnLogin", "layout/ActivityLogin"; null when unknown.
    public static string ResourceName(int id)
    {
      IndexResources();
      return _names.TryGetValue(id, out var name) ? name : null;
    }

    public static string IdName(int id) => ResourceName(id) is string n && n.StartsWith("id/") ? n.Substring(3) : null;

    public static XElement LoadXml(string folder, string name)
    {
      var path = Path.Combine(ResourcesFolder, folder, name + ".xml");
      if (!File.Exists(path))
        path = Directory.GetFiles(Path.Combine(ResourcesFolder, folder), "*.xml").First(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
      return XElement.Load(path);
    }

    // "@string/x" (or a literal) as text; values from Resources/values/*.xml.
    public static string StringValue(string reference)
    {
      if (reference == null || !reference.StartsWith("@"))
        return reference;
      if (_values == null)
      {
        _values = new Dictionary<string, string>();
        var folder = Path.Combine(ResourcesFolder, "values");
        if (Directory.Exists(folder))
          foreach (var file in Directory.GetFiles(folder, "*.xml"))
            foreach (var e in XElement.Load(file).Elements().Where(e => e.Attribute("name") != null))
              _values[e.Name.LocalName + "/" + e.Attribute("name").Value] = e.Value;
      }
      var key = reference.TrimStart('@', '+');
      return _values.TryGetValue(key, out var value) ? StringValue(value) : reference;
    }

    public static int ColorValue(int id)
    {
      var value = StringValue("@" + ResourceName(id));
      return value != null && value.StartsWith("#") ? Graphics.Color.ParseColor(value).ToArgb() : 0;
    }

    // Activities: the back stack, launched and finished on the main thread as Android does.
    internal static void StartActivity(Activity caller, Intent intent, int requestCode)
    {
      if (intent.Component == null)
      {
        // No camera app is started for image capture: the caller is only paused and waits for the
        // host's Camera or Back command to give it a result.
        if (intent.Action == Provider.MediaStore.ActionImageCapture && caller != null)
        {
          PendingCamera = (caller, requestCode, ((Net.Uri)intent.GetExtra(Provider.MediaStore.ExtraOutput)).Path);
          Post(() => caller.PerformPause());
          return;
        }
        // An implicit intent other than image capture is only recorded in Opened; Android would
        // hand it to another app, or throw ActivityNotFoundException when none can handle it.
        Opened.Add(intent.ToString());
        return;
      }
      Post(() => Launch(caller, intent, requestCode));
    }

    static void Launch(Activity caller, Intent intent, int requestCode)
    {
      var previous = CurrentActivity;
      var cleared = new List<Activity>();
      if (intent.Flags.HasFlag(ActivityFlags.ClearTask) && intent.Flags.HasFlag(ActivityFlags.NewTask))
        cleared.AddRange(Activities);
      else if (intent.Flags.HasFlag(ActivityFlags.ClearTop) && Activities.FindLastIndex(a => a.GetType() == intent.Component) is var index && index >= 0)
        cleared.AddRange(Activities.Skip(index));
      if (previous != null && previous.IsResumed)
        previous.PerformPause();
      var activity = (Activity)Activator.CreateInstance(intent.Component);
      activity.Intent = intent;
      activity.Caller = caller;
      activity.RequestCode = requestCode;
      Activities.Add(activity);
      activity.PerformCreate();
      if (!activity.IsFinishing)
        activity.PerformResume();
      foreach (var old in cleared)
      {
        old.Finish();
      }
      if (previous != null && !previous.IsFinishing && !cleared.Contains(previous))
        previous.PerformStop();
    }

    internal static void Finished(Activity activity)
    {
      if (!Activities.Contains(activity))
        return;
      var wasTop = activity == Activities.Last();
      if (activity.IsResumed)
        activity.PerformPause();
      Activities.Remove(activity);
      if (activity.RequestCode >= 0 && activity.Caller != null && Activities.Contains(activity.Caller))
        activity.Caller.PerformActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
      if (wasTop && CurrentActivity is Activity below && !below.IsResumed)
        below.PerformResume();
      activity.PerformDestroy();
    }

    // The host's commands, each run on the main thread.
    public static void Back()
    {
      if (TopDialog is Dialog dialog)
      {
        if (dialog.Cancelable)
          dialog.Cancel();
        return;
      }
      if (OpenPopup != null)
      {
        OpenPopup.Dismiss();
        return;
      }
      if (PendingScan != null)
      {
        var scan = PendingScan;
        PendingScan = null;
        scan.SetResult(null);
        return;
      }
      if (PendingCamera is var (caller, code, _))
      {
        PendingCamera = null;
        caller.PerformActivityResult(code, Result.Canceled, null);
        caller.PerformResume();
        return;
      }
      CurrentActivity?.OnBackPressed();
    }

    public static void Camera(string imageFile)
    {
      var (caller, code, output) = PendingCamera ?? throw new InvalidOperationException("the camera is not open");
      PendingCamera = null;
      File.Copy(imageFile, output, true);
      caller.PerformActivityResult(code, Result.Ok, null);
      caller.PerformResume();
    }

    // A finger on the sensor of the open biometric prompt: the enrolled one, or another.
    public static void Finger(bool enrolled)
    {
      var prompt = TopDialog as AndroidX.Biometric.BiometricPrompt.PromptDialog ?? throw new InvalidOperationException("no biometric prompt is open");
      prompt.Touch(enrolled && FingerprintEnrolled);
    }

    public static void Scan(string text, ZXing.BarcodeFormat format)
    {
      var scan = PendingScan ?? throw new InvalidOperationException("the scanner is not open");
      PendingScan = null;
      scan.SetResult(new ZXing.Result(text, System.Text.Encoding.UTF8.GetBytes(text), null, format));
    }

    // A push message: the app's messaging service is created for it, as the system does.
    public static void Push(IDictionary<string, string> data)
    {
      // Each push creates a new instance of the service type here, while Android reuses a service
      // instance that is already running.
      var service = (Firebase.Messaging.FirebaseMessagingService)Activator.CreateInstance(MessagingService ?? throw new InvalidOperationException("the app has no messaging service"));
      service.OnMessageReceived(new Firebase.Messaging.RemoteMessage(data));
    }

    public static void DeliverToken()
    {
      if (MessagingService != null)
        ((Firebase.Messaging.FirebaseMessagingService)Activator.CreateInstance(MessagingService)).OnNewToken(FirebaseToken);
    }
  }
}
