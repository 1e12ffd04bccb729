// Stand-in for Mono.Android's Android.Views: the view tree (properties keep their values,
// events can be raised), the layout inflater building views from Resources/layout/*.xml,
// windows, menus inflated from Resources/menu/*.xml, the input method manager and view
// animations, which run at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Util;
using Android.Widget;

namespace Android.Views
{
  public enum ViewStates
  {
    Visible = 0,
    Invisible = 4,
    Gone = 8
  }

  [Flags]
  public enum GravityFlags
  {
    NoGravity = 0,
    Center = 17,
    Left = 3,
    Right = 5,
    Top = 48,
    Bottom = 80,
    Start = 8388611,
    End = 8388613
  }

  [Flags]
  public enum SoftInput
  {
    StateUnspecified = 0,
    StateHidden = 2,
    AdjustResize = 16
  }

  public enum Keycode
  {
    Back = 4,
    Enter = 66
  }

  public enum KeyEventActions
  {
    Down = 0,
    Up = 1
  }

  public class KeyEvent : Java.Lang.Object
  {
    public KeyEvent(KeyEventActions action, Keycode code)
    {
      Action = action;
      KeyCode = code;
    }

    public KeyEventActions Action { get; }

    public Keycode KeyCode { get; }
  }

  public enum MotionEventActions
  {
    Down = 0,
    Up = 1
  }

  public class MotionEvent : Java.Lang.Object
  {
    public MotionEvent(MotionEventActions action) => Action = action;

    public MotionEventActions Action { get; }
  }

  public interface IViewParent
  {
  }

  public class View : Java.Lang.Object, IViewParent
  {
    IOnClickListener _clickListener;

    public View(Context context) => Context = context;

    public View(Context context, IAttributeSet attrs) : this(context)
    {
    }

    public Context Context { get; }

    public int Id { get; set; }

    public ViewStates Visibility { get; set; }

    public virtual bool Enabled { get; set; } = true;

    public Java.Lang.Object Tag { get; set; }

    public float Rotation { get; set; }

    public string TooltipText { get; set; }

    public bool ScrollbarFadingEnabled { get; set; }

    public Widget.ScrollbarStyles ScrollBarStyle { get; set; }

    public ViewGroup.LayoutParams LayoutParameters { get; set; } = new ViewGroup.MarginLayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);

    public ViewGroup Parent { get; internal set; }

    public View RootView => Parent?.RootView ?? this;

    // No layout pass measures the views of the device stand-in.
    public int Width => 0;

    public int Height => 0;

    public Drawable Background { get; set; }

    public Animations.Animation Animation { get; private set; }

    public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();

    public IBinder WindowToken => null;

    public bool HasOnClickListeners => Click != null || _clickListener != null;

    public event EventHandler Click;

    public event EventHandler<LongClickEventArgs> LongClick;

    public event EventHandler<TouchEventArgs> Touch;

    public event EventHandler<FocusChangeEventArgs> FocusChange;

    public event EventHandler<KeyEventArgs> KeyPress;

    public void SetOnClickListener(IOnClickListener listener) => _clickListener = listener;

    public virtual bool PerformClick()
    {
      // Both the Click handlers and a listener set with SetOnClickListener run here, whereas in
      // Xamarin.Android they share the view's single click listener, so setting one replaces the
      // other.
      Click?.Invoke(this, EventArgs.Empty);
      _clickListener?.OnClick(this);
      return HasOnClickListeners;
    }

    // A finger down and up on the view, as its touch listener gets them; true when the listener took them.
    internal bool DispatchTouch()
    {
      var handled = false;
      foreach (var action in new[] { MotionEventActions.Down, MotionEventActions.Up })
      {
        var args = new TouchEventArgs(true, new MotionEvent(action));
        Touch?.Invoke(this, args);
        handled |= Touch != null && args.Handled;
      }
      return handled;
    }

    public bool PerformLongClick()
    {
      var args = new LongClickEventArgs(true);
      LongClick?.Invoke(this, args);
      return LongClick != null && args.Handled;
    }

    public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

    public virtual View FindViewById(int id) => Id == id ? this : null;

    public bool RequestFocus()
    {
      if (Window(this) is Window window && window.CurrentFocus != this)
      {
        var previous = window.CurrentFocus;
        window.CurrentFocus = this;
        previous?.FocusChange?.Invoke(previous, new FocusChangeEventArgs(false));
        FocusChange?.Invoke(this, new FocusChangeEventArgs(true));
      }
      // Always true here, even for a view outside any window, where Android returns false when the
      // view cannot take focus.
      return true;
    }

    public void ClearFocus()
    {
      if (Window(this) is Window window && window.CurrentFocus == this)
      {
        window.CurrentFocus = null;
        FocusChange?.Invoke(this, new FocusChangeEventArgs(false));
      }
    }

    static Window Window(View view) => (view.RootView as Window.Decor)?.Window;

    /// <summary>
    /// Padding is not stored by this stub, unlike Android, where the values are kept and used by
    /// later layout passes.
    /// </summary>
    public void SetPadding(int left, int top, int right, int bottom)
    {
    }

    public void RequestLayout()
    {
    }

    public void GetLocationOnScreen(int[] location)
    {
      // Always the origin here, since nothing is laid out, whereas Android writes the view's
      // actual position on the screen.
      location[0] = 0;
      location[1] = 0;
    }

    public void GetWindowVisibleDisplayFrame(Rect outRect) => outRect.Set(0, 0, 0, 0);

    public void SetBackgroundColor(Color color) => Background = new ColorDrawable(color);

    public void StartAnimation(Animations.Animation animation)
    {
      Animation = animation;
      animation.Run();
    }

    public interface IOnClickListener : Runtime.IJavaObject
    {
      void OnClick(View v);
    }

    public class LongClickEventArgs : EventArgs
    {
      public LongClickEventArgs(bool handled) => Handled = handled;

      public bool Handled { get; set; }
    }

    public class TouchEventArgs : EventArgs
    {
      public TouchEventArgs(bool handled, MotionEvent e)
      {
        Handled = handled;
        Event = e;
      }

      public bool Handled { get; set; }

      public MotionEvent Event { get; }
    }

    public class FocusChangeEventArgs : EventArgs
    {
      public FocusChangeEventArgs(bool hasFocus) => HasFocus = hasFocus;

      public bool HasFocus { get; }
    }

    public class KeyEventArgs : EventArgs
    {
      public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent e)
      {
        Handled = handled;
        KeyCode = keyCode;
        Event = e;
      }

      public bool Handled { get; set; }

      public Keycode KeyCode { get; }

      public KeyEvent Event { get; }
    }
  }

  public interface IBinder
  {
  }

  public class ViewTreeObserver : Java.Lang.Object
  {
    // Raised after the layout pass, which the device stand-in does not run.
    public event EventHandler GlobalLayout;
  }

  public class ViewGroup : View
  {
    readonly List<View> _children = new List<View>();

    public ViewGroup(Context context) : base(context)
    {
    }

    public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public int ChildCount => _children.Count;

    public View GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

    public virtual void AddView(View child) => AddView(child, -1);

    public virtual void AddView(View child, int index)
    {
      // A child that already has a parent is moved silently here, where Android throws
      // IllegalStateException and requires it to be removed first.
      child.Parent?.RemoveView(child);
      child.Parent = this;
      if (index < 0)
        _children.Add(child);
      else
        _children.Insert(index, child);
    }

    public virtual void RemoveView(View view)
    {
      if (_children.Remove(view))
        view.Parent = null;
    }

    public virtual void RemoveAllViews()
    {
      foreach (var child in _children)
        child.Parent = null;
      _children.Clear();
    }

    public override View FindViewById(int id)
    {
      if (Id == id)
        return this;
      foreach (var child in _children)
        if (child.FindViewById(id) is View found)
          return found;
      return null;
    }

    public class LayoutParams : Java.Lang.Object
    {
      public const int MatchParent = -1;
      public const int WrapContent = -2;

      public LayoutParams(int width, int height)
      {
        Width = width;
        Height = height;
      }

      public int Width { get; set; }

      public int Height { get; set; }
    }

    public class MarginLayoutParams : LayoutParams
    {
      public MarginLayoutParams(int width, int height) : base(width, height)
      {
      }

      public int LeftMargin { get; set; }

      public int TopMargin { get; set; }

      public int RightMargin { get; set; }

      public int BottomMargin { get; set; }
    }
  }

  public class Window : Java.Lang.Object
  {
    public Window(Context context) => DecorView = new Decor(context, this);

    public ViewGroup DecorView { get; }

    public View CurrentFocus { get; internal set; }

    /// <summary>
    /// The mode is ignored by this stub, unlike Android, which uses it to decide how the window
    /// reacts to the keyboard.
    /// </summary>
    public void SetSoftInputMode(SoftInput mode)
    {
    }

    internal sealed class Decor : FrameLayout
    {
      public Decor(Context context, Window window) : base(context) => Window = window;

      public Window Window { get; }
    }
  }

  // Builds the views of a layout resource: element names are short names of Android.Widget,
  // Android.Views or Android.Webkit types, or full C# type names (any case).
  public class LayoutInflater : Java.Lang.Object
  {
    const string AndroidNs = "{http://schemas.android.com/apk/res/android}";

    readonly Context _context;

    public LayoutInflater(Context context) => _context = context;

    public static LayoutInflater From(Context context) => new LayoutInflater(context);

    public static LayoutInflater FromContext(Context context) => new LayoutInflater(context);

    public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

    public View Inflate(int resource, ViewGroup root, bool attachToRoot)
    {
      if (Android.Resource.Layout.Create(_context, resource) is View framework)
        return Attach(framework, root, attachToRoot);
      var name = Phone.ResourceName(resource) ?? throw new ArgumentException($"no layout resource {resource}");
      var element = Phone.LoadXml("layout", name.Substring(name.IndexOf('/') + 1));
      // With a null root the merged children are built and then dropped, and null is returned,
      // whereas Android throws InflateException when a merge layout lacks a root to attach to.
      if (element.Name.LocalName == "merge")
      {
        foreach (var child in element.Elements())
          Build(child, root);
        return root;
      }
      return Attach(Build(element, null), root, attachToRoot);
    }

    static View Attach(View view, ViewGroup root, bool attachToRoot)
    {
      // When not attaching, the root's layout parameters are not applied to the view, unlike
      // Android, which generates them from the root.
      if (root == null || !attachToRoot)
        return view;
      root.AddView(view);
      return root;
    }

    View Build(XElement element, ViewGroup parent)
    {
      var name = element.Name.LocalName;
      if (name == "include")
      {
        var layout = Phone.LoadXml("layout", element.Attribute("layout").Value.Split('/').Last());
        if (layout.Name.LocalName == "merge")
        {
          foreach (var child in layout.Elements())
            Build(child, parent);
          return null;
        }
        var included = Build(layout, parent);
        Apply(included, element);
        return included;
      }
      View view;
      if (name == "fragment")
      {
        var frame = new FrameLayout(_context);
        Apply(frame, element);
        parent?.AddView(frame);
        var type = FindType((string)element.Attribute(AndroidNs + "name") ?? (string)element.Attribute("class"));
        ((AndroidX.Fragment.App.FragmentActivity)_context).SupportFragmentManager.AddFromLayout((AndroidX.Fragment.App.Fragment)Activator.CreateInstance(type), frame);
        return frame;
      }
      view = Create(FindType(name), new AttributeSet(element));
      Apply(view, element);
      parent?.AddView(view);
      if (view is ViewGroup group && !(view is AdapterView))
        foreach (var child in element.Elements())
          Build(child, group);
      return view;
    }

    View Create(Type type, AttributeSet attrs)
    {
      if (type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) }) != null)
        return (View)Activator.CreateInstance(type, _context, attrs);
      return (View)Activator.CreateInstance(type, _context);
    }

    static Type FindType(string name)
    {
      var type = name.Contains('.')
        ? Phone.FindType(name)
        : new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }.Select(ns => Phone.FindType(ns + name)).FirstOrDefault(t => t != null);
      return type ?? throw new InvalidOperationException($"inflating: no view type '{name}'");
    }

    /// <summary>
    /// Only id, visibility, enabled, text, hint, a password inputType and checked are applied here;
    /// Android also applies sizes, margins, gravity and every other attribute it knows.
    /// </summary>
    static void Apply(View view, XElement element)
    {
      string Attr(string name) => (string)element.Attribute(AndroidNs + name);
      if (Attr("id") is string id)
        view.Id = Phone.ResourceId("id", id.Split('/').Last());
      if (Attr("visibility") is string visibility)
        view.Visibility = visibility == "gone" ? ViewStates.Gone : visibility == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
      if (Attr("enabled") is string enabled)
        view.Enabled = enabled != "false";
      if (view is TextView text)
      {
        // Any inputType containing the word password, including a numeric one, becomes a text
        // password here, whereas Android keeps the class and variation that were given.
        if (Attr("inputType") is string inputType && inputType.Contains("assword"))
          text.InputType = Text.InputTypes.ClassText | Text.InputTypes.TextVariationPassword;
        if (Attr("text") is string value)
          text.Text = Phone.StringValue(value);
        if (Attr("hint") is string hint)
          text.Hint = Phone.StringValue(hint);
      }
      if (view is Google.Android.Material.TextField.TextInputLayout layout && Attr("hint") is string layoutHint)
        layout.Hint = Phone.StringValue(layoutHint);
      if (view is CompoundButton button && Attr("checked") is string isChecked)
        button.Checked = isChecked == "true";
    }
  }

  public interface IMenu
  {
    IMenuItem FindItem(int id);

    int Size();

    IMenuItem GetItem(int index);

    bool HasVisibleItems { get; }
  }

  public interface IMenuItem
  {
    int ItemId { get; }

    string TitleFormatted { get; }

    bool IsVisible { get; }

    bool IsEnabled { get; }

    IMenuItem SetVisible(bool visible);

    IMenuItem SetEnabled(bool enabled);

    IMenuItem SetTitle(string title);

    IMenuItem SetIcon(int iconRes);

    IMenuItem SetIcon(Drawable icon);
  }

  public class Menu : Java.Lang.Object, IMenu
  {
    internal readonly List<MenuItem> Items = new List<MenuItem>();

    public Menu(Context context) => Context = context;

    public Context Context { get; }

    public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);

    public int Size() => Items.Count;

    public IMenuItem GetItem(int index) => Items[index];

    public bool HasVisibleItems => Items.Any(i => i.IsVisible);
  }

  public class MenuItem : Java.Lang.Object, IMenuItem
  {
    public MenuItem(int id, string title)
    {
      ItemId = id;
      TitleFormatted = title;
    }

    public int ItemId { get; }

    public string TitleFormatted { get; private set; }

    public bool IsVisible { get; private set; } = true;

    public bool IsEnabled { get; private set; } = true;

    public IMenuItem SetVisible(bool visible)
    {
      IsVisible = visible;
      return this;
    }

    public IMenuItem SetEnabled(bool enabled)
    {
      IsEnabled = enabled;
      return this;
    }

    public IMenuItem SetTitle(string title)
    {
      TitleFormatted = title;
      return this;
    }

    /// <summary>
    /// The icon is ignored by both overloads, unlike Android, which stores it on the item.
    /// </summary>
    public IMenuItem SetIcon(int iconRes) => this;

    public IMenuItem SetIcon(Drawable icon) => this;
  }

  public class MenuInflater : Java.Lang.Object
  {
    const string AndroidNs = "{http://schemas.android.com/apk/res/android}";

    public MenuInflater(Context context)
    {
    }

    public void Inflate(int menuRes, IMenu menu)
    {
      var name = Phone.ResourceName(menuRes) ?? throw new ArgumentException($"no menu resource {menuRes}");
      // Items of nested submenus and groups are flattened into this one menu, whereas Android
      // builds submenus for them and applies group attributes.
      foreach (var item in Phone.LoadXml("menu", name.Substring(name.IndexOf('/') + 1)).Descendants("item"))
      {
        var id = (string)item.Attribute(AndroidNs + "id");
        var menuItem = new MenuItem(id == null ? 0 : Phone.ResourceId("id", id.Split('/').Last()), Phone.StringValue((string)item.Attribute(AndroidNs + "title")));
        menuItem.SetVisible((string)item.Attribute(AndroidNs + "visible") != "false");
        menuItem.SetEnabled((string)item.Attribute(AndroidNs + "enabled") != "false");
        ((Menu)menu).Items.Add(menuItem);
      }
    }
  }
}

namespace Android.Views.InputMethods
{
  public enum ImeAction
  {
    None = 1,
    Go = 2,
    Search = 3,
    Send = 4,
    Next = 5,
    Done = 6
  }

  [Flags]
  public enum ShowFlags
  {
    Implicit = 1,
    Forced = 2
  }

  [Flags]
  public enum HideSoftInputFlags
  {
    None = 0,
    ImplicitOnly = 1,
    Implicit = 1,
    NotAlways = 2
  }

  // The device stand-in has no on-screen keyboard: showing and hiding change nothing.
  public class InputMethodManager : Java.Lang.Object
  {
    public bool ShowSoftInput(View view, ShowFlags flags) => false;

    public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags)
    {
    }

    public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags) => false;

    public bool HideSoftInputFromWindow(IBinder windowToken, int flags) => false;
  }
}

namespace Android.Views.Animations
{
  public enum Dimension
  {
    Absolute = 0,
    RelativeToSelf = 1,
    RelativeToParent = 2
  }

  public interface IInterpolator
  {
  }

  public class LinearInterpolator : Java.Lang.Object, IInterpolator
  {
  }

  // A view animation: it runs at once, its start and end raised on the main thread.
  public class Animation : Java.Lang.Object
  {
    public long Duration { get; set; }

    public bool FillAfter { get; set; }

    public IInterpolator Interpolator { get; set; }

    public event EventHandler<AnimationStartEventArgs> AnimationStart;

    public event EventHandler<AnimationEndEventArgs> AnimationEnd;

    internal void Run() => Phone.Post(() =>
    {
      AnimationStart?.Invoke(this, new AnimationStartEventArgs(this));
      AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this));
    });

    public class AnimationStartEventArgs : EventArgs
    {
      public AnimationStartEventArgs(Animation animation) => Animation = animation;

      public Animation Animation { get; }
    }

    public class AnimationEndEventArgs : EventArgs
    {
      public AnimationEndEventArgs(Animation animation) => Animation = animation;

      public Animation Animation { get; }
    }
  }

  public class RotateAnimation : Animation
  {
    public RotateAnimation(float fromDegrees, float toDegrees, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue)
    {
      FromDegrees = fromDegrees;
      ToDegrees = toDegrees;
    }

    public float FromDegrees { get; }

    public float ToDegrees { get; }
  }
}

namespace Android.Animation
{
  // A value animation: started, it reaches its last value and ends on the following main-thread turn.
  public class ValueAnimator : Java.Lang.Object
  {
    int[] _values;

    public Java.Lang.Object AnimatedValue { get; private set; }

    public long Duration { get; private set; }

    public event EventHandler AnimationStart;

    public event EventHandler<AnimatorUpdateEventArgs> Update;

    public event EventHandler AnimationEnd;

    public static ValueAnimator OfInt(params int[] values) => new ValueAnimator { _values = values, AnimatedValue = values[0] };

    public ValueAnimator SetDuration(long duration)
    {
      Duration = duration;
      return this;
    }

    public void Start()
    {
      void Finish()
      {
        // Only a single update carrying the last value is raised, whereas Android raises one
        // update per animation frame with the values in between.
        AnimatedValue = _values[_values.Length - 1];
        Update?.Invoke(this, new AnimatorUpdateEventArgs(this));
        AnimationEnd?.Invoke(this, EventArgs.Empty);
      }
      if (OS.Looper.MainLooper.IsCurrentThread)
      {
        AnimationStart?.Invoke(this, EventArgs.Empty);
        Phone.Post(Finish);
      }
      else
        Phone.Post(() =>
        {
          AnimationStart?.Invoke(this, EventArgs.Empty);
          Finish();
        });
    }

    public class AnimatorUpdateEventArgs : EventArgs
    {
      public AnimatorUpdateEventArgs(ValueAnimator animation) => Animation = animation;

      public ValueAnimator Animation { get; }
    }
  }
}
