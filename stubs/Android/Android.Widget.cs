// Stand-in for Mono.Android's Android.Widget: text, buttons, images and layouts keeping their
// properties; list views and spinners asking their adapter for each row's view on the layout
// pass that follows a change; toasts and popup menus kept by the phone; date and time pickers.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;

namespace Android.Widget
{
  /// <summary>
  /// The TextView of this stub notifies only on a real change: setting the same text returns before
  /// TextChanged and AfterTextChanged, while Android's setText notifies its watchers even when the
  /// text is unchanged.
  /// </summary>
  public class FrameLayout : ViewGroup
  {
    public FrameLayout(Context context) : base(context)
    {
    }

    public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }

  public class LinearLayout : ViewGroup
  {
    public LinearLayout(Context context) : base(context)
    {
    }

    public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public new class LayoutParams : MarginLayoutParams
    {
      public LayoutParams(int width, int height) : base(width, height)
      {
      }
    }
  }

  public class RelativeLayout : ViewGroup
  {
    public RelativeLayout(Context context) : base(context)
    {
    }

    public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }

  public class ScrollView : FrameLayout
  {
    public ScrollView(Context context) : base(context)
    {
    }

    public ScrollView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }

  public class ProgressBar : View
  {
    public ProgressBar(Context context) : base(context)
    {
    }

    public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }

  public class TextView : View
  {
    string _text = "";
    Java.Lang.ICharSequence _formatted;

    public TextView(Context context) : base(context)
    {
    }

    public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    // Setting the text clears the error and raises TextChanged and AfterTextChanged, as the framework's watchers see it.
    public string Text
    {
      get => _text;
      set
      {
        var before = _text;
        _text = value ?? "";
        _formatted = null;
        if (before == _text)
          return;
        Error = null;
        TextChanged?.Invoke(this, new TextChangedEventArgs(_text, 0, before.Length, _text.Length));
        AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new SpannableStringBuilder(_text)));
      }
    }

    public Java.Lang.ICharSequence TextFormatted
    {
      get => _formatted;
      set
      {
        Text = value?.ToString();
        _formatted = value;
      }
    }

    public string Hint { get; set; }

    public string Error { get; set; }

    public InputTypes InputType { get; set; } = InputTypes.ClassText;

    public bool IsPassword => (InputType & InputTypes.TextVariationPassword) == InputTypes.TextVariationPassword
                              && (InputType & InputTypes.TextVariationVisiblePassword) != InputTypes.TextVariationVisiblePassword;

    public Color CurrentTextColor { get; private set; }

    public PaintFlags PaintFlags { get; set; }

    public Text.Method.IMovementMethod MovementMethod { get; set; }

    public TextUtils.TruncateAt Ellipsize { get; set; }

    public event EventHandler<TextChangedEventArgs> TextChanged;

    public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

    public event EventHandler<EditorActionEventArgs> EditorAction;

    public void SetText(Java.Lang.ICharSequence text, BufferType type) => TextFormatted = text;

    public void SetTextColor(Color color) => CurrentTextColor = color;

    /// <summary>
    /// Link colour is not kept here; on Android it colours the links in the text.
    /// </summary>
    public void SetLinkTextColor(Color color)
    {
    }

    public void SetHighlightColor(Color color)
    {
    }

    /// <summary>
    /// The typeface and style are ignored in this stub; on Android they change the font the text is
    /// drawn with.
    /// </summary>
    public void SetTypeface(Typeface typeface, TypefaceStyle style)
    {
    }

    /// <summary>
    /// Single-line and max-lines settings are ignored here, while Android limits the lines shown.
    /// </summary>
    public void SetSingleLine(bool singleLine = true)
    {
    }

    public int MaxHeight { get; private set; } = int.MaxValue;

    public void SetMaxHeight(int maxPixels) => MaxHeight = maxPixels;

    public void SetMaxLines(int maxLines)
    {
    }

    public void SetRawInputType(InputTypes type) => InputType = type;

    public void SetImeActionLabel(string label, ImeAction actionId)
    {
    }

    public enum BufferType
    {
      Normal,
      Spannable,
      Editable
    }

    public class EditorActionEventArgs : EventArgs
    {
      public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e)
      {
        Handled = handled;
        ActionId = actionId;
        Event = e;
      }

      public bool Handled { get; set; }

      public ImeAction ActionId { get; }

      public KeyEvent Event { get; }
    }
  }

  public class EditText : TextView
  {
    public EditText(Context context) : base(context)
    {
    }

    public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }

  public class AutoCompleteTextView : EditText
  {
    public AutoCompleteTextView(Context context) : base(context)
    {
    }

    public AutoCompleteTextView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public IListAdapter Adapter { get; set; }
  }

  // A button has its theme's background drawable.
  public class Button : TextView
  {
    public Button(Context context) : base(context) => Background = new Graphics.Drawables.GradientDrawable();

    public Button(Context context, IAttributeSet attrs) : base(context, attrs) => Background = new Graphics.Drawables.GradientDrawable();
  }

  public class CompoundButton : Button
  {
    bool _checked;

    public CompoundButton(Context context) : base(context)
    {
    }

    public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public bool Checked
    {
      get => _checked;
      set
      {
        if (_checked == value)
          return;
        _checked = value;
        CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
      }
    }

    public event EventHandler<CheckedChangeEventArgs> CheckedChange;

    // A tap toggles the button, then runs its click handlers.
    public override bool PerformClick()
    {
      Checked = !Checked;
      return base.PerformClick();
    }

    public class CheckedChangeEventArgs : EventArgs
    {
      public CheckedChangeEventArgs(bool isChecked) => IsChecked = isChecked;

      public bool IsChecked { get; }
    }
  }

  public class CheckBox : CompoundButton
  {
    public CheckBox(Context context) : base(context)
    {
    }

    public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }

  public class Switch : CompoundButton
  {
    public Switch(Context context) : base(context)
    {
    }

    public Switch(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }

  public class CheckedTextView : TextView
  {
    public CheckedTextView(Context context) : base(context)
    {
    }

    public CheckedTextView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }

  public class ImageView : View
  {
    public ImageView(Context context) : base(context)
    {
    }

    public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public Drawable Drawable { get; private set; }

    public Bitmap Bitmap { get; private set; }

    public int ImageResource { get; private set; }

    public void SetImageDrawable(Drawable drawable) => Drawable = drawable;

    public void SetImageBitmap(Bitmap bitmap) => Bitmap = bitmap;

    // A resource that cannot be found leaves the image empty, as the framework logs and goes on.
    public void SetImageResource(int resId)
    {
      ImageResource = resId;
      try
      {
        Drawable = Drawable.Load(resId);
      }
      catch (Exception)
      {
        Drawable = null;
      }
    }

    /// <summary>
    /// The colour filter is ignored in this stub; Android tints the drawn image with it.
    /// </summary>
    public void SetColorFilter(Color color)
    {
    }
  }

  public class ImageButton : ImageView
  {
    public ImageButton(Context context) : base(context)
    {
    }

    public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }

  public enum ScrollbarStyles
  {
    InsideOverlay = 0,
    OutsideOverlay = 33554432
  }

  public interface IAdapter
  {
    int Count { get; }

    long GetItemId(int position);

    View GetView(int position, View convertView, ViewGroup parent);

    void RegisterDataSetObserver(Action observer);
  }

  public interface IListAdapter : IAdapter
  {
  }

  public interface ISpinnerAdapter : IAdapter
  {
    View GetDropDownView(int position, View convertView, ViewGroup parent);
  }

  public interface ISectionIndexer
  {
    int GetPositionForSection(int sectionIndex);

    int GetSectionForPosition(int position);

    Java.Lang.Object[] GetSections();
  }

  public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
  {
    readonly List<Action> _observers = new List<Action>();

    public abstract int Count { get; }

    public abstract long GetItemId(int position);

    public abstract View GetView(int position, View convertView, ViewGroup parent);

    public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);

    public virtual Java.Lang.Object GetItem(int position) => null;

    public void RegisterDataSetObserver(Action observer) => _observers.Add(observer);

    public void NotifyDataSetChanged()
    {
      foreach (var observer in _observers.ToList())
        observer();
    }
  }

  public abstract class BaseAdapter<T> : BaseAdapter
  {
    public abstract T this[int position] { get; }
  }

  /// <summary>
  /// GetItem is not overridden, so it gives null from BaseAdapter, unlike Android's ArrayAdapter,
  /// which returns the object at the position.
  /// </summary>
  public class ArrayAdapter : BaseAdapter
  {
    readonly Context _context;
    readonly int _resource;
    readonly List<object> _objects;
    int _dropDownResource;

    public ArrayAdapter(Context context, int resource, System.Collections.IList objects)
    {
      _context = context;
      _resource = _dropDownResource = resource;
      _objects = objects.Cast<object>().ToList();
    }

    public override int Count => _objects.Count;

    public override long GetItemId(int position) => position;

    public void SetDropDownViewResource(int resource) => _dropDownResource = resource;

    public override View GetView(int position, View convertView, ViewGroup parent) => Row(_resource, position, convertView, parent);

    public override View GetDropDownView(int position, View convertView, ViewGroup parent) => Row(_dropDownResource, position, convertView, parent);

    View Row(int resource, int position, View convertView, ViewGroup parent)
    {
      var view = convertView ?? new LayoutInflater(_context).Inflate(resource, parent, false);
      var text = view as TextView ?? view.FindViewById<TextView>(Android.Resource.Id.Text1);
      text.Text = _objects[position]?.ToString();
      return view;
    }
  }

  public class ArrayAdapter<T> : ArrayAdapter
  {
    readonly IList<T> _items;

    public ArrayAdapter(Context context, int resource, IList<T> objects) : base(context, resource, objects.ToList()) => _items = objects.ToList();

    public T this[int position] => _items[position];
  }

  // The rows of an adapter view are built on the layout pass that follows a change.
  public abstract class AdapterView : ViewGroup
  {
    IAdapter _adapter;
    bool _layoutPending;

    protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    protected IAdapter RawAdapter
    {
      get => _adapter;
      set
      {
        _adapter = value;
        value?.RegisterDataSetObserver(RequestRows);
        RequestRows();
      }
    }

    public int Count => _adapter?.Count ?? 0;

    public event EventHandler<ItemClickEventArgs> ItemClick;

    public event EventHandler<ItemLongClickEventArgs> ItemLongClick;

    public event EventHandler<ItemSelectedEventArgs> ItemSelected;

    void RequestRows()
    {
      if (_layoutPending)
        return;
      _layoutPending = true;
      Phone.Post(() =>
      {
        _layoutPending = false;
        LayoutRows();
      });
    }

    protected abstract void LayoutRows();

    public bool PerformItemClick(View view, int position, long id)
    {
      ItemClick?.Invoke(this, new ItemClickEventArgs(this, view, position, id));
      return ItemClick != null;
    }

    public bool PerformItemLongClick(View view, int position, long id)
    {
      var args = new ItemLongClickEventArgs(true, this, view, position, id);
      ItemLongClick?.Invoke(this, args);
      return ItemLongClick != null;
    }

    protected void RaiseItemSelected(View view, int position) => ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, view, position, position));

    public class ItemClickEventArgs : EventArgs
    {
      public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
      {
        Parent = parent;
        View = view;
        Position = position;
        Id = id;
      }

      public AdapterView Parent { get; }

      public View View { get; }

      public int Position { get; }

      public long Id { get; }
    }

    public class ItemLongClickEventArgs : ItemClickEventArgs
    {
      public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) : base(parent, view, position, id) => Handled = handled;

      public bool Handled { get; set; }
    }

    public class ItemSelectedEventArgs : ItemClickEventArgs
    {
      public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) : base(parent, view, position, id)
      {
      }
    }
  }

  public class ListView : AdapterView
  {
    public ListView(Context context) : this(context, null)
    {
    }

    public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public IListAdapter Adapter
    {
      get => (IListAdapter)RawAdapter;
      set => RawAdapter = value;
    }

    public bool FastScrollEnabled { get; set; }

    // Every row is laid out: the device's screen has room for all of them.
    protected override void LayoutRows()
    {
      var old = Enumerable.Range(0, ChildCount).Select(GetChildAt).ToList();
      RemoveAllViews();
      for (var i = 0; i < Count; i++)
        AddView(RawAdapter.GetView(i, i < old.Count ? old[i] : null, this));
    }
  }

  public class Spinner : AdapterView
  {
    int _selected = -1;
    int _reported = -1;

    public Spinner(Context context) : this(context, null)
    {
    }

    public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public ISpinnerAdapter Adapter
    {
      get => (ISpinnerAdapter)RawAdapter;
      set
      {
        _selected = value != null && value.Count > 0 ? 0 : -1;
        RawAdapter = value;
      }
    }

    public int SelectedItemPosition => _selected;

    public void SetSelection(int position)
    {
      _selected = position;
      LayoutRows();
    }

    // The spinner shows the selected row, and reports a changed selection after laying it out.
    protected override void LayoutRows()
    {
      if (_selected >= Count)
        _selected = Count - 1;
      if (_selected < 0 && Count > 0)
        _selected = 0;
      var old = GetChildAt(0);
      RemoveAllViews();
      if (_selected < 0)
        return;
      var view = RawAdapter.GetView(_selected, old, this);
      AddView(view);
      if (_reported == _selected)
        return;
      _reported = _selected;
      Phone.Post(() => RaiseItemSelected(view, _selected));
    }
  }

  public class DatePicker : FrameLayout
  {
    public DatePicker(Context context) : base(context)
    {
    }

    /// <summary>
    /// Year, month and day start at zero until UpdateDate is called, while a real DatePicker starts
    /// on the current date; DateTime throws on those zero values.
    /// </summary>
    public int Year { get; private set; }

    public int Month { get; private set; }

    public int DayOfMonth { get; private set; }

    public DateTime DateTime => new DateTime(Year, Month + 1, DayOfMonth);

    public void UpdateDate(int year, int month, int dayOfMonth)
    {
      Year = year;
      Month = month;
      DayOfMonth = dayOfMonth;
    }
  }

  public class TimePicker : FrameLayout
  {
    public TimePicker(Context context) : base(context)
    {
    }

    /// <summary>
    /// Hour and minute start at zero here; a real TimePicker starts at the current time.
    /// </summary>
    public int Hour { get; set; }

    public int Minute { get; set; }
  }

  public enum ToastLength
  {
    Short = 0,
    Long = 1
  }

  public class Toast : Java.Lang.Object
  {
    readonly string _text;

    Toast(string text) => _text = text;

    /// <summary>
    /// Context and duration are ignored, and Show only adds the text to the phone's toast list
    /// instead of drawing anything.
    /// </summary>
    public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

    public void Show() => Phone.Toasts.Add(_text);
  }

  public class PopupMenu : Java.Lang.Object
  {
    // Named as the framework's field, which the app reaches by Java reflection.
    readonly MenuPopupHelper mPopup = new MenuPopupHelper();

    public PopupMenu(Context context, View anchor, GravityFlags gravity) => Menu = new Views.Menu(context);

    public IMenu Menu { get; }

    public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

    public event EventHandler<DismissEventArgs> DismissEvent;

    public void Inflate(int menuRes) => new MenuInflater(null).Inflate(menuRes, Menu);

    public void Show() => Phone.OpenPopup = this;

    public void Dismiss()
    {
      if (Phone.OpenPopup == this)
        Phone.OpenPopup = null;
      DismissEvent?.Invoke(this, new DismissEventArgs());
    }

    internal void Choose(IMenuItem item)
    {
      Dismiss();
      MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(true, item));
    }

    public class MenuItemClickEventArgs : EventArgs
    {
      public MenuItemClickEventArgs(bool handled, IMenuItem item)
      {
        Handled = handled;
        Item = item;
      }

      public bool Handled { get; set; }

      public IMenuItem Item { get; }
    }

    public class DismissEventArgs : EventArgs
    {
    }

    sealed class MenuPopupHelper : Java.Lang.Object
    {
      bool _forceShowIcon;

      void SetForceShowIcon(bool forceShowIcon) => _forceShowIcon = forceShowIcon;
    }
  }
}
