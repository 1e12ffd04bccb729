// Stand-in for Mono.Android's Android.Content (Context, Intent, preferences), Android.Content.PM
// (package manager, application info) and Android.Content.Res (resources), answering from the
// app's manifest and Resources folder as the device was given them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Content.PM;
using Android.Content.Res;
using Android.StandIn;

namespace Android.Content
{
  /// <summary>
  /// Context answers package, metadata and resource questions from the phone's data. An Intent
  /// keeps its extras in a Bundle and reads them back typed, giving null or the default on a type
  /// mismatch. PackageManager builds the application info once, with metadata values typed as int,
  /// bool or string in that order, and returns the cached copy afterwards.
  /// </summary>
  public abstract class Context : Java.Lang.Object
  {
    public const string InputMethodService = "input_method";
    public const string NotificationService = "notification";

    public virtual string PackageName => Phone.PackageName;

    public virtual PackageManager PackageManager => PackageManager.Instance;

    public virtual ApplicationInfo ApplicationInfo => PackageManager.Instance.GetApplicationInfo(Phone.PackageName, PackageInfoFlags.MetaData);

    public virtual Context ApplicationContext => Application.Context;

    public virtual Resources Resources => Resources.Instance;

    public virtual Context BaseContext => this;

    public virtual void StartActivity(Intent intent) => Phone.StartActivity(null, intent, -1);

    /// <summary>
    /// Only the input-method name gives a service; NotificationService and every other name give
    /// null here, unlike Android, which returns the matching system manager.
    /// </summary>
    public virtual Java.Lang.Object GetSystemService(string name) => name switch
    {
      InputMethodService => new Views.InputMethods.InputMethodManager(),
      _ => null
    };

    public Java.IO.File GetExternalFilesDir(string type)
    {
      var path = Path.Combine(Phone.DataFolder, "files", type ?? "");
      Directory.CreateDirectory(path);
      return new Java.IO.File(path);
    }

    public string GetString(int resId) => Resources.GetString(resId);
  }

  public class ContextWrapper : Context
  {
  }

  public interface IDialogInterface
  {
    void Dismiss();
  }

  public interface ISharedPreferences
  {
  }

  [Flags]
  public enum ActivityFlags
  {
    NewTask = 0x10000000,
    ClearTask = 0x8000,
    ClearTop = 0x4000000,
    SingleTop = 0x20000000,
    NoHistory = 0x40000000
  }

  public class Intent : Java.Lang.Object
  {
    public const string ActionView = "android.intent.action.VIEW";

    readonly Bundle _extras = new Bundle();

    public Intent()
    {
    }

    public Intent(Context packageContext, Type type) => Component = type;

    public Intent(string action, Android.Net.Uri uri)
    {
      Action = action;
      Data = uri;
    }

    public Type Component { get; private set; }

    public string Action { get; private set; }

    public Android.Net.Uri Data { get; private set; }

    public string Package { get; private set; }

    public ActivityFlags Flags { get; private set; }

    public Intent SetAction(string action)
    {
      Action = action;
      return this;
    }

    public Intent SetPackage(string packageName)
    {
      Package = packageName;
      return this;
    }

    public Intent SetFlags(ActivityFlags flags)
    {
      Flags = flags;
      return this;
    }

    public Intent PutExtra(string name, string value) => Put(name, value);

    public Intent PutExtra(string name, int value) => Put(name, value);

    public Intent PutExtra(string name, bool value) => Put(name, value);

    public Intent PutExtra(string name, byte[] value) => Put(name, value);

    public Intent PutExtra(string name, Java.Lang.Object value) => Put(name, value);

    Intent Put(string name, object value)
    {
      _extras.Put(name, value);
      return this;
    }

    public string GetStringExtra(string name) => _extras.Get(name) as string;

    public int GetIntExtra(string name, int defaultValue) => _extras.Get(name) is int i ? i : defaultValue;

    public byte[] GetByteArrayExtra(string name) => _extras.Get(name) as byte[];

    internal object GetExtra(string name) => _extras.Get(name);

    // The device holds an app for every action: maps, browser, viewer, camera.
    public ComponentName ResolveActivity(PackageManager packageManager) => new ComponentName(Package ?? Action);

    // What an intent for another app opens: its data's address, or else its action.
    public override string ToString() => Component?.FullName ?? Data?.ToString() ?? Action;
  }

  public class ComponentName : Java.Lang.Object
  {
    public ComponentName(string className) => ClassName = className;

    public string ClassName { get; }
  }
}

namespace Android.Content.PM
{
  public enum PackageInfoFlags
  {
    MetaData = 0x80
  }

  public enum Permission
  {
    Denied = -1,
    Granted = 0
  }

  public enum ScreenOrientation
  {
    Unspecified = -1,
    Landscape = 0,
    Portrait = 1,
    Sensor = 4
  }

  public class ApplicationInfo : Java.Lang.Object
  {
    public string PackageName { get; set; }

    public Bundle MetaData { get; set; }
  }

  public class PackageInfo : Java.Lang.Object
  {
    public string VersionName { get; set; }
  }

  public class PackageManager : Java.Lang.Object
  {
    internal static readonly PackageManager Instance = new PackageManager();

    ApplicationInfo _info;

    /// <summary>
    /// The package name and flags are ignored, so any package gets this app's cached info, unlike
    /// Android, which returns the named package's info or throws NameNotFoundException.
    /// </summary>
    public ApplicationInfo GetApplicationInfo(string packageName, PackageInfoFlags flags)
    {
      if (_info == null)
      {
        var metaData = new Bundle();
        foreach (var pair in Phone.MetaData)
          metaData.Put(pair.Key, int.TryParse(pair.Value, out var i) ? i : bool.TryParse(pair.Value, out var b) ? b : pair.Value);
        _info = new ApplicationInfo { PackageName = Phone.PackageName, MetaData = metaData };
      }
      return _info;
    }

    public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo { VersionName = Phone.VersionName };

    public string GetApplicationLabel(ApplicationInfo info) => Phone.Label;
  }
}

namespace Android.Content.Res
{
  public class Resources : Java.Lang.Object
  {
    internal static readonly Resources Instance = new Resources();

    public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();

    // "type/name" (or a name with the type given apart) -> the app's generated constant; 0 when unknown.
    public int GetIdentifier(string name, string defType, string defPackage)
    {
      var slash = name.IndexOf('/');
      return slash >= 0
        ? Phone.ResourceId(name.Substring(0, slash), name.Substring(slash + 1))
        : Phone.ResourceId(defType, name);
    }

    public string GetString(int id) => Phone.StringValue("@" + Phone.ResourceName(id));

    public class NotFoundException : Exception
    {
      public NotFoundException(string message) : base(message)
      {
      }
    }
  }

  public class ColorStateList : Java.Lang.Object
  {
    public ColorStateList(int color) => DefaultColor = color;

    public int DefaultColor { get; }
  }
}

namespace Android.Net
{
  public class Uri : Java.Lang.Object
  {
    readonly string _value;

    Uri(string value) => _value = value;

    public static Uri Parse(string uriString) => new Uri(uriString);

    internal static Uri FromFile(string path) => new Uri("file://" + path);

    public string Path => _value.StartsWith("file://") ? _value.Substring(7) : new System.Uri(_value).AbsolutePath;

    public override string ToString() => _value;
  }
}
