// Stand-in for the AndroidX bindings the app calls: AppCompat (activity, action bar, toolbar),
// fragments with their manager and transactions (fragments follow their host's lifecycle),
// ViewPager with FragmentPagerAdapter, SwipeRefreshLayout, ContextCompat/ActivityCompat
// (permissions are granted), notifications kept by the phone, default shared preferences
// kept in a file, DrawableCompat, FileProvider, and the BiometricManager and BiometricPrompt of
// a fingerprint sensor.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.OS;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.Fragment.App
{
  public class FragmentActivity : Activity
  {
    FragmentManager _fragmentManager;

    public FragmentManager SupportFragmentManager => _fragmentManager ??= new FragmentManager(this, null);

    internal override void PerformCreate()
    {
      base.PerformCreate();
      SupportFragmentManager.MoveTo(Fragment.Created);
    }

    internal override void PerformResume()
    {
      SupportFragmentManager.ExecutePendingTransactions();
      base.PerformResume();
      SupportFragmentManager.MoveTo(Fragment.Resumed);
    }

    internal override void PerformPause()
    {
      SupportFragmentManager.MoveTo(Fragment.Started);
      base.PerformPause();
    }

    internal override void PerformStop()
    {
      SupportFragmentManager.MoveTo(Fragment.Created);
      base.PerformStop();
    }

    internal override void PerformDestroy()
    {
      if (IsStarted)
        PerformStop();
      SupportFragmentManager.MoveTo(Fragment.Initial);
      base.PerformDestroy();
    }
  }

  public class Fragment : Java.Lang.Object
  {
    internal const int Initial = 0, Created = 1, Started = 2, Resumed = 3;

    internal int State;
    internal ViewGroup Container;
    internal FragmentManager Manager;
    FragmentManager _childFragmentManager;

    public FragmentActivity Activity => Manager?.Activity;

    public Context Context => Activity;

    public View View { get; private set; }

    public bool RetainInstance { get; set; }

    public bool IsAdded => Manager != null;

    public FragmentManager ChildFragmentManager => _childFragmentManager ??= new FragmentManager(Activity, this);

    public FragmentManager FragmentManager => Manager;

    public void StartActivity(Intent intent) => Activity.StartActivity(intent);

    public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

    public virtual void OnResume()
    {
    }

    public virtual void OnPause()
    {
    }

    public virtual void OnDestroy()
    {
    }

    // Brings the fragment up or down to a state, calling its lifecycle methods on the way.
    internal void MoveTo(int target)
    {
      while (State < target)
      {
        State++;
        if (State == Created)
        {
          View = OnCreateView(Activity.LayoutInflater, Container, null);
          if (View != null)
            Container?.AddView(View);
        }
        else if (State == Resumed)
          OnResume();
        _childFragmentManager?.MoveTo(State);
      }
      while (State > target)
      {
        _childFragmentManager?.MoveTo(State - 1);
        if (State == Resumed)
          OnPause();
        else if (State == Created)
        {
          View?.Parent?.RemoveView(View);
          View = null;
          OnDestroy();
        }
        State--;
      }
    }
  }

  public class FragmentManager : Java.Lang.Object
  {
    readonly Fragment _parent;
    readonly List<Fragment> _added = new List<Fragment>();
    readonly List<Action> _pending = new List<Action>();

    internal FragmentManager(FragmentActivity activity, Fragment parent)
    {
      Activity = activity;
      _parent = parent;
    }

    internal FragmentActivity Activity { get; }

    public bool IsDestroyed { get; private set; }

    /// <summary>
    /// No back stack is kept: the count is always zero, unlike AndroidX, which counts transactions
    /// added with addToBackStack.
    /// </summary>
    public int BackStackEntryCount => 0;

    int HostState => _parent?.State ?? State;

    int State { get; set; }

    internal IEnumerable<Fragment> Added() => _added.ToList();

    public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);

    public Fragment FindFragmentById(int id) => _added.LastOrDefault(f => f.Container?.Id == id);

    /// <summary>
    /// Popping does nothing in this stub, while AndroidX reverses the last back-stack transaction.
    /// </summary>
    public void PopBackStack()
    {
    }

    // Committed transactions run after the current message, or when the host activity starts.
    internal void Enqueue(Action transaction)
    {
      _pending.Add(transaction);
      Phone.Post(() => ExecutePendingTransactions());
    }

    public bool ExecutePendingTransactions()
    {
      var pending = _pending.ToList();
      _pending.Clear();
      pending.ForEach(t => t());
      return pending.Count > 0;
    }

    internal void MoveTo(int state)
    {
      if (_parent == null)
        State = state;
      IsDestroyed = state == Fragment.Initial;
      foreach (var fragment in state > Fragment.Initial ? _added.ToList() : _added.AsEnumerable().Reverse().ToList())
        fragment.MoveTo(state);
    }

    internal void Add(Fragment fragment, ViewGroup container)
    {
      if (_added.Contains(fragment))
        return;
      fragment.Manager = this;
      fragment.Container = container;
      _added.Add(fragment);
      fragment.MoveTo(Math.Max(HostState, Fragment.Created));
    }

    internal void Remove(Fragment fragment)
    {
      if (!_added.Remove(fragment))
        return;
      fragment.MoveTo(Fragment.Initial);
      fragment.Manager = null;
    }

    // A <fragment> element of a layout is created and given its view while inflating.
    internal void AddFromLayout(Fragment fragment, ViewGroup container) => Add(fragment, container);

    internal ViewGroup Container(int id) => (ViewGroup)(_parent?.View?.FindViewById(id) ?? Activity.FindViewById(id))
      ?? throw new InvalidOperationException($"No view found for id {Phone.IdName(id) ?? id.ToString()} for fragment");
  }

  // Changes to the fragments, done when the manager executes its pending transactions.
  public class FragmentTransaction : Java.Lang.Object
  {
    readonly FragmentManager _manager;
    readonly List<Action> _operations = new List<Action>();

    internal FragmentTransaction(FragmentManager manager) => _manager = manager;

    public FragmentTransaction Add(int containerViewId, Fragment fragment)
    {
      _operations.Add(() => _manager.Add(fragment, _manager.Container(containerViewId)));
      return this;
    }

    public FragmentTransaction Replace(int containerViewId, Fragment fragment)
    {
      _operations.Add(() =>
      {
        foreach (var old in _manager.Added().Where(f => f.Container?.Id == containerViewId))
          _manager.Remove(old);
        _manager.Add(fragment, _manager.Container(containerViewId));
      });
      return this;
    }

    public FragmentTransaction Remove(Fragment fragment)
    {
      _operations.Add(() => _manager.Remove(fragment));
      return this;
    }

    /// <summary>
    /// Always gives 0, while AndroidX returns the back-stack entry id, or a negative number when
    /// the transaction was not added to the back stack.
    /// </summary>
    public int Commit()
    {
      _manager.Enqueue(() => _operations.ForEach(o => o()));
      return 0;
    }

    public int CommitAllowingStateLoss() => Commit();

  }

  public abstract class FragmentPagerAdapter : AndroidX.ViewPager.Widget.PagerAdapter
  {
    readonly FragmentManager _manager;

    public const int BehaviorResumeOnlyCurrentFragment = 1;

    // Only the current page's fragment is shown and resumed, as with BehaviorResumeOnlyCurrentFragment.
    protected FragmentPagerAdapter(FragmentManager fm, int behavior) => _manager = fm;

    public abstract Fragment GetItem(int position);

    public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) => null;

    internal override string PageTitle(int position) => GetPageTitleFormatted(position)?.ToString();

    // A page's fragment is added to the pager the first time the page is shown, and kept.
    internal override View InstantiateItem(ViewGroup container, int position)
    {
      var fragment = GetItem(position);
      if (!fragment.IsAdded)
        _manager.Add(fragment, container);
      return fragment.View;
    }
  }
}

namespace AndroidX.ViewPager.Widget
{
  public abstract class PagerAdapter : Java.Lang.Object
  {
    readonly List<Action> _observers = new List<Action>();

    public abstract int Count { get; }

    internal abstract string PageTitle(int position);

    internal abstract View InstantiateItem(ViewGroup container, int position);

    internal void RegisterObserver(Action observer) => _observers.Add(observer);

    public void NotifyDataSetChanged() => _observers.ToList().ForEach(o => o());
  }

  public class ViewPager : ViewGroup
  {
    PagerAdapter _adapter;
    int _currentItem;

    public ViewPager(Context context) : base(context)
    {
    }

    public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public PagerAdapter Adapter
    {
      get => _adapter;
      set
      {
        _adapter = value;
        _currentItem = 0;
        value?.RegisterObserver(ShowPage);
        Phone.Post(ShowPage);
      }
    }

    public int CurrentItem
    {
      get => _currentItem;
      set => SetCurrentItem(value, true);
    }

    public event EventHandler<PageSelectedEventArgs> PageSelected;

    public event EventHandler<PageScrollStateChangedEventArgs> PageScrollStateChanged;

    internal event Action CurrentItemChanged;

    internal string PageTitle(int position) => _adapter?.PageTitle(position);

    // A smooth move settles on the page, selects it and comes to rest, as a swipe does; a jump only selects it.
    // The page is made before the move starts.
    public void SetCurrentItem(int item, bool smoothScroll)
    {
      // An item outside the adapter's range is ignored here, while ViewPager clamps it to the
      // first or last page and moves there.
      if (_adapter == null || item < 0 || item >= _adapter.Count || item == _currentItem)
        return;
      _currentItem = item;
      ShowPage();
      if (smoothScroll)
        PageScrollStateChanged?.Invoke(this, new PageScrollStateChangedEventArgs(2));
      PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
      CurrentItemChanged?.Invoke();
      if (smoothScroll)
        PageScrollStateChanged?.Invoke(this, new PageScrollStateChangedEventArgs(0));
    }

    // Only the current page's view is shown.
    void ShowPage()
    {
      if (_adapter == null || _adapter.Count == 0)
        return;
      var page = _adapter.InstantiateItem(this, Math.Min(_currentItem, _adapter.Count - 1));
      for (var i = 0; i < ChildCount; i++)
        GetChildAt(i).Visibility = GetChildAt(i) == page ? ViewStates.Visible : ViewStates.Gone;
    }

    public class PageSelectedEventArgs : EventArgs
    {
      public PageSelectedEventArgs(int position) => Position = position;

      public int Position { get; }
    }

    public class PageScrollStateChangedEventArgs : EventArgs
    {
      public PageScrollStateChangedEventArgs(int state) => State = state;

      public int State { get; }
    }
  }
}

namespace AndroidX.SwipeRefreshLayout.Widget
{
  public class SwipeRefreshLayout : ViewGroup
  {
    public SwipeRefreshLayout(Context context) : base(context)
    {
    }

    public SwipeRefreshLayout(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public bool Refreshing { get; set; }

    public event EventHandler Refresh;

    // The user's pull: the spinner shows and Refresh is raised.
    internal void Pull()
    {
      Refreshing = true;
      Refresh?.Invoke(this, EventArgs.Empty);
    }
  }
}

namespace AndroidX.AppCompat.App
{
  public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
  {
    public ActionBar SupportActionBar { get; private set; }

    public void SetSupportActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) => SupportActionBar = new ActionBar(toolbar);
  }

  public class ActionBar : Java.Lang.Object
  {
    internal ActionBar(AndroidX.AppCompat.Widget.Toolbar toolbar) => Toolbar = toolbar;

    internal AndroidX.AppCompat.Widget.Toolbar Toolbar { get; }

    internal bool DisplayShowTitle { get; private set; } = true;

    internal bool DisplayHomeAsUp { get; private set; }

    public string Title
    {
      get => Toolbar?.Title;
      set
      {
        if (Toolbar != null)
          Toolbar.Title = value;
      }
    }

    public void SetDisplayShowTitleEnabled(bool showTitle) => DisplayShowTitle = showTitle;

    public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUp = showHomeAsUp;

    public void SetHomeAsUpIndicator(int resId)
    {
    }

    public void SetHomeAsUpIndicator(Android.Graphics.Drawables.Drawable indicator)
    {
    }
  }
}

namespace AndroidX.AppCompat.Widget
{
  public class Toolbar : ViewGroup
  {
    public Toolbar(Context context) : base(context) => Menu = new Menu(context);

    public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) => Menu = new Menu(context);

    public string Title { get; set; }

    public IMenu Menu { get; }

    public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

    public void InflateMenu(int resId) => new MenuInflater(Context).Inflate(resId, Menu);

    internal void Choose(IMenuItem item) => MenuItemClick?.Invoke(this, new MenuItemClickEventArgs(true, item));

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
  }
}

namespace AndroidX.Core.Content
{
  public static class ContextCompat
  {
    public static int GetColor(Context context, int id) => Phone.ColorValue(id);

    public static ColorStateList GetColorStateList(Context context, int id) => new ColorStateList(Phone.ColorValue(id));

    public static Drawable GetDrawable(Context context, int id) => Drawable.Load(id);

    /// <summary>
    /// Every permission is reported as granted, unlike Android, which reports denied until the user
    /// grants it.
    /// </summary>
    public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;
  }

  public static class FileProvider
  {
    /// <summary>
    /// The authority is ignored and a file URI of the path is returned, while FileProvider returns
    /// a content URI under that authority.
    /// </summary>
    public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) => Android.Net.Uri.FromFile(file.AbsolutePath);
  }
}

namespace AndroidX.Core.App
{
  public static class ActivityCompat
  {
    public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;

    // Every permission is granted on the device stand-in.
    public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) =>
      Phone.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));
  }

  public class NotificationCompat
  {
    public class Builder : Java.Lang.Object
    {
      readonly Notification _notification = new Notification();

      public Builder(Context context, string channelId)
      {
      }

      /// <summary>
      /// The small icon and auto-cancel setting are dropped; the channel id is ignored as well.
      /// </summary>
      public Builder SetSmallIcon(int icon) => this;

      public Builder SetContentTitle(string title)
      {
        _notification.Title = title;
        return this;
      }

      public Builder SetContentText(string text)
      {
        _notification.Text = text;
        return this;
      }

      public Builder SetAutoCancel(bool autoCancel) => this;

      public Builder SetContentIntent(PendingIntent intent)
      {
        _notification.ContentIntent = intent;
        return this;
      }

      public Notification Build() => _notification;
    }
  }

  // The phone's notification shade.
  public class NotificationManagerCompat : Java.Lang.Object
  {
    public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

    public void Notify(int id, Notification notification) => Phone.Notifications[id] = notification;

    public void Cancel(int id) => Phone.Notifications.Remove(id);

    public void CancelAll() => Phone.Notifications.Clear();
  }
}

namespace AndroidX.Core.Graphics.Drawable
{
  public static class DrawableCompat
  {
    public static Android.Graphics.Drawables.Drawable Wrap(Android.Graphics.Drawables.Drawable drawable) => drawable;

    public static void SetTint(Android.Graphics.Drawables.Drawable drawable, int tint) => drawable.Tint = tint;
  }
}

namespace AndroidX.Preference
{
  // Shared preferences in a file of the phone's data folder.
  public class SharedPreferences : Java.Lang.Object, ISharedPreferences
  {
    internal SharedPreferences(string path) => Path = path;

    internal string Path { get; }
  }

  public static class PreferenceManager
  {
    public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
      new SharedPreferences(System.IO.Path.Combine(Phone.DataFolder, "shared_prefs", Phone.PackageName + "_preferences.xml"));
  }
}

namespace AndroidX.Biometric
{
  using AndroidX.Fragment.App;

  public class BiometricManager : Java.Lang.Object
  {
    public const int BiometricSuccess = 0;
    public const int BiometricErrorNoneEnrolled = 11;

    public static BiometricManager From(Context context) => new BiometricManager();

    // The device stand-in has a fingerprint sensor; it can authenticate once a finger is enrolled.
    public int CanAuthenticate() => Phone.FingerprintEnrolled ? BiometricSuccess : BiometricErrorNoneEnrolled;
  }

  // The system's prompt, shown as a dialog with its title and negative button until a finger the
  // phone knows is put on the sensor, the negative button is pressed or back cancels it.
  public class BiometricPrompt : Java.Lang.Object
  {
    public const int ErrorHwUnavailable = 1;
    public const int ErrorUserCanceled = 10;
    public const int ErrorNoBiometrics = 11;
    public const int ErrorHwNotPresent = 12;
    public const int ErrorNegativeButton = 13;

    readonly FragmentActivity _activity;
    readonly AuthenticationCallback _callback;

    public BiometricPrompt(FragmentActivity activity, AuthenticationCallback callback)
    {
      _activity = activity;
      _callback = callback;
    }

    public void Authenticate(PromptInfo info) => new PromptDialog(_activity, info, _callback).Show();

    internal class PromptDialog : AlertDialog
    {
      readonly AuthenticationCallback _callback;

      public PromptDialog(Context context, PromptInfo info, AuthenticationCallback callback) : base(context)
      {
        _callback = callback;
        Title = info.Title;
        AddButton(DialogButtonType.Negative, info.NegativeButtonText, (s, e) => callback.OnAuthenticationError(ErrorNegativeButton, new Java.Lang.String(info.NegativeButtonText)));
        CancelEvent += (s, e) => callback.OnAuthenticationError(ErrorUserCanceled, new Java.Lang.String("Authentication canceled by user."));
      }

      // An enrolled finger closes the prompt and authenticates; another one fails and the prompt stays.
      public void Touch(bool enrolled)
      {
        if (!enrolled)
        {
          _callback.OnAuthenticationFailed();
          return;
        }
        Dismiss();
        _callback.OnAuthenticationSucceeded(new AuthenticationResult());
      }
    }

    public class PromptInfo : Java.Lang.Object
    {
      internal string Title { get; private set; }

      internal string NegativeButtonText { get; private set; }

      public class Builder : Java.Lang.Object
      {
        readonly PromptInfo _info = new PromptInfo();

        public Builder SetTitle(string title)
        {
          _info.Title = title;
          return this;
        }

        public Builder SetNegativeButtonText(string text)
        {
          _info.NegativeButtonText = text;
          return this;
        }

        /// <summary>
        /// Build never checks its fields here, while AndroidX throws when the title is empty or,
        /// with no device credential allowed, the negative button text is empty.
        /// </summary>
        public PromptInfo Build() => _info;
      }
    }

    public class AuthenticationResult : Java.Lang.Object
    {
    }

    public abstract class AuthenticationCallback : Java.Lang.Object
    {
      public virtual void OnAuthenticationError(int errorCode, Java.Lang.ICharSequence errString)
      {
      }

      public virtual void OnAuthenticationFailed()
      {
      }

      public virtual void OnAuthenticationSucceeded(AuthenticationResult result)
      {
      }
    }
  }
}
