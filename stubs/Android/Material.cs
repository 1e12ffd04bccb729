// Stand-in for the Google.Android.Material bindings the app calls: MaterialButton,
// TextInputLayout (hint, error, counter), TabLayout following a ViewPager, AppBarLayout and
// Slider with its change listeners.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.ViewPager.Widget;

namespace Google.Android.Material.Button
{
  public class MaterialButton : global::Android.Widget.Button
  {
    public MaterialButton(Context context) : base(context)
    {
    }

    public MaterialButton(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }
}

namespace Google.Android.Material.TextField
{
  public class TextInputLayout : LinearLayout
  {
    public TextInputLayout(Context context) : base(context)
    {
    }

    public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public string Hint { get; set; }

    /// <summary>
    /// Only stored; the real layout shows the error text under the field.
    /// </summary>
    public string Error { get; set; }

    public bool CounterEnabled { get; set; }

    public int CounterMaxLength { get; set; }

    public ColorStateList DefaultHintTextColor { get; set; }

    public ColorStateList HintTextColor { get; set; }
  }
}

namespace Google.Android.Material.AppBar
{
  public class AppBarLayout : LinearLayout
  {
    public AppBarLayout(Context context) : base(context)
    {
    }

    public AppBarLayout(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }
}

namespace Google.Android.Material.Tabs
{
  public class TabLayout : ViewGroup
  {
    readonly List<Tab> _tabs = new List<Tab>();

    public TabLayout(Context context) : base(context)
    {
    }

    public TabLayout(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public int SelectedTabPosition { get; private set; } = -1;

    public int TabCount => _tabs.Count;

    public Tab GetTabAt(int index) => index >= 0 && index < _tabs.Count ? _tabs[index] : null;

    public event EventHandler<TabSelectedEventArgs> TabSelected;

    public Tab NewTab() => new Tab(this, _tabs.Count);

    // The first tab added is selected.
    public void AddTab(Tab tab)
    {
      _tabs.Add(tab);
      if (_tabs.Count == 1)
        SelectTab(tab);
    }

    // Tabs named by the pager's page titles; choosing a tab moves the pager and the pager's page selects the tab.
    public void SetupWithViewPager(ViewPager viewPager)
    {
      _tabs.Clear();
      for (var i = 0; i < (viewPager.Adapter?.Count ?? 0); i++)
        _tabs.Add(new Tab(this, i) { Text = viewPager.PageTitle(i) });
      SelectedTabPosition = _tabs.Count > 0 ? viewPager.CurrentItem : -1;
      // A second call adds these handlers again; the real TabLayout detaches the previous pager
      // first and accepts null to detach, which throws here.
      TabSelected += (s, e) => viewPager.CurrentItem = e.Tab.Position;
      viewPager.CurrentItemChanged += () => SelectedTabPosition = viewPager.CurrentItem;
    }

    internal void SelectTab(Tab tab)
    {
      if (SelectedTabPosition == tab.Position)
        return;
      SelectedTabPosition = tab.Position;
      TabSelected?.Invoke(this, new TabSelectedEventArgs(tab));
    }

    public class TabSelectedEventArgs : EventArgs
    {
      public TabSelectedEventArgs(Tab tab) => Tab = tab;

      public Tab Tab { get; }
    }

    public class Tab : Java.Lang.Object
    {
      readonly TabLayout _parent;

      internal Tab(TabLayout parent, int position)
      {
        _parent = parent;
        Position = position;
      }

      public int Position { get; }

      public string Text { get; set; }

      public Tab SetText(string text)
      {
        Text = text;
        return this;
      }

      public void Select() => _parent.SelectTab(this);
    }
  }
}

namespace Google.Android.Material.Slider
{
  public interface IBaseOnChangeListener
  {
    void OnValueChange(Java.Lang.Object slider, float value, bool fromUser);
  }

  public abstract class BaseSlider : View
  {
    readonly List<IBaseOnChangeListener> _listeners = new List<IBaseOnChangeListener>();
    float _value;

    protected BaseSlider(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public float Value
    {
      get => _value;
      set => SetValue(value, false);
    }

    public void AddOnChangeListener(IBaseOnChangeListener listener) => _listeners.Add(listener);

    // A user's drag reports fromUser.
    internal void SetValue(float value, bool fromUser)
    {
      // No range or step check here; the real Slider throws when the value lies outside its bounds
      // or off its step.
      if (_value == value)
        return;
      _value = value;
      _listeners.ToList().ForEach(l => l.OnValueChange(this, value, fromUser));
    }
  }

  public class Slider : BaseSlider
  {
    public Slider(Context context) : base(context, null)
    {
    }

    public Slider(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }
  }
}
