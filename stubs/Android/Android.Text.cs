// Stand-in for Mono.Android's Android.Text (spannable text, input types, text-change event
// arguments), Android.Util (log written to standard error, display metrics, layout
// attributes), Android.Webkit (a web view recording what it was asked to load),
// Android.Provider, Android.Media, Android.Manifest and the framework's Android.Resource ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.Text
{
  [Flags]
  public enum InputTypes
  {
    Null = 0,
    ClassText = 1,
    ClassNumber = 2,
    NumberFlagDecimal = 8192,
    TextVariationPassword = 128,
    TextVariationVisiblePassword = 144
  }

  public enum SpanTypes
  {
    ExclusiveExclusive = 33
  }

  public interface ISpanned : Java.Lang.ICharSequence
  {
  }

  public class SpannableString : Java.Lang.Object, ISpanned
  {
    readonly string _text;

    public SpannableString(string text) => _text = text ?? "";

    public List<(Java.Lang.Object Span, int Start, int End)> Spans { get; } = new List<(Java.Lang.Object, int, int)>();

    public int Length() => _text.Length;

    /// <summary>
    /// The flags are dropped and the range is not checked here, whereas Android's SpannableString
    /// throws IndexOutOfBoundsException for a span that falls outside the text.
    /// </summary>
    public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) => Spans.Add((what, start, end));

    public override string ToString() => _text;
  }

  public class SpannableStringBuilder : Java.Lang.Object, ISpanned
  {
    readonly string _text;

    public SpannableStringBuilder(string text) => _text = text;

    public int Length() => _text.Length;

    public override string ToString() => _text;
  }

  public class TextChangedEventArgs : EventArgs
  {
    public TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after)
    {
      Text = text;
      Start = start;
      BeforeCount = before;
      AfterCount = after;
    }

    public IEnumerable<char> Text { get; }

    public int Start { get; }

    public int BeforeCount { get; }

    public int AfterCount { get; }
  }

  public class AfterTextChangedEventArgs : EventArgs
  {
    public AfterTextChangedEventArgs(SpannableStringBuilder editable) => Editable = editable;

    public SpannableStringBuilder Editable { get; }
  }

  public class TextPaint : Graphics.Paint
  {
    public bool UnderlineText { get; set; }
  }

  public static class TextUtils
  {
    public enum TruncateAt
    {
      End
    }
  }
}

namespace Android.Text.Style
{
  public abstract class ClickableSpan : Java.Lang.Object
  {
    public abstract void OnClick(View widget);

    public virtual void UpdateDrawState(TextPaint ds) => ds.UnderlineText = true;
  }

  public class URLSpan : ClickableSpan
  {
    public URLSpan(string url) => URL = url;

    public string URL { get; }

    // Opening the link hands it to the browser.
    public override void OnClick(View widget) => widget.Context.StartActivity(new Intent(Intent.ActionView, Net.Uri.Parse(URL)));
  }
}

namespace Android.Text.Method
{
  public interface IMovementMethod
  {
  }

  public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
  {
  }

  public class ScrollingMovementMethod : Java.Lang.Object, IMovementMethod
  {
  }
}

namespace Android.Util
{
  public interface IAttributeSet
  {
  }

  // The attributes of a layout element.
  public class AttributeSet : Java.Lang.Object, IAttributeSet
  {
    public AttributeSet(XElement element) => Element = element;

    public XElement Element { get; }
  }

  public class DisplayMetrics : Java.Lang.Object
  {
    /// <summary>
    /// Both metrics are fixed in this stub, whereas Android reports the density and height of the
    /// actual display.
    /// </summary>
    public float Density { get; } = 2.625f;

    public int HeightPixels { get; } = 2220;
  }

  public static class Log
  {
    public static int Debug(string tag, string msg)
    {
      // Returns 0 here, while Android's Log.d returns the number of bytes it wrote to the log.
      Console.Error.WriteLine($"D/{tag}: {msg}");
      return 0;
    }
  }
}

namespace Android.Webkit
{
  public class WebViewClient : Java.Lang.Object
  {
  }

  public class WebSettings : Java.Lang.Object
  {
    public bool JavaScriptEnabled { get; set; }

    public bool BuiltInZoomControls { get; set; }

    public void SetSupportZoom(bool support)
    {
    }
  }

  public class WebView : Views.ViewGroup
  {
    public WebView(Context context) : base(context)
    {
    }

    public WebView(Context context, Util.IAttributeSet attrs) : base(context, attrs)
    {
    }

    public WebSettings Settings { get; } = new WebSettings();

    public string Url { get; private set; }

    public void SetWebViewClient(WebViewClient client)
    {
    }

    /// <summary>
    /// Only records the address; nothing is fetched or rendered, so no page or WebViewClient
    /// callback ever follows.
    /// </summary>
    public void LoadUrl(string url) => Url = url;
  }
}

namespace Android.Provider
{
  public static class MediaStore
  {
    public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
    public const string ExtraOutput = "output";
  }
}

namespace Android.Media
{
  public enum Orientation
  {
    Undefined = 0,
    Normal = 1,
    FlipHorizontal = 2,
    Rotate180 = 3,
    FlipVertical = 4,
    Transpose = 5,
    Rotate90 = 6,
    Transverse = 7,
    Rotate270 = 8
  }

  // Reads the orientation tag of a JPEG's EXIF block.
  public class ExifInterface : Java.Lang.Object
  {
    public const string TagOrientation = "Orientation";

    readonly int? _orientation;

    public ExifInterface(string filename)
    {
      var data = File.ReadAllBytes(filename);
      int Int(int at, int bytes, bool little) => Enumerable.Range(0, bytes).Aggregate(0, (v, i) => (v << 8) | data[at + (little ? bytes - 1 - i : i)]);
      for (var at = 2; at + 4 < data.Length && data[at] == 0xFF && data[at + 1] != 0xDA; at += 2 + Int(at + 2, 2, false))
      {
        if (data[at + 1] != 0xE1 || System.Text.Encoding.ASCII.GetString(data, at + 4, 4) != "Exif")
          continue;
        var tiff = at + 10;
        var little = data[tiff] == 'I';
        var ifd = tiff + Int(tiff + 4, 4, little);
        for (var i = 0; i < Int(ifd, 2, little); i++)
          if (Int(ifd + 2 + i * 12, 2, little) == 0x112)
            _orientation = Int(ifd + 2 + i * 12 + 8, 2, little);
      }
    }

    /// <summary>
    /// Only the orientation tag is parsed, so any other tag yields the default here, unlike
    /// Android's ExifInterface, which reads every tag of the file.
    /// </summary>
    public int GetAttributeInt(string tag, int defaultValue) => tag == TagOrientation ? _orientation ?? defaultValue : defaultValue;
  }
}

namespace Android
{
  public static class Manifest
  {
    public static class Permission
    {
      public const string Camera = "android.permission.CAMERA";
      public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
    }
  }

  // The framework's own resources that the app names.
  public sealed class Resource
  {
    public static class Id
    {
      public const int Home = 16908332;
      public const int Text1 = 16908308;
    }

    public static class Layout
    {
      public const int SimpleListItemChecked = 17367045;
      public const int SimpleSpinnerDropDownItem = 17367049;

      internal static View Create(Context context, int id) =>
        id == SimpleListItemChecked || id == SimpleSpinnerDropDownItem ? new CheckedTextView(context) { Id = Id.Text1 } : null;
    }

    public static class String
    {
      public const int Ok = 17039370;

      internal static string Text(int id) => id == Ok ? "OK" : StandIn.Phone.StringValue("@" + StandIn.Phone.ResourceName(id));
    }
  }
}
