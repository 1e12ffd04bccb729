/*
 * Implements the Android side of the shared UI interface: alerts, confirmations, input prompts, a
 * single progress loader, toasts, system notifications and navigation between activities. Most
 * methods cast the untyped context to BaseActivity (a few accept any Context) and return quietly,
 * or run the deny or dismiss callback, when the cast fails. One instance keeps state across calls:
 * the loader dialog, which ShowLoader replaces and HideLoader and the alert methods clear; a
 * cached loader style id; a flag that stops map launching after a failure; and foreground and
 * online flags. LoadNextChecklistQuestion reads the active checklist and position from the
 * checklist provider and routes through NavigateTo, which attaches up to two serialized extras and
 * a fade transition.
 */
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Net;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.App;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class PlatformUi : DrataNix.Mobile.Ui.IPlatformUi
    {
        /// <summary>
        /// At most one loader is held at a time; ShowLoader replaces it, and HideLoader (called
        /// first by every dialog method) releases it.
        /// </summary>
        private AlertDialog _loader;
        /// <summary>
        /// -1 means the style has not been looked up yet. Only a negative value triggers the
        /// lookup, so a result of 0 (resource not found) is kept and not retried.
        /// </summary>
        private int _loaderStyleId = -1;
        /// <summary>
        /// Set when no activity resolves the map intent or when building it throws; from then on
        /// OpenExternalMapLink returns false at once for the life of this instance.
        /// </summary>
        private bool _mapIntentUnavailable;
        /// <summary>
        /// Starts true and changes only through SetForegroundState.
        /// </summary>
        private bool _isForeground = true;
        /// <summary>
        /// Seeded from the network state when the instance is created; DidConnectivityChange
        /// compares incoming values against it.
        /// </summary>
        private bool _isOnline = Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet;

        public PlatformUi()
        {
            Console.WriteLine("PlatformUI Init");
        }

        public void Exit(object context)
        {
            switch (context)
            {
                // FinishAffinity closes this activity and those below it in the same task, but the
                // process would stay alive without the Environment.Exit that follows.
                case BaseActivity convertedContext:
                    convertedContext.FinishAffinity();
                    Environment.Exit(0);
                    break;
                // Any context other than a BaseActivity is handed to ShowInformation with an error
                // message.
                default:
                    ShowInformation(context, "Could not exit application.", "Error");
                    break;
            }
        }

        public void ShowLoader(object context, string message)
        {
            var convertedContext = context as BaseActivity;
            if (convertedContext == null)
                return;

            // An existing loader is removed before a new one is built, so repeated calls don't
            // stack spinners. Errors from dismissing a detached window are swallowed, and the
            // field is nulled either way.
            if (_loader != null && _loader.IsShowing)
            {
                try
                {
                    _loader.Dismiss();
                    _loader.Dispose();
                }
                catch
                {
                    // ignored
                }
                finally
                { _loader = null; }
            }

            // The style is found by resource name in the app's own package and cached for later
            // calls.
            if (_loaderStyleId < 0 && convertedContext != null)
                _loaderStyleId = convertedContext.Resources.GetIdentifier("TelematicsTheme.ProgressBar", "style", convertedContext.PackageName); 

            _loader = new Dmax.Dialog.SpotsDialog.Builder()
                .SetContext(convertedContext)
                .SetTheme(_loaderStyleId)
                .Build();
                
            _loader.SetMessage(message);
            // Outside taps don't dismiss the loader; it stays until HideLoader or another dialog
            // method removes it.
            _loader.SetCanceledOnTouchOutside(false);

            // If Show throws, the dialog is disposed and the field cleared, so HideLoader never
            // acts on a dialog that was never shown.
            try
            {
                _loader.Show();
            }
            catch
            {
                _loader.Dispose();
                _loader = null;
            }
        }

        /// <summary>
        /// With no loader, both calls are skipped by the null checks; the field always ends null
        /// even when Dismiss throws.
        /// </summary>
        public void HideLoader()
        {
            try
            {
                _loader?.Dismiss();
                _loader?.Dispose();
            }
            catch
            {
                // ignored
            }
            finally
            { _loader = null; }
        }

        /// <summary>
        /// The loader is hidden first so it can't cover the alert. Without an activity,
        /// dismissCallback runs at once so the caller's flow still continues.
        /// </summary>
        public void ShowInformation(object context, string message, string title, Action dismissCallback = null)
        {
            var convertedContext = context as BaseActivity;
            HideLoader();

            if (convertedContext == null)
            {
                dismissCallback?.Invoke();
                return;
            }

            var alertDialog = new AlertDialog.Builder(convertedContext)
                .SetMessage(message)
                .SetPositiveButton(Android.Resource.String.Ok, (sender, args) => { dismissCallback?.Invoke(); });

            if (!string.IsNullOrEmpty(title))
                alertDialog.SetTitle(title);

            // If Show throws, the builder is disposed and the alert is dropped without calling
            // dismissCallback.
            try
            {
                alertDialog.Show();
            }
            catch
            {
                alertDialog.Dispose();
            }
        }

        /// <summary>
        /// Same pattern as ShowInformation, but a missing activity counts as a denial and runs
        /// denyCallback.
        /// </summary>
        public void ShowConfirmation(object context, string message, string title, Action confirmCallback,
            Action denyCallback = null,
            string yesOption = "Yes", string noOption = "No")
        {
            var convertedContext = context as BaseActivity;
            HideLoader();

            if (convertedContext == null)
            {
                denyCallback?.Invoke();
                return;
            }

            var alertDialog = new AlertDialog.Builder(convertedContext)
                .SetMessage(message)
                .SetPositiveButton(yesOption, (sender, args) => { confirmCallback(); })
                .SetNegativeButton(noOption, (sender, args) => { denyCallback?.Invoke(); });

            if (!string.IsNullOrEmpty(title))
                alertDialog.SetTitle(title);

            try
            {
                alertDialog.Show();
            }
            catch
            {
                alertDialog.Dispose();
            }
        }

        /// <summary>
        /// Shows a short toast; for anything but a BaseActivity nothing happens.
        /// </summary>
        public void ShowToast(object context, string message)
        {
            var convertedContext = context as BaseActivity;

            if (convertedContext == null)
                return;

            Toast.MakeText(convertedContext, message, ToastLength.Short).Show();
        }

        public void ShowNotification(object context, string message, string title, int notificationId,
            object pendingIntent = null)
        {
            if (context == null)
                return;

            // The context must be an Android Context and pendingIntent a PendingIntent or null, or
            // these casts throw. AutoCancel removes the notification when tapped, and posting
            // again with the same notificationId replaces the earlier one.
            var notification = new NotificationCompat.Builder((Context)context, Common.Utilities.NotificationManager.GetNotificationChannelId())
                .SetSmallIcon(Resource.Drawable.ic_stat_ic_notification)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetAutoCancel(true)
                .SetContentIntent((PendingIntent)pendingIntent);

            var notificationManager = NotificationManagerCompat.From((Context)context);
            notificationManager.Notify(notificationId, notification.Build());
        }
 
        public void ShowInputDialog(object context, string title, string hint, Action<string> confirmCallback,
        Action denyCallback = null, string yesOption = "Submit", string noOption = "Cancel")
        {
            var convertedContext = context as BaseActivity;
            HideLoader();

            if (convertedContext == null)
            {
                denyCallback?.Invoke();
                return;
            }

            // Inflates the prompt_dialog layout with no parent; title and hint are overwritten
            // only when non-empty, otherwise the layout's own values remain.
            var view = convertedContext.LayoutInflater.Inflate(Resource.Layout.prompt_dialog, null);

            var promptTitle = view.FindViewById<TextView>(Resource.Id.prompt_title);
            if (!string.IsNullOrEmpty(title))
                promptTitle.Text = title;

            var inputTextView = view.FindViewById<TextView>(Resource.Id.user_input);
            if (!string.IsNullOrEmpty(hint))
                inputTextView.Hint = hint;

            var dialog = new AlertDialog.Builder(convertedContext)
                .SetView(view)
                .SetPositiveButton(yesOption, (sender, args) =>
                {
                    // The text is read when Submit is pressed by finding user_input again and
                    // casting it to EditText, so that view in the layout must be an EditText.
                    var userInputDialog = (EditText)view.FindViewById(Resource.Id.user_input);
                    confirmCallback(userInputDialog.Text);
                })
                .SetNegativeButton(noOption, (sender, args) =>
                {
                    denyCallback?.Invoke();
                });

            try
            {
                dialog.Show();
            }
            catch
            {
                dialog.Dispose();
            }

            if (!string.IsNullOrEmpty(inputTextView.Text))
                confirmCallback(inputTextView.Text);
        }

        /// <summary>
        /// Serializes the notification to JSON in the "alertNotification" extra of an intent for
        /// LandingPageActivity, then posts it as a system notification that opens that activity.
        /// </summary>
        public void ConfigureAssetAlert(object context, Common.Models.Notification notification)
        {
            var convertedContext = context as BaseActivity;
            if (convertedContext == null)
                return;

            var notificationIntent = new Intent(convertedContext, typeof(LandingPageActivity));
            notificationIntent.PutExtra("alertNotification", JsonConvert.SerializeObject(notification));

            var notificationPendingIntent = PendingIntent.GetActivity(convertedContext,
                Common.Utilities.NotificationManager.GetInAppNotificationId(), notificationIntent,
                PendingIntentFlags.OneShot);

            ShowNotification(convertedContext, notification.Message, notification.Title,
                Common.Utilities.NotificationManager.GetInAppNotificationId(), notificationPendingIntent);
        }

        /// <summary>
        /// Accepts any Context, not only BaseActivity, and opens PrivacyPolicyActivity; other
        /// values fall back to a toast.
        /// </summary>
        public void ShowPrivacyPolicy(object context)
        {
            var convertedContext = context as Context;
            if (convertedContext == null)
            {
                ShowToast(context, "Error loading privacy policy.");
                return;
            }

            var notificationIntent = new Intent(convertedContext, typeof(PrivacyPolicyActivity));
            convertedContext.StartActivity(notificationIntent);
        }

        /// <summary>
        /// Same pattern as ShowPrivacyPolicy, opening ReleaseNoteActivity.
        /// </summary>
        public void ShowReleaseNote(object context)
        {
            var convertedContext = context as Context;
            if (convertedContext == null)
            {
                ShowToast(context, "Error loading release note.");
                return;
            }

            var notificationIntent = new Intent(convertedContext, typeof(ReleaseNoteActivity));
            convertedContext.StartActivity(notificationIntent);
        }

        /// <summary>
        /// Returns true when the intent was started or when no app resolved it on this call;
        /// returns false for a non-activity context, once the unavailable flag is set, or after an
        /// exception.
        /// </summary>
        public bool OpenExternalMapLink(object context, double latitude, double longitude, string name)
        {
            if (!(context is BaseActivity convertedContext) || _mapIntentUnavailable)
                return false;

            try
            {
                // Invariant formatting with seven decimals keeps a dot separator in every locale,
                // so the URI stays parseable; 51.5 becomes "51.5000000".
                var latitudeInvariant = latitude.ToString("0.0000000",
                    System.Globalization.NumberFormatInfo.InvariantInfo);
                var longitudeInvariant = longitude.ToString("0.0000000",
                    System.Globalization.NumberFormatInfo.InvariantInfo);
                // Removes the characters * " & # ^ @ from the label before it goes inside the
                // parentheses of the query. A null name makes Replace throw, which the catch turns
                // into false and sets the flag.
                var regex = new System.Text.RegularExpressions.Regex("[*\"\\&#^@]");
                var assetName = regex.Replace(name, string.Empty);

                // The query "lat,lng(label)" asks the map app to drop a labelled pin at those
                // coordinates.
                var uri = Android.Net.Uri.Parse("geo:0,0?q=" + latitudeInvariant + "," + longitudeInvariant + "(" + assetName + ")");
                var mapIntent = new Intent(Intent.ActionView, uri);
                // The intent is bound to one package; ResolveActivity returns null when that app
                // is not installed, which disables later attempts.
                mapIntent.SetPackage("com.google.android.apps.maps");
                if (mapIntent.ResolveActivity(convertedContext.PackageManager) != null)
                    convertedContext.StartActivity(mapIntent);
                else
                    _mapIntentUnavailable = true;

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                _mapIntentUnavailable = true;
            }

            return false;
        }

        /// <summary>
        /// Stores the value that IsForeground returns; nothing else in this class reads it.
        /// </summary>
        public void SetForegroundState(bool isForegroundState)
        {
            _isForeground = isForegroundState;
        }

        public bool IsForeground()
        {
            return _isForeground;
        }

        /// <summary>
        /// Hides the soft keyboard using the window token of the focused view; when nothing has
        /// focus, nothing happens.
        /// </summary>
        public void HideKeyboard(object context)
        {
            BaseActivity convertedContext = context as BaseActivity;

            if (context == null)
            {
                return;
            }

            var currentFocus = convertedContext?.CurrentFocus;
            if (currentFocus != null)
            {
                var inputMethodManager = (InputMethodManager)convertedContext.GetSystemService(Context.InputMethodService);
                inputMethodManager.HideSoftInputFromWindow(currentFocus.WindowToken, HideSoftInputFlags.None);
            }
        }

        public void LoadNextChecklistQuestion(object context, ChecklistStages nextStage, bool isCritical = false)
        {
            // The active checklist and the zero-based index of the current question both come from
            // the provider resolved from the container.
            var toDoListService = Unity.Container.Resolve<IChecklistProvider>();
            var activeChecklist = toDoListService.GetActiveChecklist();
            int checklistIndex = toDoListService.GetActiveChecklistIndex();

            var convertedContext = context as BaseActivity;
            if (convertedContext == null)
                return;

            switch (nextStage)
            {
                case ChecklistStages.ShowAbout:
                    // ShowAbout sends true as the first extra, while ShowBeginChecklist sends it
                    // as the second with the first absent, so the picker can tell the two stages
                    // apart. Other stages navigate nowhere.
                    NavigateTo(convertedContext, typeof(ChecklistPickerActivity), JsonConvert.SerializeObject(true));
                    break;
                case ChecklistStages.ShowBeginChecklist:
                    NavigateTo(convertedContext, typeof(ChecklistPickerActivity), null, JsonConvert.SerializeObject(true));
                    break;
                case ChecklistStages.ShowToDo:
                    // Past the last question, or on a critical result, the inform screen opens in
                    // its end state with the critical flag. With 5 questions, index 5 takes this
                    // branch.
                    if (checklistIndex >= activeChecklist.ChecklistQuestions.Count || isCritical)
                    {
                        NavigateTo(convertedContext, typeof(ChecklistInformYesNoActivity), JsonConvert.SerializeObject(true), JsonConvert.SerializeObject(isCritical));
                        break;
                    }
                    {
                        // Sequence numbers start at 1 while the index starts at 0: index 2 looks
                        // for Sequence 3. No match shows an error and returns.
                        var question = activeChecklist.ChecklistQuestions.FirstOrDefault(q => q.Sequence == checklistIndex + 1);
                        if (question == null)
                        {
                            HandleInvalidChecklistQuestion(context);
                            return;
                        }

                        switch (question.ChecklistQuestionTypeEnum)
                        {
                            case ChecklistQuestionTypes.Information:
                            case ChecklistQuestionTypes.YesNo:
                            case ChecklistQuestionTypes.YesNoFail:
                                NavigateTo(convertedContext, typeof(ChecklistInformYesNoActivity));
                                break;
                            case ChecklistQuestionTypes.Date:
                            case ChecklistQuestionTypes.Input:
                                NavigateTo(convertedContext, typeof(ChecklistInputActivity));
                                break;
                            case ChecklistQuestionTypes.SelectList:
                            var convertedQuestion = JsonConvert.DeserializeObject<ChecklistSelectListQuestionConfiguration>(question.ConfigurationJson);
                                // Select lists with fewer than 5 options use the inform/yes-no
                                // screen, larger ones the picker: 4 options go to the inform
                                // screen, 5 to the picker.
                                var selectionOption = convertedQuestion.SelectListOptions.Count < 5 ? typeof(ChecklistInformYesNoActivity) : typeof(ChecklistPickerActivity);
                                NavigateTo(convertedContext, selectionOption);
                                break;
                        case ChecklistQuestionTypes.Photo:
                        case ChecklistQuestionTypes.DocumentScanner:
                            NavigateTo(convertedContext, typeof(ChecklistPhotoActivity));
                                break;
                            default:
                                // Any question type not listed throws rather than leaving the user
                                // on the current screen.
                                throw new ArgumentOutOfRangeException();
                        }

                        break;
                    }
            }
        }

        /// <summary>
        /// Returns true only when the online state differs from the stored one and the context is a
        /// Context; the app then restarts at BootstrapActivity. With a non-Context context the
        /// stored state is left unchanged, so the next call with a valid context still sees the
        /// change.
        /// </summary>
        public bool DidConnectivityChange(object context, bool isOnline)
        {
            if (_isOnline == isOnline)
                return false;

            var convertedContext = context as Context;
            if (convertedContext == null)
                return false;

            _isOnline = isOnline;
            var notificationIntent = new Intent(convertedContext, typeof(BootstrapActivity));
            convertedContext.StartActivity(notificationIntent);

            return true;
        }

        /// <summary>
        /// Shows an error alert and, once OK is pressed, returns to LandingPageActivity.
        /// </summary>
        public void HandleInvalidChecklistQuestion(object context)
        {
            var convertedContext = context as BaseActivity;
            if (convertedContext == null) return;

            ShowInformation(convertedContext, "Please check your checklist configuration", "No Question Found", () =>
            {
                NavigateTo(convertedContext, typeof(LandingPageActivity));
            });
        }

        /// <summary>
        /// Extras use the keys "SerializedParameter" and "SerializedParameter1" and are added only
        /// when non-null. The transition is overridden right after StartActivity so it applies to
        /// this launch, defaulting to fade in and fade out.
        /// </summary>
        protected void NavigateTo(object context, Type activity, string parameter = null, string parameter1 = null,
            int enterAnimation = Resource.Animation.fade_in, int exitAnimation = Resource.Animation.fade_out)
        {
            var convertedContext = context as BaseActivity;
            if (convertedContext == null)
                return;

            var notificationIntent = new Intent(convertedContext, activity);
            if (parameter != null)
                notificationIntent.PutExtra("SerializedParameter", parameter);
            if (parameter1 != null)
                notificationIntent.PutExtra("SerializedParameter1", parameter1);
            convertedContext.StartActivity(notificationIntent);
            convertedContext.OverridePendingTransition(enterAnimation, exitAnimation);
        }
    }
}
