// Stand-in for Mono.Android's Android.App: activities with their lifecycle run by the phone's
// activity stack, the application context, dialogs kept open on the phone until answered,
// date/time pickers, pending intents and the attributes the app's classes carry.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App
{
  /// <summary>
  /// Activities hold lifecycle flags that the phone sets through the Perform methods, and Finish
  /// only marks the activity and posts its removal to the phone. Dialogs join the phone's list on
  /// Show and leave it on Dismiss. An AlertDialog button or item runs its handler and then
  /// dismisses the dialog. The Builder fills in a single dialog, and that dialog is what it
  /// returns.
  /// </summary>
  public enum Result
  {
    Canceled = 0,
    FirstUser = 1,
    Ok = -1
  }

  public enum Importance
  {
    Foreground = 100,
    Background = 400
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ActivityAttribute : Attribute
  {
    public string Label { get; set; }
    public string Theme { get; set; }
    public bool MainLauncher { get; set; }
    public bool NoHistory { get; set; }
    public Content.PM.ScreenOrientation ScreenOrientation { get; set; }
    public SoftInput WindowSoftInputMode { get; set; }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class ServiceAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
  public sealed class IntentFilterAttribute : Attribute
  {
    public IntentFilterAttribute(string[] actions) => Actions = actions;

    public string[] Actions { get; }
  }

  public class Application : ContextWrapper
  {
    public static Context Context { get; } = new Application();
  }

  public class Service : ContextWrapper
  {
  }

  public class Activity : ContextThemeWrapper
  {

    public Activity()
    {
      Window = new Window(this);
    }

    public Intent Intent { get; set; }

    public Application Application => (Application)Application.Context;

    public virtual LayoutInflater LayoutInflater => new LayoutInflater(this);

    public virtual MenuInflater MenuInflater => new MenuInflater(this);

    public Window Window { get; }

    public bool IsFinishing { get; private set; }

    internal bool IsResumed { get; private set; }

    internal bool IsStarted { get; private set; }

    internal IMenu OptionsMenu { get; private set; }

    internal Activity Caller { get; set; }

    internal int RequestCode { get; set; } = -1;

    internal Result ResultCode { get; private set; } = Result.Canceled;

    internal Intent ResultData { get; private set; }

    protected virtual void OnCreate(Bundle savedInstanceState)
    {
    }

    protected virtual void OnStart()
    {
    }

    protected virtual void OnResume()
    {
    }

    protected virtual void OnPause()
    {
    }

    protected virtual void OnStop()
    {
    }

    protected virtual void OnDestroy()
    {
    }

    protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
    }

    public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Content.PM.Permission[] grantResults)
    {
    }

    public virtual void OnBackPressed() => Finish();

    public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

    public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

    public virtual void SetContentView(int layoutResId) => SetContentView(LayoutInflater.Inflate(layoutResId, null));

    public virtual void SetContentView(View view)
    {
      Window.DecorView.RemoveAllViews();
      Window.DecorView.AddView(view);
    }

    public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

    public View FindViewById(int id) => Window.DecorView.FindViewById(id);

    public override void StartActivity(Intent intent) => Phone.StartActivity(this, intent, -1);

    public void StartActivityForResult(Intent intent, int requestCode) => Phone.StartActivity(this, intent, requestCode);

    public void SetResult(Result resultCode, Intent data = null)
    {
      ResultCode = resultCode;
      ResultData = data;
    }

    public virtual void Finish()
    {
      if (IsFinishing)
        return;
      IsFinishing = true;
      Phone.Post(() => Phone.Finished(this));
    }

    public void FinishAffinity()
    {
      foreach (var activity in Phone.Activities.ToList())
        activity.Finish();
    }

    /// <summary>
    /// The empty body ignores both animations, where Android applies them to the next activity
    /// transition.
    /// </summary>
    public void OverridePendingTransition(int enterAnim, int exitAnim)
    {
    }

    public void RunOnUiThread(Action action)
    {
      if (Looper.MainLooper.IsCurrentThread)
        action();
      else
        Phone.Post(action);
    }

    // The lifecycle, as the phone drives it.
    internal virtual void PerformCreate() => OnCreate(null);

    internal virtual void PerformResume()
    {
      if (!IsStarted)
      {
        IsStarted = true;
        OnStart();
      }
      IsResumed = true;
      OnResume();
      if (OptionsMenu == null)
        Phone.Post(CreateOptionsMenu);
    }

    internal virtual void PerformPause()
    {
      IsResumed = false;
      OnPause();
    }

    internal virtual void PerformStop()
    {
      IsStarted = false;
      OnStop();
    }

    internal virtual void PerformDestroy()
    {
      if (IsStarted)
        PerformStop();
      OnDestroy();
    }

    internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

    internal virtual void CreateOptionsMenu()
    {
      if (IsFinishing)
        return;
      var menu = new Menu(this);
      OnCreateOptionsMenu(menu);
      OptionsMenu = menu;
    }

    // An item chosen from the options menu (the toolbar's, or home/up).
    internal virtual bool SelectMenuItem(IMenuItem item) => OnOptionsItemSelected(item);
  }

  public class ContextThemeWrapper : ContextWrapper
  {
  }

  public class ActivityManager
  {
    public class RunningAppProcessInfo
    {
      public Importance Importance { get; internal set; }
    }

    /// <summary>
    /// Foreground here means only that the phone's current activity is resumed; anything else is
    /// Background, unlike Android, which reports the whole process's importance at more levels.
    /// </summary>
    public static void GetMyMemoryState(RunningAppProcessInfo outState) =>
      outState.Importance = Phone.CurrentActivity?.IsResumed == true ? Importance.Foreground : Importance.Background;
  }

  [Flags]
  public enum PendingIntentFlags
  {
    OneShot = 0x40000000,
    UpdateCurrent = 0x8000000,
    Immutable = 0x4000000
  }

  public class PendingIntent : Java.Lang.Object
  {
    PendingIntent(Intent intent) => Intent = intent;

    public Intent Intent { get; }

    /// <summary>
    /// The context, request code and flags are ignored, so every call gives a new, independent
    /// intent, unlike Android, where the request code and flags decide whether an existing pending
    /// intent is reused or updated.
    /// </summary>
    public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);

    // Opening the notification starts its activity.
    internal void Send() => Phone.StartActivity(null, Intent, -1);
  }

  public class Notification : Java.Lang.Object
  {
    public string Title { get; internal set; }

    public string Text { get; internal set; }

    public PendingIntent ContentIntent { get; internal set; }
  }

  public class DialogClickEventArgs : EventArgs
  {
    public DialogClickEventArgs(int which) => Which = which;

    public int Which { get; }
  }

  public enum DialogButtonType
  {
    Positive = -1,
    Negative = -2,
    Neutral = -3
  }

  // A window over the activity; open dialogs are kept by the phone, the topmost last.
  public class Dialog : Java.Lang.Object, IDialogInterface
  {
    public Dialog(Context context)
    {
      Context = context;
      Window = new Window(context);
    }

    public Context Context { get; }

    public Window Window { get; }

    public bool IsShowing { get; private set; }

    internal bool Cancelable { get; private set; } = true;

    public event EventHandler DismissEvent;

    public event EventHandler CancelEvent;

    public void SetContentView(int layoutResId) => SetContentView(new LayoutInflater(Context).Inflate(layoutResId, null));

    public void SetContentView(View view)
    {
      Window.DecorView.RemoveAllViews();
      Window.DecorView.AddView(view);
    }

    public T FindViewById<T>(int id) where T : View => (T)Window.DecorView.FindViewById(id);

    public void SetCancelable(bool flag) => Cancelable = flag;

    /// <summary>
    /// The empty body ignores the setting, where Android cancels the dialog on a touch outside its
    /// window.
    /// </summary>
    public void SetCanceledOnTouchOutside(bool cancel)
    {
    }

    public virtual void Show()
    {
      if (IsShowing)
        return;
      IsShowing = true;
      Phone.Dialogs.Add(this);
    }

    public void Hide() => Phone.Dialogs.Remove(this);

    public void Dismiss()
    {
      Phone.Dialogs.Remove(this);
      if (!IsShowing)
        return;
      IsShowing = false;
      DismissEvent?.Invoke(this, EventArgs.Empty);
    }

    public void Cancel()
    {
      CancelEvent?.Invoke(this, EventArgs.Empty);
      Dismiss();
    }
  }

  public class AlertDialog : Dialog
  {
    readonly Dictionary<DialogButtonType, Button> _buttons = new Dictionary<DialogButtonType, Button>();

    protected AlertDialog(Context context) : base(context)
    {
    }

    internal string Title { get; private protected set; }

    internal string Message { get; private set; }

    internal IList<string> Items { get; private set; } = new List<string>();

    internal View View { get; private set; }

    private protected void SetView(View view)
    {
      View = view;
      SetContentView(view);
    }

    EventHandler<DialogClickEventArgs> ItemClick { get; set; }

    public void SetMessage(string message) => Message = message;

    public Button GetButton(int whichButton) => _buttons.TryGetValue((DialogButtonType)whichButton, out var b) ? b : null;

    internal IEnumerable<(DialogButtonType Which, Button Button)> Buttons => _buttons.Select(p => (p.Key, p.Value));

    // A button of the dialog pressed, or an item chosen: its handler runs, then the dialog closes.
    internal void Press(DialogButtonType which)
    {
      if (!_buttons.TryGetValue(which, out var button) || !button.Enabled)
        throw new InvalidOperationException($"the dialog has no enabled {which} button");
      button.PerformClick();
    }

    internal void ChooseItem(int index)
    {
      ItemClick?.Invoke(this, new DialogClickEventArgs(index));
      Dismiss();
    }

    private protected void AddButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
    {
      var button = new Button(Context) { Text = text };
      button.Click += (s, e) =>
      {
        handler?.Invoke(this, new DialogClickEventArgs((int)which));
        Dismiss();
      };
      _buttons[which] = button;
    }

    public class Builder : Java.Lang.Object
    {
      readonly AlertDialog _dialog;

      public Builder(Context context) => _dialog = new AlertDialog(context);

      public Builder SetTitle(string title)
      {
        _dialog.Title = title;
        return this;
      }

      public Builder SetMessage(string message)
      {
        _dialog.Message = message;
        return this;
      }

      public Builder SetView(View view)
      {
        _dialog.SetView(view);
        return this;
      }

      public Builder SetCancelable(bool cancelable)
      {
        _dialog.SetCancelable(cancelable);
        return this;
      }

      public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
      {
        _dialog.Items = items;
        _dialog.ItemClick = handler;
        return this;
      }

      public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, text, handler);

      public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Positive, Android.Resource.String.Text(textId), handler);

      public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Negative, text, handler);

      public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButtonType.Neutral, text, handler);

      Builder Button(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
      {
        _dialog.AddButton(which, text, handler);
        return this;
      }

      /// <summary>
      /// Returns the same dialog on every call, and Builder setters called after Create still
      /// change it, unlike Android, where create builds a new dialog each time.
      /// </summary>
      public AlertDialog Create() => _dialog;

      public AlertDialog Show()
      {
        _dialog.Show();
        return _dialog;
      }
    }
  }

  public class DatePickerDialog : AlertDialog
  {
    public DatePickerDialog(Context context, IOnDateSetListener listener, int year, int month, int dayOfMonth) : base(context)
    {
      DatePicker = new DatePicker(context);
      DatePicker.UpdateDate(year, month, dayOfMonth);
      SetView(DatePicker);
      // The button texts are fixed English, where Android takes localized strings.
      AddButton(DialogButtonType.Positive, "OK", (s, e) => listener.OnDateSet(DatePicker, DatePicker.Year, DatePicker.Month, DatePicker.DayOfMonth));
      AddButton(DialogButtonType.Negative, "Cancel", null);
    }

    public DatePicker DatePicker { get; }

    public interface IOnDateSetListener
    {
      void OnDateSet(DatePicker view, int year, int month, int dayOfMonth);
    }
  }

  public class TimePickerDialog : AlertDialog
  {
    /// <summary>
    /// is24HourView is ignored, where Android uses it to choose between a 24-hour and an AM/PM
    /// picker.
    /// </summary>
    public TimePickerDialog(Context context, IOnTimeSetListener listener, int hourOfDay, int minute, bool is24HourView) : base(context)
    {
      var picker = new TimePicker(context) { Hour = hourOfDay, Minute = minute };
      SetView(picker);
      AddButton(DialogButtonType.Positive, "OK", (s, e) => listener.OnTimeSet(picker, picker.Hour, picker.Minute));
      AddButton(DialogButtonType.Negative, "Cancel", null);
    }

    public interface IOnTimeSetListener
    {
      void OnTimeSet(TimePicker view, int hourOfDay, int minute);
    }
  }
}
