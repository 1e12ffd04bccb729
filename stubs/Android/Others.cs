// Stand-in for the smaller bindings the app calls: Firebase Messaging (the messaging service
// the phone starts for a push), AppCenter Analytics/Crashes (appending to a log file in the
// data folder), Plugin.CurrentActivity, StickyListHeaders, Dmax.Dialog's SpotsDialog,
// OxyPlot.Xamarin.Android's PlotView, ZXing.Net.Mobile's scanner (answered by the device
// host's scan) and Xamarin.Controls' SignaturePadView (strokes drawn by the host's sign).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Firebase.Messaging
{
  public class RemoteMessage : Java.Lang.Object
  {
    public RemoteMessage(IDictionary<string, string> data) => Data = new Dictionary<string, string>(data);

    public IDictionary<string, string> Data { get; }

    /// <summary>
    /// From is always "firebase" in this stub, whereas Firebase's RemoteMessage.From gives the
    /// sender id, or the topic for a topic message.
    /// </summary>
    public string From => "firebase";
  }

  public class FirebaseMessagingService : Service
  {
    public virtual void OnNewToken(string token)
    {
    }

    public virtual void OnMessageReceived(RemoteMessage message)
    {
    }
  }
}

namespace Microsoft.AppCenter
{
  internal static class AppCenterLog
  {
    static readonly object _lock = new object();

    /// <summary>
    /// Events and errors are only appended as lines to appcenter.log in the phone's data folder in
    /// this stub, while the App Center SDK sends them to the App Center service.
    /// </summary>
    internal static void Append(string kind, string text, IDictionary<string, string> properties)
    {
      var line = $"{DateTime.UtcNow:O} {kind} {text}" + (properties == null ? "" : " " + string.Join(" ", properties.Select(p => $"{p.Key}={p.Value}")));
      lock (_lock)
        File.AppendAllText(Path.Combine(Phone.DataFolder, "appcenter.log"), line.Replace('\n', ' ') + System.Environment.NewLine);
    }
  }
}

namespace Microsoft.AppCenter.Analytics
{
  public static class Analytics
  {
    public static void TrackEvent(string name, IDictionary<string, string> properties = null) => AppCenterLog.Append("event", name, properties);
  }
}

namespace Microsoft.AppCenter.Crashes
{
  public static class Crashes
  {
    public static void TrackError(Exception exception, IDictionary<string, string> properties = null) =>
      AppCenterLog.Append("error", exception?.GetType().FullName + ": " + exception?.Message, properties);
  }
}

namespace Plugin.CurrentActivity
{
  public interface ICurrentActivity
  {
    Activity Activity { get; }

    void Init(Activity activity, Bundle bundle);
  }

  public static class CrossCurrentActivity
  {
    public static ICurrentActivity Current { get; } = new CurrentActivity();

    sealed class CurrentActivity : ICurrentActivity
    {
      // The activity on top of the phone's stack.
      public Activity Activity => Phone.CurrentActivity;

      /// <summary>
      /// Init ignores both arguments here, and Activity is read from the phone's stack, whereas the
      /// plugin's Init records the activity and follows later ones through lifecycle callbacks.
      /// </summary>
      public void Init(Activity activity, Bundle bundle)
      {
      }
    }
  }
}

namespace StickyListHeaders
{
  public interface IStickyListHeadersAdapter : IListAdapter
  {
    View GetHeaderView(int position, View convertView, ViewGroup parent);

    long GetHeaderId(int position);
  }

  // A list whose rows are grouped under headers: a header is laid out before the first row of each group.
  public class StickyListHeadersListView : ListView
  {
    public StickyListHeadersListView(Context context) : base(context)
    {
    }

    public StickyListHeadersListView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public new IStickyListHeadersAdapter Adapter
    {
      get => (IStickyListHeadersAdapter)RawAdapter;
      set => RawAdapter = value;
    }

    internal Dictionary<int, View> Headers { get; } = new Dictionary<int, View>();

    protected override void LayoutRows()
    {
      base.LayoutRows();
      Headers.Clear();
      for (var i = 0; i < Count; i++)
        if (i == 0 || Adapter.GetHeaderId(i) != Adapter.GetHeaderId(i - 1))
          Headers[i] = Adapter.GetHeaderView(i, null, this);
    }
  }
}

namespace Dmax.Dialog
{
  // A progress dialog with a message.
  public class SpotsDialog : AlertDialog
  {
    SpotsDialog(Context context) : base(context)
    {
    }

    public new class Builder
    {
      Context _context;

      public Builder SetContext(Context context)
      {
        _context = context;
        return this;
      }

      /// <summary>
      /// The theme id is ignored in this stub, unlike the library's builder, which builds the
      /// dialog with that theme.
      /// </summary>
      public Builder SetTheme(int themeResId) => this;

      public AlertDialog Build() => new SpotsDialog(_context);
    }
  }
}

namespace OxyPlot.Xamarin.Android
{
  public class PlotView : View
  {
    public PlotView(Context context) : base(context)
    {
    }

    public PlotView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public PlotModel Model { get; set; }
  }
}

namespace ZXing.Mobile
{
  public class MobileBarcodeScanningOptions
  {
    public bool AutoRotate { get; set; }

    public List<BarcodeFormat> PossibleFormats { get; set; }
  }

  // The scanner waits for the code the device host's scan command gives; back cancels it (null).
  public class MobileBarcodeScanner
  {
    public bool UseCustomOverlay { get; set; }

    public View CustomOverlay { get; set; }

    /// <summary>
    /// The options are ignored and no camera view opens here, unlike ZXing.Net.Mobile, which starts
    /// a scanning screen; the task ends only with the host's scan or back command.
    /// </summary>
    public Task<Result> Scan(MobileBarcodeScanningOptions options)
    {
      Phone.PendingScan = new TaskCompletionSource<Result>();
      return Phone.PendingScan.Task;
    }
  }
}

namespace Xamarin.Controls
{
  public class SignaturePadView : RelativeLayout
  {
    public SignaturePadView(Context context) : base(context)
    {
    }

    public SignaturePadView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    internal List<System.Drawing.PointF[]> Strokes { get; } = new List<System.Drawing.PointF[]>();

    public bool IsBlank => Strokes.Count == 0;

    internal void AddStroke(System.Drawing.PointF[] points) => Strokes.Add(points);

    // The strokes drawn on the fill colour, cropped to the signature; null while blank.
    public Bitmap GetImage(Color strokeColor, Color fillColor, float scale, bool shouldCrop, bool keepAspectRatio)
    {
      if (IsBlank)
        return null;
      var points = Strokes.SelectMany(s => s).ToList();
      var left = (int)points.Min(p => p.X);
      var top = (int)points.Min(p => p.Y);
      var width = (int)((points.Max(p => p.X) - left) * scale) + 1;
      var height = (int)((points.Max(p => p.Y) - top) * scale) + 1;
      var bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
      var pixels = bitmap.Pixels;
      Array.Fill(pixels, fillColor.ToArgb());
      foreach (var stroke in Strokes)
        for (var i = 0; i + 1 < stroke.Length; i++)
        {
          var steps = (int)Math.Max(Math.Abs(stroke[i + 1].X - stroke[i].X), Math.Abs(stroke[i + 1].Y - stroke[i].Y)) * scale + 1;
          for (var k = 0; k <= steps; k++)
          {
            var x = (int)(((stroke[i].X + (stroke[i + 1].X - stroke[i].X) * k / steps) - left) * scale);
            var y = (int)(((stroke[i].Y + (stroke[i + 1].Y - stroke[i].Y) * k / steps) - top) * scale);
            pixels[Math.Min(y, height - 1) * width + Math.Min(x, width - 1)] = strokeColor.ToArgb();
          }
        }
      return bitmap;
    }
  }
}

// Namespaces the app imports without taking anything from them: each holds one type of its
// real binding, so that the using directive compiles.
namespace Android.Preferences
{
  public static class PreferenceManager
  {
  }
}

namespace Android.InputMethodServices
{
  public class KeyboardView
  {
  }
}

namespace Android.Gms.Common
{
  public class GoogleApiAvailability
  {
  }
}

namespace Java.Util
{
  public class Locale
  {
  }
}

namespace Java.Util.Zip
{
  public class ZipFile
  {
  }
}

namespace Java.Interop
{
  public class ExportAttribute : Attribute
  {
  }
}

namespace Google.Android.Material.Internal
{
  public class ViewUtils
  {
  }
}

namespace AndroidX.AppCompat.App
{
  public class AlertDialog
  {
  }
}

namespace Android.Graphics
{
  public enum TextStyle
  {
  }
}

namespace Android.Graphics.Drawables
{
  public class DrawableWrapper
  {
  }
}
