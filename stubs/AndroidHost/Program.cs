// The device host: installs the app named by AndroidManifest.xml on the Android stand-in, starts
// its launcher activity on a main thread with a message loop, then takes one command a line from
// standard input, runs it on the main thread, waits until the app is idle and prints the answer
// followed by "<idle>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Looper = Android.OS.Looper;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace AndroidHost
{
  public static class Program
  {
    const string AndroidNs = "{http://schemas.android.com/apk/res/android}";
    static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(100);
    static readonly object Out = new object();

    public static int Main(string[] args)
    {
      var manifestPath = "DrataNix.Mobile.Droid.Ui/AndroidManifest.xml";
      var data = Path.Combine(Path.GetTempPath(), "androidhost-" + Guid.NewGuid().ToString("N"));
      var meta = new Dictionary<string, string>();
      for (var i = 0; i < args.Length; i++)
      {
        if (args[i] == "--data")
          data = args[++i];
        else if (args[i] == "--meta")
        {
          var pair = args[++i].Split('=', 2);
          meta[pair[0]] = pair[1];
        }
        else if (args[i] == "--fingerprint")
          Phone.FingerprintEnrolled = true;
        else
          manifestPath = args[i];
      }
      data = Path.GetFullPath(data);
      // Personal/MyDocuments resolve to $HOME/Documents on Linux, and only once it exists.
      Directory.CreateDirectory(Path.Combine(data, "Documents"));
      Environment.SetEnvironmentVariable("HOME", data);
      Phone.DataFolder = data;

      var manifest = XElement.Load(manifestPath);
      var application = manifest.Element("application");
      Phone.PackageName = (string)manifest.Attribute("package");
      Phone.VersionName = (string)manifest.Attribute(AndroidNs + "versionName");
      Phone.ResourcesFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), "Resources");
      foreach (var item in application.Elements("meta-data"))
        Phone.MetaData[(string)item.Attribute(AndroidNs + "name")] = (string)item.Attribute(AndroidNs + "value");
      foreach (var pair in meta)
        Phone.MetaData[pair.Key] = pair.Value;
      Phone.Label = Phone.StringValue((string)application.Attribute(AndroidNs + "label"));

      string Action(XElement e, string action) => e.Elements("intent-filter").Elements("action").Any(a => (string)a.Attribute(AndroidNs + "name") == action) ? (string)e.Attribute(AndroidNs + "name") : null;
      var launcher = FindType(application.Elements("activity").Select(a => Action(a, "android.intent.action.MAIN")).First(n => n != null));
      var service = application.Elements("service").Select(s => Action(s, "com.google.firebase.MESSAGING_EVENT")).FirstOrDefault(n => n != null);
      Phone.MessagingService = service == null ? null : FindType(service);
      Phone.ResourceClass = launcher.Assembly.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Id") != null);

      AppDomain.CurrentDomain.UnhandledException += (s, e) =>
      {
        Print("exception: " + Describe((Exception)e.ExceptionObject));
        Print("crashed");
        Environment.Exit(1);
      };
      // An exception that escapes main-thread work is only printed here, and the loop goes on with
      // the next message. On Android, such an exception ends the app's process.
      Looper.UncaughtException += ex => Print("exception: " + Describe(ex));
      var ready = new ManualResetEventSlim();
      new Thread(() =>
      {
        Looper.PrepareMainLooper();
        ready.Set();
        Looper.Loop();
      }) { IsBackground = true, Name = "main" }.Start();
      ready.Wait();

      Looper.MainLooper.Post(() => Phone.StartActivity(null, new Intent(Application.Context, launcher).SetAction("android.intent.action.MAIN"), -1));
      WaitIdle();
      InBackground(Phone.DeliverToken);
      WaitIdle();
      Print("<idle>");

      string line;
      while ((line = Console.ReadLine()) != null)
      {
        line = line.Trim();
        if (line == "")
          continue;
        if (line == "quit")
          break;
        Run(line);
        Print("<idle>");
      }
      return 0;
    }

    static Type FindType(string name)
    {
      var folder = AppContext.BaseDirectory;
      foreach (var file in Directory.GetFiles(folder, "*.dll"))
      {
        try
        {
          var assembly = Assembly.LoadFrom(file);
          if (assembly.GetType(name) is Type type)
            return type;
        }
        catch (BadImageFormatException)
        {
        }
      }
      throw new InvalidOperationException($"no assembly beside the host defines {name}");
    }

    // The messaging service's work, on a thread of its own as the system runs it.
    static void InBackground(Action action) => Task.Run(() =>
    {
      try
      {
        action();
      }
      catch (Exception ex)
      {
        Print("exception: " + Describe(ex));
      }
    });

    static void Print(string text)
    {
      lock (Out)
      {
        Console.Out.WriteLine(text);
        Console.Out.Flush();
      }
    }

    static string Describe(Exception ex) => ex is TargetInvocationException { InnerException: { } inner } ? Describe(inner) : $"{ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}";

    // Idle: nothing on the main thread's queue due within the quiet period, no thread-pool thread
    // busy and no work item waiting, all of it holding for the quiet period: seen idle at its start
    // and still at its end (a busy machine may leave this thread asleep longer than that).
    static void WaitIdle()
    {
      DateTime? since = null;
      var deadline = DateTime.UtcNow.AddSeconds(60);
      while (true)
      {
        ThreadPool.GetAvailableThreads(out var available, out _);
        ThreadPool.GetMaxThreads(out var max, out _);
        if (!Looper.MainLooper.IsIdle(Quiet) || available < max || ThreadPool.PendingWorkItemCount > 0)
          since = null;
        else if (since == null)
          since = DateTime.UtcNow;
        else if (DateTime.UtcNow - since >= Quiet)
          return;
        if (DateTime.UtcNow > deadline)
        {
          Print("busy: the app did not come to rest within 60 s");
          return;
        }
        Thread.Sleep(10);
      }
    }

    class HostError : Exception
    {
      public HostError(string message) : base(message)
      {
      }
    }

    static void Run(string line)
    {
      var parts = line.Split(' ', 2);
      var command = parts[0];
      var rest = parts.Length > 1 ? parts[1].Trim() : "";
      var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
      if (command == "wait")
      {
        Thread.Sleep(int.Parse(rest));
        WaitIdle();
        return;
      }
      if (command == "push")
      {
        var data = Regex.Matches(rest, @"(\w+)=(.*?)(?=\s+\w+=|$)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        InBackground(() => Phone.Push(data));
        WaitIdle();
        return;
      }
      string output = null;
      using var done = new ManualResetEventSlim();
      Looper.MainLooper.Post(() =>
      {
        try
        {
          output = Execute(command, rest, words);
        }
        catch (HostError error)
        {
          output = "error: " + error.Message;
        }
        catch (Exception ex)
        {
          output = "exception: " + Describe(ex);
        }
        finally
        {
          done.Set();
        }
      });
      done.Wait();
      if (command != "screen")
        WaitIdle();
      if (!string.IsNullOrEmpty(output))
        Print(output);
    }

    // One command, on the main thread.
    static string Execute(string command, string rest, string[] words)
    {
      switch (command)
      {
        case "screen":
          return new Screen().Render();
        case "type":
        {
          var view = Find(words[0]);
          var text = rest.Substring(words[0].Length).Trim();
          if (view is Google.Android.Material.Slider.BaseSlider slider)
            slider.SetValue(float.Parse(text, CultureInfo.InvariantCulture), true);
          else
          {
            view.RequestFocus();
            ((TextView)view).Text = text;
          }
          return null;
        }
        case "click":
          Click(Find(words[0]));
          return null;
        case "longclick":
          if (words.Length > 1)
          {
            var list = (AdapterView)Find(words[0]);
            var index = int.Parse(words[1]);
            list.PerformItemLongClick(Row(list, index), index, index);
          }
          else
            Find(words[0]).PerformLongClick();
          return null;
        case "row":
        {
          var list = Find(words[0]);
          var index = int.Parse(words[1]);
          if (list is Spinner spinner)
          {
            if (index < 0 || index >= spinner.Count)
              throw new HostError($"{words[0]} has no item {index}");
            spinner.SetSelection(index);
          }
          else
            ((ListView)list).PerformItemClick(Row((AdapterView)list, index), index, ((ListView)list).Adapter.GetItemId(index));
          return null;
        }
        case "rowclick":
          Click(Find(Row((AdapterView)Find(words[0]), int.Parse(words[1])), words[2]));
          return null;
        case "refresh":
          ((AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout)Find(words[0])).Pull();
          return null;
        case "menu":
          Menu(rest);
          return null;
        case "dialog":
        {
          var dialog = Dialog();
          var which = rest switch { "positive" => DialogButtonType.Positive, "negative" => DialogButtonType.Negative, "neutral" => DialogButtonType.Neutral, _ => (DialogButtonType?)null };
          which ??= dialog.Buttons.Where(b => string.Equals(b.Button.Text, rest, StringComparison.OrdinalIgnoreCase)).Select(b => (DialogButtonType?)b.Which).FirstOrDefault()
                    ?? throw new HostError($"the dialog has no button '{rest}'");
          dialog.Press(which.Value);
          return null;
        }
        case "dialogitem":
          Dialog().ChooseItem(int.Parse(rest));
          return null;
        case "dialogtype":
        {
          var dialog = Phone.TopDialog ?? throw new HostError("no dialog is open");
          var input = Views(dialog.Window.DecorView).FirstOrDefault(v => v is EditText || v is DatePicker || v is TimePicker) ?? throw new HostError("the dialog has no input");
          if (input is DatePicker date)
          {
            var day = DateTime.Parse(rest, CultureInfo.InvariantCulture);
            date.UpdateDate(day.Year, day.Month - 1, day.Day);
          }
          else if (input is TimePicker time)
          {
            var at = TimeSpan.Parse(rest, CultureInfo.InvariantCulture);
            time.Hour = at.Hours;
            time.Minute = at.Minutes;
          }
          else
          {
            input.RequestFocus();
            ((EditText)input).Text = rest;
          }
          return null;
        }
        case "tab":
        {
          var tabs = words.Length > 1 ? (Google.Android.Material.Tabs.TabLayout)Find(words[0]) : Views(Root()).OfType<Google.Android.Material.Tabs.TabLayout>().FirstOrDefault() ?? throw new HostError("no tabs on the screen");
          (tabs.GetTabAt(int.Parse(words.Last())) ?? throw new HostError($"no tab {words.Last()}")).Select();
          return null;
        }
        case "marker":
        {
          var map = Views(Root()).OfType<Android.Gms.Maps.MapView>().FirstOrDefault()?.Map ?? throw new HostError("no map on the screen");
          var marker = int.TryParse(rest, out var i) && i >= 0 && i < map.Markers.Count ? map.Markers[i] : map.Markers.FirstOrDefault(m => m.Title == rest) ?? throw new HostError($"no marker '{rest}'");
          map.TapMarker(marker);
          return null;
        }
        case "back":
          Phone.Back();
          return null;
        case "notification":
        {
          if (!Phone.Notifications.Remove(int.Parse(rest), out var notification))
            throw new HostError($"no notification {rest}");
          notification.ContentIntent?.Send();
          return null;
        }
        case "camera":
          if (Phone.PendingCamera == null)
            throw new HostError("the camera is not open");
          Phone.Camera(Path.GetFullPath(rest));
          return null;
        case "scan":
        {
          if (Phone.PendingScan == null)
            throw new HostError("the scanner is not open");
          var format = words.Length > 1 && Enum.TryParse<ZXing.BarcodeFormat>(words.Last(), out var f) ? f : ZXing.BarcodeFormat.QR_CODE;
          Phone.Scan(words.Length > 1 && rest.EndsWith(" " + format) ? rest.Substring(0, rest.Length - format.ToString().Length - 1) : rest, format);
          return null;
        }
        case "finger":
          if (!(Phone.TopDialog is AndroidX.Biometric.BiometricPrompt.PromptDialog))
            throw new HostError("no biometric prompt is open");
          Phone.Finger(rest != "other");
          return null;
        case "location":
          Phone.Location = (double.Parse(words[0], CultureInfo.InvariantCulture), double.Parse(words[1], CultureInfo.InvariantCulture));
          return null;
        case "sign":
        {
          var pad = Views(Root()).OfType<Xamarin.Controls.SignaturePadView>().FirstOrDefault() ?? throw new HostError("no signature pad on the screen");
          pad.AddStroke(Enumerable.Range(0, 9).Select(k => new System.Drawing.PointF(20 + k * 30, k % 2 == 0 ? 80 : 20)).ToArray());
          return null;
        }
        default:
          throw new HostError($"unknown command '{command}'");
      }
    }

    // The views the user sees: the topmost dialog's, or else the current activity's.
    static View Root()
    {
      if (Phone.TopDialog is Android.App.Dialog dialog)
        return dialog.Window.DecorView;
      return Phone.CurrentActivity?.Window.DecorView ?? throw new HostError("no activity is showing");
    }

    static IEnumerable<View> Views(View view)
    {
      if (view.Visibility != ViewStates.Visible)
        yield break;
      yield return view;
      if (view is ViewGroup group)
        for (var i = 0; i < group.ChildCount; i++)
          foreach (var child in Views(group.GetChildAt(i)))
            yield return child;
    }

    static View Find(string idName) => Find(Root(), idName);

    static View Find(View root, string idName) => Views(root).FirstOrDefault(v => Phone.IdName(v.Id) == idName) ?? throw new HostError($"no view '{idName}' on the screen");

    static View Row(AdapterView list, int index) => list.GetChildAt(index) ?? throw new HostError($"the list has no row {index}");

    static void Click(View view)
    {
      if (!view.Enabled)
        throw new HostError($"'{Phone.IdName(view.Id)}' is disabled");
      // The first clickable span in the text gets the click, wherever it lies. On Android,
      // LinkMovementMethod fires only the span under the touch point.
      if (view is TextView text && text.TextFormatted is Android.Text.SpannableString spans && text.MovementMethod is Android.Text.Method.LinkMovementMethod
          && spans.Spans.Select(s => s.Span).OfType<Android.Text.Style.ClickableSpan>().FirstOrDefault() is Android.Text.Style.ClickableSpan link)
        link.OnClick(view);
      else if (!view.DispatchTouch())
        view.PerformClick();
    }

    static AlertDialog Dialog() => Phone.TopDialog as AlertDialog ?? throw new HostError("no dialog is open");

    static bool Matches(IMenuItem item, string name) =>
      item.IsVisible && (Phone.IdName(item.ItemId) == name || string.Equals(item.TitleFormatted, name, StringComparison.OrdinalIgnoreCase));

    static void Menu(string name)
    {
      if (Phone.OpenPopup is PopupMenu popup)
      {
        var item = Items(popup.Menu).FirstOrDefault(i => Matches(i, name)) ?? throw new HostError($"the popup menu has no item '{name}'");
        popup.Choose(item);
        return;
      }
      var activity = Phone.CurrentActivity ?? throw new HostError("no activity is showing");
      if (name == "home")
      {
        activity.SelectMenuItem(new MenuItem(Android.Resource.Id.Home, "home"));
        return;
      }
      if (activity.OptionsMenu != null && Items(activity.OptionsMenu).FirstOrDefault(i => Matches(i, name)) is IMenuItem option)
      {
        if (!option.IsEnabled)
          throw new HostError($"the menu item '{name}' is disabled");
        activity.SelectMenuItem(option);
        return;
      }
      foreach (var toolbar in Views(Root()).OfType<AndroidX.AppCompat.Widget.Toolbar>())
        if (Items(toolbar.Menu).FirstOrDefault(i => Matches(i, name)) is IMenuItem item)
        {
          toolbar.Choose(item);
          return;
        }
      throw new HostError($"no menu item '{name}'");
    }

    static IEnumerable<IMenuItem> Items(IMenu menu) => Enumerable.Range(0, menu.Size()).Select(menu.GetItem);

    // The screen as text: one line for each view with an id or text, indented by nesting.
    class Screen
    {
      static readonly List<string> _seenToasts = new List<string>();
      static int _toasts;
      static int _opened;
      readonly List<string> _lines = new List<string>();

      public string Render()
      {
        if (Phone.CurrentActivity is Activity activity)
        {
          _lines.Add("activity " + activity.GetType().FullName);
          if (activity is AndroidX.AppCompat.App.AppCompatActivity compat && compat.SupportActionBar is { DisplayShowTitle: true } bar && !string.IsNullOrEmpty(bar.Title))
            _lines.Add("title " + Quote(bar.Title));
          Walk(activity.Window.DecorView, 1);
          if (activity.OptionsMenu != null)
            foreach (var item in Items(activity.OptionsMenu).Where(i => i.IsVisible))
              _lines.Add($"menu {Phone.IdName(item.ItemId) ?? "-"} {Quote(item.TitleFormatted)}{(item.IsEnabled ? "" : " disabled")}");
        }
        else
          _lines.Add("activity none");
        if (Phone.TopDialog is Android.App.Dialog dialog)
        {
          var alert = dialog as AlertDialog;
          _lines.Add($"dialog {Quote(alert?.Title)} {Quote(alert?.Message)}");
          if (alert != null)
          {
            for (var i = 0; i < alert.Items.Count; i++)
              _lines.Add($"  item {i} {Quote(alert.Items[i])}");
            foreach (var (which, button) in alert.Buttons.OrderBy(b => b.Which))
              _lines.Add($"  button {which.ToString().ToLowerInvariant()} {Quote(button.Text)}{(button.Enabled ? "" : " disabled")}");
          }
          Walk(dialog.Window.DecorView, 1);
        }
        if (Phone.OpenPopup is PopupMenu popup)
        {
          _lines.Add("popup");
          foreach (var item in Items(popup.Menu).Where(i => i.IsVisible))
            _lines.Add($"  item {Phone.IdName(item.ItemId) ?? "-"} {Quote(item.TitleFormatted)}");
        }
        foreach (var toast in Phone.Toasts.Skip(_toasts))
          _lines.Add("toast " + Quote(toast));
        _toasts = Phone.Toasts.Count;
        foreach (var uri in Phone.Opened.Skip(_opened))
          _lines.Add("opened " + uri);
        _opened = Phone.Opened.Count;
        foreach (var pair in Phone.Notifications)
          _lines.Add($"notification {pair.Key} {Quote(pair.Value.Title)} {Quote(pair.Value.Text)}");
        if (Phone.PendingCamera != null)
          _lines.Add("camera open");
        if (Phone.PendingScan != null)
          _lines.Add("scanner open");
        return string.Join("\n", _lines);
      }

      static string Quote(string text) => text == null ? "\"\"" : "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "") + "\"";

      void Walk(View view, int depth)
      {
        var id = Phone.IdName(view.Id);
        var details = Details(view);
        var shown = id != null || details.Count > 0;
        if (view.Visibility != ViewStates.Visible)
          details.Add(view.Visibility == ViewStates.Gone ? "gone" : "invisible");
        if (!view.Enabled)
          details.Add("disabled");
        if (shown)
          _lines.Add(new string(' ', depth * 2) + (id ?? "-") + " " + view.GetType().Name + (details.Count > 0 ? " " + string.Join(" ", details) : ""));
        if (view.Visibility != ViewStates.Visible)
          return;
        var inner = shown ? depth + 1 : depth;
        if (view is Android.Gms.Maps.MapView mapView)
          Map(mapView.Map, inner);
        if (!(view is ViewGroup group))
          return;
        var headers = (view as StickyListHeaders.StickyListHeadersListView)?.Headers;
        for (var i = 0; i < group.ChildCount; i++)
        {
          if (view is ListView)
          {
            if (headers != null && headers.TryGetValue(i, out var header))
            {
              _lines.Add(new string(' ', inner * 2) + "header");
              Walk(header, inner + 1);
            }
            _lines.Add(new string(' ', inner * 2) + "row " + i);
            Walk(group.GetChildAt(i), inner + 1);
          }
          else
            Walk(group.GetChildAt(i), inner);
        }
        if (view is Google.Android.Material.Tabs.TabLayout tabs)
          for (var i = 0; i < tabs.TabCount; i++)
            _lines.Add($"{new string(' ', inner * 2)}tab {i} {Quote(tabs.GetTabAt(i).Text)}{(tabs.SelectedTabPosition == i ? " selected" : "")}");
        if (view is AndroidX.AppCompat.Widget.Toolbar toolbar)
          foreach (var item in Items(toolbar.Menu).Where(m => m.IsVisible))
            _lines.Add($"{new string(' ', inner * 2)}menu {Phone.IdName(item.ItemId) ?? "-"} {Quote(item.TitleFormatted)}");
      }

      static List<string> Details(View view)
      {
        var details = new List<string>();
        switch (view)
        {
          case TextView text:
            if (text.Text != "" || text is EditText)
              details.Add(Quote(text.IsPassword ? new string('*', text.Text.Length) : text.Text));
            if (!string.IsNullOrEmpty(text.Hint))
              details.Add("hint=" + Quote(text.Hint));
            if (!string.IsNullOrEmpty(text.Error))
              details.Add("error=" + Quote(text.Error));
            if (text is CompoundButton button)
              details.Add(button.Checked ? "checked" : "unchecked");
            break;
          case ImageView image:
            if (image.Drawable?.Name != null)
              details.Add("image=" + image.Drawable.Name);
            else if (image.Bitmap != null)
              details.Add($"bitmap={image.Bitmap.Width}x{image.Bitmap.Height}");
            // Where it points: its rotation and that of a rotation it was left at.
            var rotation = ((image.Rotation + (image.Animation is Android.Views.Animations.RotateAnimation { FillAfter: true } turn ? turn.ToDegrees : 0)) % 360 + 360) % 360;
            if (Math.Round(rotation) % 360 != 0)
              details.Add("rotation=" + rotation.ToString("0", CultureInfo.InvariantCulture));
            break;
          case Google.Android.Material.TextField.TextInputLayout layout:
            if (!string.IsNullOrEmpty(layout.Hint))
              details.Add("hint=" + Quote(layout.Hint));
            if (!string.IsNullOrEmpty(layout.Error))
              details.Add("error=" + Quote(layout.Error));
            break;
          case AndroidX.AppCompat.Widget.Toolbar toolbar when !string.IsNullOrEmpty(toolbar.Title):
            details.Add(Quote(toolbar.Title));
            break;
          case Spinner spinner:
            details.Add("selected=" + spinner.SelectedItemPosition);
            for (var i = 0; i < spinner.Count; i++)
              details.Add($"item{i}={Quote(string.Join(" ", Texts(spinner.Adapter.GetDropDownView(i, null, spinner))))}");
            break;
          case AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout swipe when swipe.Refreshing:
            details.Add("refreshing");
            break;
          case Android.Webkit.WebView web:
            details.Add("url=" + Quote(web.Url));
            break;
          case OxyPlot.Xamarin.Android.PlotView plot when plot.Model != null:
            details.Add($"plot={Quote(plot.Model.Title)} series={plot.Model.Series.Count}");
            break;
          case Xamarin.Controls.SignaturePadView pad:
            details.Add("strokes=" + pad.Strokes.Count);
            break;
          case Google.Android.Material.Slider.BaseSlider slider:
            details.Add("value=" + slider.Value.ToString(CultureInfo.InvariantCulture));
            break;
        }
        return details;
      }

      static IEnumerable<string> Texts(View view) => Views(view).OfType<TextView>().Select(t => t.Text).Where(t => t != "");

      void Map(Android.Gms.Maps.GoogleMap map, int depth)
      {
        var indent = new string(' ', depth * 2);
        var camera = map.CameraPosition;
        _lines.Add($"{indent}map type={(map.MapType == Android.Gms.Maps.GoogleMap.MapTypeSatellite ? "satellite" : "normal")} camera={camera.Target} zoom={camera.Zoom.ToString("0.#", CultureInfo.InvariantCulture)}");
        for (var i = 0; i < map.Markers.Count; i++)
        {
          var m = map.Markers[i];
          _lines.Add($"{indent}  marker {i} {Quote(m.Title)} {Quote(m.Snippet)} {m.Position} icon={Quote(m.Icon?.Name)}");
        }
        for (var i = 0; i < map.Polylines.Count; i++)
          _lines.Add($"{indent}  polyline {i} points={map.Polylines[i].Points.Count}");
      }
    }
  }
}
