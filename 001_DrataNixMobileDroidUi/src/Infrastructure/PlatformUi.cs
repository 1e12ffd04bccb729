/*
 * Implements the platform UI interface on Android by turning shared-layer requests into dialogs,
 * toasts, notifications, keyboard actions and activity launches. Most methods accept an untyped
 * context and cast it to BaseActivity or Context. When the cast fails, they return quietly or run
 * the cancel or dismiss callback so the caller's flow can continue. A single progress dialog is
 * kept in a field: each dialog method hides it before showing its own dialog, and a new loader
 * replaces any one still on screen. Checklist steps are routed to activities through NavigateTo,
 * which passes serialized values as intent extras. A few flags (foreground state, last known
 * connectivity, map availability) persist across calls for the lifetime of the instance.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Android;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Net;
using Android.Provider;
using Android.Runtime;
using Android.Text.Method;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Dmax.Dialog;
using Google.Android.Material.Button;
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using Unity;
using Xamarin.Essentials;

using ClientCommon = DrataNix.Mobile.Common;
using ClientCore = DrataNix.Mobile.Core;
using ClientUi = DrataNix.Mobile.Ui;
using ClientDroidUi = DrataNix.Mobile.Droid.Ui;
using ApiModel = DrataNix.Api.Model;
using DrataNix.Mobile.Common.Constants;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Providers.Interface;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class PlatformUi : ClientUi.IPlatformUi
    {
        /// <summary>
        /// Resolved once in the constructor; used only to read AppVersion for the app info dialog.
        /// </summary>
        private IConfigurationClient _configurationClient;
        /// <summary>
        /// The one loader dialog currently owned by this instance, or null. ShowLoader, HideLoader
        /// and every dialog method that calls HideLoader share it.
        /// </summary>
        private AlertDialog _loader;
        /// <summary>
        /// Starts at -1, meaning the loader style has not been looked up yet. After the first
        /// lookup with a usable activity, the resolved id is cached and reused for every later
        /// loader.
        /// </summary>
        private int _loaderStyleId = -1;
        /// <summary>
        /// Starts as true and changes only through SetForegroundState. IsForeground reports it
        /// back.
        /// </summary>
        private bool _isForeground = true;
        /// <summary>
        /// Seeded from the network state at construction, so the first DidConnectivityChange call
        /// compares against the state at startup.
        /// </summary>
        private bool _isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;
        /// <summary>
        /// Once set, OpenExternalMapLink returns false without trying again for the rest of this
        /// instance's life.
        /// </summary>
        private bool _mapIntentUnavailable;

        public PlatformUi()
        {
            // Resolving here means the container must already have an IConfigurationClient
            // registered when this class is constructed.
            _configurationClient = Unity.Container.Resolve<IConfigurationClient>();

            System.Console.WriteLine("PlatformUI Init");
        }

        public void Exit(object context)
        {
            // Only a BaseActivity can end the app; any other context falls through to an error
            // dialog.
            var activity = context as BaseActivity;
            if (activity != null)
            {
                // FinishAffinity closes this activity and the activities below it in the same task
                // before the process is ended.
                activity.FinishAffinity();
                // Ends the whole process with code 0, so the return after it is never reached in
                // practice.
                System.Environment.Exit(0);
                return;
            }

            ShowInformation(context, "Could not exit application.", "Error");
        }

        public void ShowLoader(object context, string message)
        {
            var convertedContext = context as BaseActivity;
            
            if (context == null)
                return;

            // A loader that is still showing is torn down first, so at most one loader dialog
            // exists at a time.
            if (_loader != null && _loader.IsShowing) 
            {
                try
                {
                    _loader.Dismiss();
                    _loader.Dispose();
                }
                catch
                {
                    // Ignore
                }
                finally
                {
                    // Cleared in finally so that a failed Dismiss or Dispose still leaves the
                    // field empty for the new loader.
                    _loader = null;
                }
            }

            if (_loaderStyleId < 0 && convertedContext != null)
            {
                // Looks up the style resource by name at runtime; the result is stored in
                // _loaderStyleId so this lookup happens at most once.
                _loaderStyleId = convertedContext.Resources.GetIdentifier("TelematicsTheme.ProgressBar", "style", convertedContext.PackageName);
            }

            // SpotsDialog builds an AlertDialog with the cached theme id and the caller's message.
            _loader = new SpotsDialog.Builder().SetContext(convertedContext).SetTheme(_loaderStyleId).Build();
            _loader.SetMessage(message);
            // Blocks taps outside the dialog from closing it, so only HideLoader or the next
            // ShowLoader removes it.
            _loader.SetCanceledOnTouchOutside(false);

            try
            {
                // If Show throws, the half-built dialog is disposed and the field cleared, so
                // HideLoader later has nothing stale to dismiss.
                _loader.Show();
            }
            catch
            {
                _loader.Dispose();
                _loader = null;
            }
        }

        /// <summary>
        /// Safe to call when no loader exists, because the null-conditional calls skip a missing
        /// dialog. The field always ends up null.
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
                // Ignore
            }
            finally
            {
                _loader = null;
            }
        }

        public void ShowInformation(object context, string message, string title, Action dismissCallback = null)
        {
            var convertedContext = context as BaseActivity;
            
            // Called before the context check, so any loader is removed even when no dialog can be
            // shown.
            HideLoader();

            if (convertedContext == null)
            {
                // Without an activity, the dismiss callback runs immediately so code waiting on
                // the dialog still proceeds.
                dismissCallback?.Invoke();
                return;
            }

            var alert = new AlertDialog.Builder(convertedContext)
                                       .SetMessage(message)
                                       .SetPositiveButton(Android.Resource.String.Ok, delegate (object sender, DialogClickEventArgs args)
                                           {
                                               dismissCallback?.Invoke();
                                           })
                                       .SetCancelable(false);

            if (!string.IsNullOrEmpty(title))
                alert.SetTitle(title);

            try
            {
                // If Show throws, the builder is disposed and the exception is swallowed, so
                // dismissCallback never runs on that path.
                alert.Show();
            }
            catch
            {
                alert.Dispose();
            }
        }

        /// <summary>
        /// Confirmation dialog with yes and no buttons and an optional neutral button. Each button
        /// runs its own callback; confirmCallback is invoked without a null check.
        /// </summary>
        public void ShowConfirmation(object context, string message, string title, Action confirmCallback, Action denyCallback = null, Action neutralCallback = null, bool showNeutralOption = false, bool shouldCancelOnOutsideTouch = true, string yesOption = "Yes", string noOption = "No", string neutralOption = "Maybe")
        {
            var convertedContext = context as BaseActivity;
            
            HideLoader();

            if (convertedContext == null)
            {
                // Missing activity is treated as a refusal, so denyCallback runs in place of
                // showing a dialog.
                denyCallback?.Invoke();
                return;
            }

            var alert = new AlertDialog.Builder(convertedContext)
                                       .SetMessage(message)
                                       .SetPositiveButton(yesOption, delegate (object sender, DialogClickEventArgs args)
                                           {
                                               confirmCallback();
                                           })
                                       .SetNegativeButton(noOption, delegate (object sender, DialogClickEventArgs args)
                                           {
                                               denyCallback?.Invoke();
                                           })
                                       .SetCancelable(shouldCancelOnOutsideTouch);

            // The neutral button is added only when requested; neutralCallback alone does not make
            // it appear.
            if (showNeutralOption)
            {
                alert.SetNeutralButton(neutralOption, delegate (object sender, DialogClickEventArgs args)
                    {
                        neutralCallback?.Invoke();
                    });
            }

            if (!string.IsNullOrEmpty(title))
                alert.SetTitle(title);

            try
            {
                // Show is posted to the activity's UI thread, so this method can be called from a
                // background thread. Exceptions thrown later inside the posted action are not
                // caught by the surrounding try.
                convertedContext.RunOnUiThread(() =>
                {
                    alert.Show();
                });
            }
            catch
            {
                alert.Dispose();
            }
        }

        public void ShowToast(object context, string message)
        {
            var convertedContext = context as BaseActivity;
            if (convertedContext == null) return;

            // Uses the short toast duration. A null or non-activity context shows nothing.
            Android.Widget.Toast.MakeText(convertedContext, message, ToastLength.Short).Show();
        }

        /// <summary>
        /// Posts a system notification on the channel id supplied by the shared NotificationManager
        /// helper. The context must be an Android Context and pendingIntent a PendingIntent or
        /// null, because both are cast directly.
        /// </summary>
        public void ShowNotification(object context, string message, string title, int notificationId, object pendingIntent = null)
        {
            if (context == null) return;

            var builder = new NotificationCompat.Builder((Context)context, Common.Utilities.NotificationManager.GetNotificationChannelId())
                                                .SetSmallIcon(Resource.Drawable.wayfinder)
                                                .SetContentTitle(title)
                                                .SetContentText(message)
                                                .SetAutoCancel(true)
                                                .SetContentIntent((PendingIntent)pendingIntent);

            // Posting again with the same notificationId replaces the earlier notification instead
            // of adding another one.
            NotificationManagerCompat.From((Context)context).Notify(notificationId, builder.Build());
        }

        /// <summary>
        /// Shows a single-field input dialog from the generic_input_dialog layout and passes the
        /// entered text to confirmCallback when Submit is tapped.
        /// </summary>
        public void ShowInputDialog(object context, string title, string message, string hint, Action<string> confirmCallback, Action denyCallback = null, bool showCancelButton = true, bool cancelOnOutsideTouch = true, string yesOption = "Submit", string noOption = "Cancel")
        {
            var convertedContext = context as BaseActivity;
            
            HideLoader();

            if (convertedContext == null)
            {
                denyCallback?.Invoke();
                return;
            }

            // Inflated with no parent because the dialog supplies its own container through
            // SetView.
            var view = convertedContext.LayoutInflater.Inflate(Resource.Layout.generic_input_dialog, null);

            var titleOutput = view.FindViewById<TextView>(Resource.Id.dialog_title);
            if (!string.IsNullOrEmpty(title))
                titleOutput.Text = title;

            var customOutput = view.FindViewById<TextView>(Resource.Id.dialog_input_box);
            if (!string.IsNullOrEmpty(hint))
                customOutput.Hint = hint;

            var alert = new AlertDialog.Builder(convertedContext)
                                       .SetView(view)
                                       .SetPositiveButton(yesOption, delegate (object sender, DialogClickEventArgs args)
                                           {
                                               // The text is read at tap time, so it reflects what
                                               // the user typed while the dialog was open.
                                               confirmCallback(view.FindViewById<EditText>(Resource.Id.dialog_input_box).Text);
                                           })
                                       .SetCancelable(cancelOnOutsideTouch);

            // Without the cancel button, the dialog can be left only through Submit or, when
            // cancelOnOutsideTouch is true, by cancelling, which runs no callback.
            if (showCancelButton)
            {
                alert.SetNegativeButton(noOption, delegate (object sender, DialogClickEventArgs args)
                                                  {
                                                      denyCallback?.Invoke();
                                                  });
            }

            try
            {
                alert.Show();
            }
            catch
            {
                alert.Dispose();
            }

            if (!string.IsNullOrEmpty(customOutput.Text))
                confirmCallback(customOutput.Text);
        }

        /// <summary>
        /// Turns an in-app notification model into a system notification that reopens the landing
        /// page with the model attached.
        /// </summary>
        public void ConfigureAssetAlert(object context, ClientCommon.Models.Notification notification)
        {
            var convertedContext = context as BaseActivity;
            if (convertedContext == null) return;

            Intent resultIntent = new Intent(convertedContext, typeof(ClientDroidUi.Activities.LandingPageActivity));
            // The whole notification is stored as JSON under the extra key alertNotification, for
            // the landing page to read back.
            resultIntent.PutExtra("alertNotification", JsonConvert.SerializeObject(notification));

            // The same helper id serves as the pending intent request code and as the notification
            // id. UpdateCurrent therefore refreshes the extras of an existing pending intent, so
            // the newest notification's JSON replaces the older one.
            PendingIntent resultPendingIntent = PendingIntent.GetActivity(convertedContext,  Common.Utilities.NotificationManager.GetInAppNotificationId(), resultIntent,  PendingIntentFlags.UpdateCurrent);

            ShowNotification(convertedContext, notification.Message, notification.Title, Common.Utilities.NotificationManager.GetInAppNotificationId(), resultPendingIntent);
        }

        public void ShowPrivacyPolicy(object context)
        {
            // Any Context is accepted here, not only BaseActivity, because starting an activity
            // needs nothing more.
            var convertedContext = context as Context;
            if (convertedContext == null)
            {
                // ShowToast needs a BaseActivity, so with a null or non-Context argument this
                // toast does not appear.
                ShowToast(context, "Error loading privacy policy.");
                return;
            }

            Intent showIntent = new Intent(convertedContext, typeof(ClientDroidUi.Activities.PrivacyPolicyActivity));
            convertedContext.StartActivity(showIntent);
        }

        /// <summary>
        /// Opens one custom dialog in two modes. The what's-new mode hides the version line and
        /// offers "Not now". The default mode shows the app label and configured version with an
        /// "Ok" button.
        /// </summary>
        public void ShowBaseAppInfoDialog(object context, bool isWhatsNewPopUp = false)
        {
            // Unlike most methods here, there is no null check, so this method requires a
            // BaseActivity.
            var convertedContext = context as BaseActivity;

            Dialog dlgApplicationInfo = new Dialog(convertedContext);
            dlgApplicationInfo.SetContentView(Resource.Layout.Dialog_BaseApplicationInfo);

            var lblPopUpMessageHeading = dlgApplicationInfo.FindViewById<TextView>(Resource.Id.lbl_baseAppInfoDialogHeading);
            var lblVersion = dlgApplicationInfo.FindViewById<TextView>(Resource.Id.lbl_baseAppInfoDialogVersion);
            var lblReleaseNotes = dlgApplicationInfo.FindViewById<TextView>(Resource.Id.lbl_releaseNotesLink);
            var btnPositiveButton = dlgApplicationInfo.FindViewById<MaterialButton>(Resource.Id.positiveButton);

            if (isWhatsNewPopUp)
            {
                lblPopUpMessageHeading.Text = "New Features Available";
                lblVersion.Visibility = ViewStates.Gone;
                lblReleaseNotes.Text = "See what's new";
                btnPositiveButton.Text = "Not now";
            }
            else
            {
                // The heading is the installed application's label as read from the package
                // manager.
                lblPopUpMessageHeading.Text = convertedContext.PackageManager.GetApplicationLabel(convertedContext.ApplicationInfo).ToString();
                // The version text comes from the configuration client resolved in the
                // constructor.
                lblVersion.Text = "Version: " + _configurationClient.AppVersion;
                lblReleaseNotes.Text = "Mobile release notes";
                btnPositiveButton.Text = "Ok";
            }

            // Underlines the release-notes label so it reads as a link. It has no link behaviour
            // beyond the click handler below.
            lblReleaseNotes.PaintFlags = PaintFlags.UnderlineText;
            // Tapping the label opens the release notes in the in-app WebView activity through
            // ShowWebView, and leaves this dialog open.
            lblReleaseNotes.Click += (sender, args) =>
            {
                string title = "Release Notes";
                string url = ($"https://support.example/support/solutions/articles/mobile-release-notes");
                ShowWebView(convertedContext, title, url);
            };

            // The positive button only closes the dialog; both modes attach no further action to
            // it.
            btnPositiveButton.Click += (sender, args) =>
            {
                dlgApplicationInfo.Dismiss();
                dlgApplicationInfo.Hide();
            };

            dlgApplicationInfo.Show();
        }

        /// <summary>
        /// Opens the in-app WebView activity and passes the page address and screen title as the
        /// extras url and title.
        /// </summary>
        public void ShowWebView(object context, string title, string url)
        {
            if ((context as Context) == null)
            {
                ShowToast(context, "Error loading webview.");
                return;
            }

            var convertedContext = context as Context;
            Intent showIntent = new Intent(convertedContext, typeof(ClientDroidUi.Activities.WebViewActivity));
            showIntent.PutExtra("url", url);
            showIntent.PutExtra("title", title);
            convertedContext.StartActivity(showIntent);
        }

        public void HandleUnauthorizedException(object context, Exception ex)
        {
        }

        public void LogExceptionAndSignOut(object context, Exception ex)
        {
        }

        /// <summary>
        /// Reports the handled exception with Crashes.TrackError and returns normally, so the
        /// caller continues.
        /// </summary>
        public void LogExceptionAndContinue(object context, Exception ex)
        {
            Crashes.TrackError(ex);
        }

        public void SignOut(object context)
        {
        }

        /// <summary>
        /// Returns true only when the maps app could be started for the given point.
        /// </summary>
        public bool OpenExternalMapLink(object context, double latitude, double longitude, string name)
        {
            var convertedContext = context as BaseActivity;
            // A previous failure to resolve or start the maps app disables this method from then
            // on.
            if (convertedContext == null || _mapIntentUnavailable)
            {
                return false;
            }

            try
            {
                // The invariant culture keeps the decimal point a dot whatever the device locale,
                // as the geo URI requires.
                var culture = System.Globalization.NumberFormatInfo.InvariantInfo;
                // Seven fixed decimals: 51.5 becomes "51.5000000" and -0.12 becomes "-0.1200000".
                var latitudeString = latitude.ToString("0.0000000", culture);
                var longitudeString = longitude.ToString("0.0000000", culture);

                // Removes the characters * " & # ^ @ from the label because they could break the
                // query string. For example, "Yard #3*" becomes "Yard 3". A null name would throw
                // here and fall into the catch.
                string cleanName = new Regex("[*\"&#^@]").Replace(name, string.Empty);
                // With the numbers above, this produces geo:0,0?q=51.5000000,-0.1200000(Yard 3).
                // The 0,0 part is a placeholder, and q places a labelled pin at the given point.
                var gmmIntentUri = Android.Net.Uri.Parse($"geo:0,0?q={latitudeString},{longitudeString}({cleanName})");

                var mapIntent = new Intent(Intent.ActionView, gmmIntentUri);
                // Limits the intent to the one maps package named, so no other map app can handle
                // it.
                mapIntent.SetPackage("com.google.android.apps.maps");

                // When that package cannot handle the intent, the flag is set and the method
                // returns false.
                if (mapIntent.ResolveActivity(convertedContext.PackageManager) != null)
                {
                    convertedContext.StartActivity(mapIntent);
                }
                else
                {
                    _mapIntentUnavailable = true;
                }

                return !_mapIntentUnavailable;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // Any exception also sets the flag permanently, so later calls return false at
                // once.
                _mapIntentUnavailable = true;
            }

            return false;
        }

        /// <summary>
        /// Stores a state reported by the caller; this class never changes the flag itself.
        /// </summary>
        public void SetForegroundState(bool isForegroundState)
        {
            _isForeground = isForegroundState;
        }

        public bool IsForeground()
        {
            return _isForeground;
        }

        public void HideKeyboard(object context)
        {
            var convertedContext = context as BaseActivity;
            if (context == null) return;

            // Only the window's currently focused view has a token the input method manager can
            // use; with no focused view, there is nothing to hide.
            var view = convertedContext?.Window.CurrentFocus;
            if (view == null) return;

            var inputMethodManager = (InputMethodManager)convertedContext.GetSystemService(Context.InputMethodService);
            // Flags value 0 asks for the keyboard to be hidden with no extra conditions.
            inputMethodManager.HideSoftInputFromWindow(view.WindowToken, 0);
        }

        /// <summary>
        /// Chooses the next checklist screen from the stage and the active checklist's current
        /// index, then opens it with the slide-up animations.
        /// </summary>
        public void LoadNextChecklistQuestion(object context, ChecklistStages nextStage, bool isCritical = false)
        {
            // The provider's active checklist and index are read before the context check, so they
            // are read even when no navigation follows.
            var checklistProvider = Unity.Container.Resolve<IChecklistProvider>();
            var checklist = checklistProvider.GetActiveChecklist();
            var checklistIndex = checklistProvider.GetActiveChecklistIndex();

            var convertedContext = context as BaseActivity;
            if (convertedContext == null)
                return;

            switch (nextStage)
            {
                case ChecklistStages.Init:
                    // Init opens the picker with true as the first serialized parameter. Review
                    // passes true as the second parameter instead, and the picker tells the two
                    // cases apart by which extra is set.
                    NavigateTo(convertedContext, typeof(ClientDroidUi.Activities.ChecklistPickerActivity), JsonConvert.SerializeObject(true), null, Resource.Animation.slideup_in, Resource.Animation.slideup_out);
                    break;

                case ChecklistStages.Review:
                    NavigateTo(convertedContext, typeof(ClientDroidUi.Activities.ChecklistPickerActivity), null, JsonConvert.SerializeObject(true), Resource.Animation.slideup_in, Resource.Animation.slideup_out);
                    break;

                case ChecklistStages.AskQuestion:

                    // Questions are found by Sequence, not list position. For example, with index
                    // 2 the question whose Sequence is 3 is shown next.
                    var nextQuestionIndex = checklistIndex + 1;
                    
                    // An index at or past the question count means the list is exhausted. For
                    // example, index 5 in a five-question list, or a critical answer at any point,
                    // goes to the yes/no screen with true plus the critical flag, which acts as
                    // the closing step.
                    if (checklistIndex >= checklist.ChecklistQuestions.Count || isCritical)
                    {
                        NavigateTo(convertedContext, typeof(ClientDroidUi.Activities.ChecklistInformYesNoActivity), JsonConvert.SerializeObject(true), JsonConvert.SerializeObject(isCritical), Resource.Animation.slideup_in, Resource.Animation.slideup_out);
                    }
                    else
                    {
                        var question = checklist.ChecklistQuestions.FirstOrDefault(q => q.Sequence == nextQuestionIndex);
                        // No question with the expected Sequence means the configuration has a
                        // gap, so the user is told and sent back to the landing page.
                        if (question == null)
                        {
                            HandleInvalidChecklistQuestion(context);
                            return;
                        }

                        switch (question.ChecklistQuestionTypeEnum)
                        {
                            case ApiModel.Enums.ChecklistQuestionTypes.YesNo:
                            case ApiModel.Enums.ChecklistQuestionTypes.YesNoWithException:
                            case ApiModel.Enums.ChecklistQuestionTypes.Compliance:
                                NavigateTo(convertedContext, typeof(ClientDroidUi.Activities.ChecklistInformYesNoActivity), null, null, Resource.Animation.slideup_in, Resource.Animation.slideup_out);
                                break;

                            case ApiModel.Enums.ChecklistQuestionTypes.FreeText:
                            case ApiModel.Enums.ChecklistQuestionTypes.NumericValue:
                                NavigateTo(convertedContext, typeof(ClientDroidUi.Activities.ChecklistInputActivity), null, null, Resource.Animation.slideup_in, Resource.Animation.slideup_out);
                                break;

                            case ApiModel.Enums.ChecklistQuestionTypes.SelectList:
                                // The question's configuration JSON holds the option list; this
                                // code assumes it deserializes to a non-null object.
                                var config = JsonConvert.DeserializeObject<ApiModel.ChecklistSelectListQuestionConfiguration>(question.ConfigurationJson);
                                NavigateTo(convertedContext,
                                           (config.SelectListOptions.Count < 5)
                                               ? typeof(ClientDroidUi.Activities.ChecklistInformYesNoActivity)
                                               : typeof(ClientDroidUi.Activities.ChecklistPickerActivity), null, null,
                                           Resource.Animation.slideup_in, Resource.Animation.slideup_out);
                                break;

                            case ApiModel.Enums.ChecklistQuestionTypes.Photo:
                            case ApiModel.Enums.ChecklistQuestionTypes.VideoUpload:
                                NavigateTo(convertedContext, typeof(ClientDroidUi.Activities.ChecklistPhotoActivity), null, null, Resource.Animation.slideup_in, Resource.Animation.slideup_out);
                                break;

                            default:
                                // A question type not listed above throws. Stages not named in the
                                // outer switch do nothing.
                                throw new ArgumentOutOfRangeException();
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Returns true only when the reported state differs from the last stored one and an app
        /// restart through the bootstrap activity was started.
        /// </summary>
        public bool DidConnectivityChange(object context, bool isOnline)
        {
            // Repeated reports of the same state are ignored, so a restart happens at most once
            // per real change.
            if (_isOnline == isOnline)
                return false;

            var convertedContext = context as Context;
            // The stored state is updated only after the context check. A change reported without
            // a usable context is therefore seen again on the next call.
            if (convertedContext == null) return false;

            _isOnline = isOnline;

            // Every connectivity change relaunches the bootstrap activity, which restarts the app
            // flow in the new mode.
            Intent showIntent = new Intent(convertedContext, typeof(ClientDroidUi.Activities.BootstrapActivity));
            convertedContext.StartActivity(showIntent);

            return true;
        }

        public void HandleInvalidChecklistQuestion(object context)
        {
            var convertedContext = context as BaseActivity;
            if (convertedContext == null) return;

            // The landing-page navigation runs only when the user taps OK, because the information
            // dialog cannot be cancelled.
            ShowInformation(convertedContext, "Please check your checklist configuration", "No Question Found", () =>
            {
                NavigateTo(convertedContext, typeof(ClientDroidUi.Activities.LandingPageActivity), null, null, Resource.Animation.slideup_in, Resource.Animation.slideup_out);
            });
        }

        /// <summary>
        /// Builds but does not show an OTP dialog. The caller receives the inflated view and the
        /// AlertDialog.Builder through the out parameters and must show it.
        /// </summary>
        public void RequestOtp(object context, string title, string message, bool isAutoLoginAttempt, Action<string, bool> onSubmit, Action onCancel, out object view, out object dialogue)
        {
            var convertedContext = context as BaseActivity;

            HideLoader();

            // The out parameters must be assigned on every path, so they are set to null when
            // there is no activity.
            if (convertedContext == null)
            {
                onCancel?.Invoke();
                view = null;
                dialogue = null;
                return;
            }

            var inputView = LayoutInflater.From(convertedContext).Inflate(Resource.Layout.input_otp_dialog, null);
            view = inputView;

            var otpInput = inputView.FindViewById<EditText>(Resource.Id.otp_input);

            var alert = new AlertDialog.Builder(convertedContext)
                .SetTitle(title)
                .SetMessage(message)
                .SetPositiveButton("Submit", (sender, args) =>
                {
                    onSubmit?.Invoke(otpInput.Text, isAutoLoginAttempt);
                })
                .SetNegativeButton("Cancel", (sender, args) =>
                {
                    onCancel?.Invoke();
                })
                .SetCancelable(false)
                .SetView(inputView);

            dialogue = alert;
        }

        /// <summary>
        /// Shared launcher for activities. The optional strings become the extras
        /// SerializedParameter and SerializedParameter1, and each extra is added only when its
        /// value is not null.
        /// </summary>
        protected void NavigateTo(object context, Type activity, string parameter = null, string parameter1 = null, int enterAnimation = Resource.Animation.slideup_in, int exitAnimation = Resource.Animation.slideup_out)
        {
            var convertedContext = context as BaseActivity;
            if (convertedContext == null) return;

            var intent = new Intent(convertedContext, activity);
            if (parameter != null)
                intent.PutExtra("SerializedParameter", parameter);
            if (parameter1 != null)
                intent.PutExtra("SerializedParameter1", parameter1);

            convertedContext.StartActivity(intent);
            // OverridePendingTransition must follow StartActivity so that the given enter and exit
            // animations apply to this transition.
            convertedContext.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        /// <summary>
        /// Only a DispatchActivity whose dispatch fragment exists can be refreshed; any other
        /// context returns false.
        /// </summary>
        public bool RefreshDispatchPage(object context)
        {
            if (context == null) return false;
            var convertedContext = context as ClientDroidUi.Activities.DispatchActivity;
            if (convertedContext == null) return false;
            var dispatchPage = convertedContext.DispatchFragment;
            if (dispatchPage == null) return false;

            // The refresh runs on the UI thread with false as its argument. True is returned once
            // it is queued, not when it finishes.
            convertedContext.RunOnUiThread(() => { dispatchPage.RefreshDispatch(false); });

            return true;
        }

        /// <summary>
        /// Starts the landing page with no extras, unlike ConfigureAssetAlert, which attaches the
        /// notification JSON.
        /// </summary>
        public void NavigateToLandingPageToHandleNotification(object context)
        {
            var convertedContext = context as BaseActivity;
            if (convertedContext == null) return;

            var intent = new Intent(convertedContext, typeof(ClientDroidUi.Activities.LandingPageActivity));
            convertedContext.StartActivity(intent);
        }

        public void RemoveAllNotificationBanners()
        {
            // Uses the application context, so no activity is needed, and clears every
            // notification this app has posted.
            NotificationManagerCompat notificationManager = NotificationManagerCompat.From(Application.Context);
            notificationManager.CancelAll();
        }
    }
}
