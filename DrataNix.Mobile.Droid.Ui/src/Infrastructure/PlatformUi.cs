/*
 * Supplies the Android side of the shared UI interface: dialogs, toasts, notifications, navigation
 * between activities, external map and document launching, a QR scanner and the checklist flow
 * that picks the next screen. Most methods take an untyped context and act only when it is a
 * BaseActivity or an Android Context; otherwise they return early, and some run the deny or cancel
 * callback instead. The _loader field holds whichever dialog was shown last, whether a progress
 * spinner or an alert, so HideLoader closes both kinds, and the alert methods call it first so
 * that only one dialog is tracked at a time. Connectivity, foreground state and map availability
 * are kept in fields of this one instance, and providers are fetched from the Unity container when
 * needed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.App;
using Dmax.Dialog;
using Google.Android.Material.Button;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Ui;
using Unity;
using Xamarin.Essentials;
using ZXing;
using ZXing.Mobile;
using View = Android.Views.View;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class PlatformUi : IPlatformUi
    {
        /// <summary>
        /// Resolved once in the constructor and used only to read the app version for the info
        /// dialog.
        /// </summary>
        IConfigurationClient _configurationClient;
        /// <summary>
        /// Tracks the dialog shown last, whether a progress spinner or an alert. HideLoader
        /// dismisses and clears it, so a new dialog replaces the reference to the old one.
        /// </summary>
        AlertDialog _loader;
        /// <summary>
        /// Resource id of the progress dialog theme. -1 means it has not been looked up yet;
        /// ShowLoader resolves it on first use and reuses it afterwards.
        /// </summary>
        private int _loaderStyleId = -1;
        /// <summary>
        /// Set once a maps intent cannot be resolved or throws. From then on, OpenExternalMapLink
        /// returns false at once for the rest of this instance's life.
        /// </summary>
        private bool _mapIntentUnavailable = false;

        public PlatformUi()
        {
            _configurationClient = Unity.Container.Resolve<IConfigurationClient>();
            Console.WriteLine("PlatformUI Init");
        }

        private bool _isForeground = true;
        /// <summary>
        /// Seeded from the network state when the object is built. DidConnectivityChange compares
        /// each reported state against it.
        /// </summary>
        private bool _isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;

        /// <summary>
        /// FinishAffinity closes this activity and the ones below it in its task, then
        /// Environment.Exit(0) ends the process. Any other context only gets an error dialog.
        /// </summary>
        public void Exit(object context)
        {
            if (context is BaseActivity convertedContext)
            {
                convertedContext.FinishAffinity();
                Environment.Exit(0);
            }
            else
            {
                ShowInformation(context, "Could not exit application.", "Error");
            }
        }

        public void ShowLoader(object context, string message)
        {
            BaseActivity convertedContext = context as BaseActivity;

            if (convertedContext == null)
                return;

            // A loader that is already showing is torn down first, so repeated calls never stack
            // spinners. Errors from dismissing a dialog whose window has gone are swallowed, and
            // the field is cleared either way.
            if (_loader != null && _loader.IsShowing)
            {
                try
                {
                    _loader.Dismiss();
                    _loader.Dispose();
                }
                catch { }
                finally
                {
                    _loader = null;
                }
            }

            if (_loaderStyleId < 0 && convertedContext != null)
            {
                _loaderStyleId = convertedContext.Resources.GetIdentifier("TelematicsTheme.ProgressBar", "style", convertedContext.PackageName);
            }
            // Builds the spinner dialog with the cached theme id. It cannot be dismissed by
            // tapping outside, so it stays until HideLoader or a later dialog replaces it.
            _loader = new SpotsDialog.Builder()
                .SetContext(convertedContext)
                .SetTheme(_loaderStyleId)
                .Build();

            _loader.SetMessage(message);
            _loader.SetCanceledOnTouchOutside(false);

            // Show can throw if the activity window is no longer valid. On failure the dialog is
            // dropped, which leaves _loader null so a later HideLoader has nothing to do.
            try
            {
                _loader.Show();
            }
            catch (Exception e)
            {
                _loader.Dispose();
                _loader = null;
            }
        }

        /// <summary>
        /// Closes whatever dialog _loader holds, including alerts stored there by the Show*
        /// methods. It is safe to call when nothing is showing, because of the null checks, the
        /// swallowed exceptions and the field reset in finally.
        /// </summary>
        public void HideLoader()
        {
            try
            {
                _loader?.Dismiss();
                _loader?.Dispose();
            }
            catch
            { }
            finally
            {
                _loader = null;
            }
        }

        public void ShowInformation(object context, string message, string title, Action dismissCallback = null)
        {
            BaseActivity convertedContext = context as BaseActivity;
            HideLoader();

            // Without an activity no dialog can be built, so the dismiss callback runs at once and
            // the caller's flow still continues.
            if (convertedContext == null)
            {
                dismissCallback?.Invoke();
                return;
            }

            // The alert cannot be cancelled, so the only way out is the OK button, which is also
            // the only path that runs dismissCallback.
            var alert = new AlertDialog.Builder(convertedContext)
                .SetMessage(message)
                .SetPositiveButton(Android.Resource.String.Ok, (sender, args) =>
                {
                    dismissCallback?.Invoke();
                })
                .SetCancelable(false);

            if (!string.IsNullOrEmpty(title))
            {
                alert.SetTitle(title);
            }

            try
            {
                // The shown alert is stored in _loader so that a later HideLoader or a later
                // dialog can close it.
                _loader = alert.Show();
            }
            catch
            {
                alert.Dispose();
            }
        }

        /// <summary>
        /// Shows a yes/no dialog, with an optional third button. Every button runs its own
        /// callback; confirmCallback is called without a null check, so callers must supply it.
        /// </summary>
        public void ShowConfirmation(object context, string message, string title, Action confirmCallback, Action denyCallback = null, Action neutralCallback = null, bool showNeutralOption = false, bool shouldCancelOnOutsideTouch = true, string yesOption = "Yes", string noOption = "No", string neutralOption = "Maybe")
        {
            BaseActivity convertedContext = context as BaseActivity;
            HideLoader();

            // With no activity the request counts as declined, so denyCallback runs.
            if (convertedContext == null)
            {
                denyCallback?.Invoke();
                return;
            }

            var alert = new AlertDialog.Builder(convertedContext)
                .SetMessage(message)
                .SetPositiveButton(yesOption, (sender, args) =>
                {
                    confirmCallback();
                })
                .SetNegativeButton(noOption, (sender, args) =>
                {
                    denyCallback?.Invoke();
                })
                .SetCancelable(shouldCancelOnOutsideTouch);

            if (showNeutralOption)
            {
                alert.SetNeutralButton(neutralOption, (sender, args) =>
                {
                    neutralCallback?.Invoke();
                });
            }

            if (!string.IsNullOrEmpty(title))
            {
                alert.SetTitle(title);
            }

            // Nothing is shown while the activity is finishing. Show is posted to the UI thread,
            // so _loader is set later, after this method has returned; an exception thrown inside
            // that posted action is not caught by this try block.
            try
            {
                if (!convertedContext.IsFinishing)
                {
                    convertedContext.RunOnUiThread(() =>
                    {
                        _loader = alert.Show();
                    });
                }
            }
            catch
            {
                alert.Dispose();
            }
        }

        public void ShowToast(object context, string message)
        {
            // Only a BaseActivity gets a toast; any other context is ignored silently.
            if (context is not BaseActivity convertedContext) return;

            Toast.MakeText(convertedContext, message, ToastLength.Short).Show();
        }

        /// <summary>
        /// The context and pendingIntent are cast directly, so a non-null context that is not an
        /// Android Context, or a pendingIntent of the wrong type, throws InvalidCastException. A
        /// notification with the same notificationId replaces the earlier one, and auto-cancel
        /// removes it when tapped.
        /// </summary>
        public void ShowNotification(object context, string message, string title, int notificationId, object pendingIntent = null)
        {
            if (context == null) return;

            NotificationCompat.Builder builder = new NotificationCompat.Builder((Context)context, DrataNix.Mobile.Common.Utilities.NotificationManager.GetNotificationChannelId())
                .SetSmallIcon(Resource.Drawable.TG_Icon)
                .SetContentTitle(title)
                .SetContentText(message)
                .SetAutoCancel(true)
                .SetContentIntent((PendingIntent)pendingIntent);

            NotificationManagerCompat notificationManager = NotificationManagerCompat.From((Context)context);
            notificationManager.Notify(notificationId, builder.Build());
        }

        /// <summary>
        /// Builds a dialog from the AlertDialogInput layout. The title goes into the layout's own
        /// text view and not into the dialog title bar.
        /// </summary>
        public void ShowInputDialog(object context, string title, string message, string hint, Action<string> confirmCallback, Action denyCallback = null, bool showCancelButton = true, bool cancelOnOutsideTouch = true, string yesOption = "Submit", string noOption = "Cancel")
        {
            BaseActivity convertedContext = context as BaseActivity;
            HideLoader();

            if (convertedContext == null)
            {
                denyCallback?.Invoke();
                return;
            }

            var view = convertedContext.LayoutInflater.Inflate(Resource.Layout.AlertDialogInput, null);
            var txtTitle = view.FindViewById<TextView>(Resource.Id.textView_checklist_name);
            if (!string.IsNullOrEmpty(title))
            {
                txtTitle.Text = title;
            }

            var et = view.FindViewById<EditText>(Resource.Id.editText_alert_input);
            if (!string.IsNullOrEmpty(hint))
            {
                et.Hint = hint;
            }

            // The submit handler looks up the EditText again and reads its text when the button is
            // pressed, so confirmCallback gets whatever the user typed.
            var alert = new AlertDialog.Builder(convertedContext)
            .SetView(view)
                .SetPositiveButton(yesOption, (sender, args) =>
                {
                    confirmCallback(view.FindViewById<EditText>(Resource.Id.editText_alert_input).Text);
                })
                .SetCancelable(cancelOnOutsideTouch);

            // If there is no cancel button, denyCallback can never run from this dialog.
            if (showCancelButton)
            {
                alert.SetNegativeButton(noOption, (sender, args) =>
                {
                    denyCallback?.Invoke();
                });
            }

            try
            {
                _loader = alert.Show();
            }
            catch
            {
                alert.Dispose();
            }

            if (!string.IsNullOrEmpty(et.Text))
            {
                confirmCallback.Invoke(et.Text);
            }
        }

        /// <summary>
        /// Turns an in-app alert into a system notification. Tapping it opens LandingPageActivity,
        /// with the notification serialized to JSON in the "alertNotification" extra.
        /// </summary>
        public void ConfigureAssetAlert(object context, DrataNix.Mobile.Common.Models.Notification notification)
        {
            BaseActivity convertedContext = context as BaseActivity;

            if (convertedContext == null)
            {
                return;
            }

            var intent = new Intent(convertedContext, typeof(LandingPageActivity));
            intent.PutExtra("alertNotification", JsonConvert.SerializeObject(notification));

            // Immutable and OneShot mean the intent cannot be changed by whatever receives it and
            // can be fired only once. The same in-app id is used as the request code and as the
            // notification id, so a new alert replaces the previous one.
            PendingIntent pendingIntent = PendingIntent.GetActivity(convertedContext, DrataNix.Mobile.Common.Utilities.NotificationManager.GetInAppNotificationId(), intent, PendingIntentFlags.Immutable | PendingIntentFlags.OneShot);
            ShowNotification(convertedContext, notification.Message, notification.Title, DrataNix.Mobile.Common.Utilities.NotificationManager.GetInAppNotificationId(), pendingIntent);
        }

        /// <summary>
        /// Accepts any Android Context, not just BaseActivity. Because ShowToast needs a
        /// BaseActivity, the error toast only appears for a context that is neither.
        /// </summary>
        public void ShowPrivacyPolicy(object context)
        {
            Context convertedContext = context as Context;

            if (convertedContext == null)
            {
                ShowToast(context, "Error loading privacy policy.");
                return;
            }

            var intent = new Intent(convertedContext, typeof(PrivacyPolicyActivity));
            convertedContext.StartActivity(intent);
        }

        /// <summary>
        /// Reuses one layout for two purposes. In what's-new mode the version line is hidden and
        /// the texts change; otherwise it shows the app label and the configured version.
        /// </summary>
        public void ShowBaseAppInfoDialog(object context, bool isWhatsNewPopUp = false)
        {
            BaseActivity convertedContext = context as BaseActivity;
            Dialog dlgApplicationInfo = new Dialog(convertedContext);
            dlgApplicationInfo.SetContentView(Resource.Layout.DialogAppInfo);

            TextView textviewAppInfo_AppName = dlgApplicationInfo.FindViewById<TextView>(Resource.Id.textviewAppInfo_AppName);
            TextView textviewAppInfo_Version = dlgApplicationInfo.FindViewById<TextView>(Resource.Id.textviewAppInfo_Version);
            TextView textviewAppInfo_ReleaseNotes = dlgApplicationInfo.FindViewById<TextView>(Resource.Id.textviewAppInfo_ReleaseNotes);
            MaterialButton buttonAppInfo_Dismiss = dlgApplicationInfo.FindViewById<MaterialButton>(Resource.Id.buttonAppInfo_Dismiss);

            if (isWhatsNewPopUp)
            {
                textviewAppInfo_AppName.Text = "New Features Available";
                textviewAppInfo_Version.Visibility = ViewStates.Gone;
                textviewAppInfo_ReleaseNotes.Text = "See what's new";
                buttonAppInfo_Dismiss.Text = "Not now";
            }
            else
            {
                textviewAppInfo_AppName.Text = convertedContext.PackageManager.GetApplicationLabel(convertedContext.ApplicationInfo);
                textviewAppInfo_Version.Text = "Version: " + _configurationClient.AppVersion;
                textviewAppInfo_ReleaseNotes.Text = "Mobile release notes";
                buttonAppInfo_Dismiss.Text = "OK";
            }

            // The release-notes text is underlined to look like a link, and clicking it opens that
            // page inside the app through WebViewActivity.
            textviewAppInfo_ReleaseNotes.PaintFlags =  PaintFlags.UnderlineText;
            textviewAppInfo_ReleaseNotes.Click += (sender, args) =>
            {
                var url = "https://support.vendor.example/support/solutions/articles/16000107085-mobile-release-notes";
                ShowWebView(convertedContext, "Release Notes", url);
            };

            buttonAppInfo_Dismiss.Click += (sender, args) =>
            {
                dlgApplicationInfo.Dismiss();
                dlgApplicationInfo.Hide();
            };

            dlgApplicationInfo.Show();
        }

        /// <summary>
        /// The URL and title travel as "url" and "title" extras, so WebViewActivity must read those
        /// exact keys.
        /// </summary>
        public void ShowWebView(object context, string title, string url)
        {
            if (context is not Context convertedContext)
            {
                ShowToast(context, "Error loading webview.");
                return;
            }

            Intent intent = new Intent(convertedContext, typeof(WebViewActivity));
            intent.PutExtra("url", url);
            intent.PutExtra("title", title);
            convertedContext.StartActivity(intent);
        }

        /// <summary>
        /// Hands the file to the system through Xamarin.Essentials so another app can open it. The
        /// task is not awaited, so the method returns before the viewer opens and failures are not
        /// reported here.
        /// </summary>
        public void LaunchExternalDocumentViewer(string filePath)
        {
            Launcher.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(filePath)
            });
        }

        /// <summary>
        /// Reports the exception to App Center Crashes and lets the caller carry on; the context is
        /// not used.
        /// </summary>
        public void LogExceptionAndContinue(object context, Exception ex)
        {
            Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
        }

        public void HandleUnauthorizedException(object context, Exception ex)
        {
        }

        public void LogExceptionAndSignOut(object context, Exception ex)
        {
        }

        public void SignOut(object context)
        {
        }

        /// <summary>
        /// Shows spinners for department and project. Position 0 in each is an "All" entry, so
        /// spinner position p maps to list index p - 1.
        /// </summary>
        public void ShowAssetFilterDialog(object context, string title, List<DrataNix.Api.Model.v3.Department> departments, List<DrataNix.Api.Model.v3.Project> projects, DrataNix.Mobile.Core.Model.AssetFilter assetFilter, Action confirmCallback, Action denyCallback = null, bool setAssetFilterAsCurrent = true)
        {
            BaseActivity convertedContext = context as BaseActivity;
            HideLoader();

            if (convertedContext == null)
            {
                denyCallback?.Invoke();
                return;
            }

            var view = convertedContext.LayoutInflater.Inflate(Resource.Layout.DialogAssetFilter, null);
            var spnDepartment = view.FindViewById<Spinner>(Resource.Id.spnFilterDepartment);
            var spnProject = view.FindViewById<Spinner>(Resource.Id.spnFilterProject);

            var departmentNames = new List<string> { "All Departments" }.Concat(departments.Select(d => d.Name)).ToList();
            spnDepartment.Adapter = new ArrayAdapter<string>(convertedContext, Resource.Layout.spinner_item, departmentNames);
            // FindIndex returns -1 when the filter is null or its id is not in the list, and
            // adding 1 turns that into position 0, "All". Example: a department at index 2 is
            // selected at position 3.
            spnDepartment.SetSelection(departments.FindIndex(d => d.DepartmentId == assetFilter?.DepartmentId) + 1);

            var projectNames = new List<string> { "All Projects" }.Concat(projects.Select(p => p.Name)).ToList();
            spnProject.Adapter = new ArrayAdapter<string>(convertedContext, Resource.Layout.spinner_item, projectNames);
            spnProject.SetSelection(projects.FindIndex(p => p.ProjectId == assetFilter?.ProjectId) + 1);

            // An empty list hides both its label and its spinner. The spinner still holds only
            // "All", so Apply writes null for that id.
            if (departments.Count == 0)
            {
                view.FindViewById<TextView>(Resource.Id.txtFilterDepartment).Visibility = ViewStates.Gone;
                spnDepartment.Visibility = ViewStates.Gone;
            }

            if (projects.Count == 0)
            {
                view.FindViewById<TextView>(Resource.Id.txtFilterProject).Visibility = ViewStates.Gone;
                spnProject.Visibility = ViewStates.Gone;
            }

            var alert = new AlertDialog.Builder(convertedContext)
                .SetTitle(title)
                .SetView(view)
                .SetPositiveButton("Apply", (sender, args) =>
                {
                    // Reverses the +1 offset: position 3 becomes departments[2] and its id, and
                    // position 0 becomes null, meaning no filter. The filter is saved through
                    // IAssetFilterProvider before confirmCallback runs.
                    var filter = new DrataNix.Mobile.Core.Model.AssetFilter
                    {
                        DepartmentId = spnDepartment.SelectedItemPosition > 0 ? departments[spnDepartment.SelectedItemPosition - 1].DepartmentId : (int?)null,
                        ProjectId = spnProject.SelectedItemPosition > 0 ? projects[spnProject.SelectedItemPosition - 1].ProjectId : (int?)null
                    };
                    Unity.Container.Resolve<IAssetFilterProvider>().SetAssetFilter(filter, setAssetFilterAsCurrent);
                    confirmCallback?.Invoke();
                })
                .SetNegativeButton("Cancel", (sender, args) =>
                {
                    denyCallback?.Invoke();
                })
                .SetCancelable(true);

            try
            {
                _loader = alert.Show();
            }
            catch
            {
                alert.Dispose();
            }
        }

        /// <summary>
        /// Returns true only when the maps intent was started. A wrong context, an earlier failure,
        /// a missing app or an exception all return false, so the caller can fall back.
        /// </summary>
        public bool OpenExternalMapLink(object context, double latitude, double longitude, string name)
        {
            if (!(context is BaseActivity convertedContext) || _mapIntentUnavailable)
            {
                return false;
            }

            try
            {
                // Invariant formatting always writes a '.' decimal point, which the geo URI needs.
                // Seven fixed decimals give, for example, 51.5 -> "51.5000000".
                var latitudeStr = latitude.ToString("0.0000000", NumberFormatInfo.InvariantInfo);
                var longitudeStr = longitude.ToString("0.0000000", NumberFormatInfo.InvariantInfo);
                var assetName = name ?? "Asset";

                // Removes * " & # ^ @ from the label, because these would break the query string.
                // Example: "Tank #3 & Pump" becomes "Tank 3  Pump", and a null name becomes
                // "Asset".
                var legalAssetName = Regex.Replace(assetName, "[*\"&#^@]", string.Empty);
                // A geo URI of the form geo:0,0?q=lat,lng(label) drops a labelled pin at those
                // coordinates.
                var nativeMapsUri = Android.Net.Uri.Parse($"geo:0,0?q=" + latitudeStr + "," + longitudeStr + "(" + legalAssetName + ")");
                var mapIntent = new Intent(Intent.ActionView, nativeMapsUri);
                // Pinning the package makes ResolveActivity return null when that maps app is not
                // installed; that case latches _mapIntentUnavailable.
                mapIntent.SetPackage("com.google.android.apps.maps");

                if (mapIntent.ResolveActivity(convertedContext.PackageManager) != null)
                {
                    convertedContext.StartActivity(mapIntent);
                }
                else
                {
                    _mapIntentUnavailable = true;
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                // Any failure also latches the flag, so later calls skip the intent and return
                // false.
                _mapIntentUnavailable = true; // There could have been another issue, but no more intents if it goes bad
            }

            return false;
        }

        /// <summary>
        /// The caller has to keep this flag up to date. LaunchBarcodeScanner reads it when choosing
        /// its scheduler.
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
            BaseActivity convertedContext = context as BaseActivity;

            if (context == null)
                return;

            // The keyboard is attached to whichever view has focus. If nothing is focused, there
            // is no window token to hide it from, so the call does nothing.
            View view = convertedContext?.Window.CurrentFocus;

            if (view != null)
            {
                InputMethodManager inputMethodManager = (InputMethodManager)convertedContext.GetSystemService(Context.InputMethodService);
                inputMethodManager.HideSoftInputFromWindow((view).WindowToken, 0);
            }
        }

        /// <summary>
        /// Chooses and opens the screen for the next checklist step. The active checklist and its
        /// index are read from IChecklistProvider before the context check, so those provider calls
        /// happen even when nothing is opened.
        /// </summary>
        public void LoadNextChecklistQuestion(object context, ChecklistStages nextStage, bool isCritical = false)
        {
            IChecklistProvider checklistProvider = Unity.Container.Resolve<IChecklistProvider>();
            ChecklistTemplateWithQuestions activeChecklist = checklistProvider.GetActiveChecklist();
            int activeChecklistIndex = checklistProvider.GetActiveChecklistIndex();

            BaseActivity convertedContext = context as BaseActivity;
            if (convertedContext == null)
            {
                return;
            }

            switch (nextStage)
            {
                // Stages outside these four are not handled, so the method does nothing for them.
                // Each navigation passes its flags as JSON "true" strings in the first or second
                // serialized extra, which the target activity uses to tell stages apart.
                case ChecklistStages.DocumentList:
                    NavigateTo(convertedContext, typeof(ChecklistDocumentListActivity), JsonConvert.SerializeObject(true), null, Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
                    break;
                case ChecklistStages.AssetSelection:
                    NavigateTo(convertedContext, typeof(ChecklistPickerActivity), JsonConvert.SerializeObject(true), null, Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
                    break;
                case ChecklistStages.ProjectSelection:
                    NavigateTo(convertedContext, typeof(ChecklistPickerActivity), null, JsonConvert.SerializeObject(true), Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
                    break;
                case ChecklistStages.Question:
                    // When the index has reached the question count, or the step is critical, the
                    // yes/no screen opens with both extras set. Example: 5 questions and index 5
                    // means the list is finished.
                    if (activeChecklistIndex >= activeChecklist.ChecklistQuestions.Count || isCritical)
                    {
                        NavigateTo(convertedContext, typeof(ChecklistInformYesNoActivity), JsonConvert.SerializeObject(true), JsonConvert.SerializeObject(isCritical), Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
                    }
                    else
                    {
                        // The next question is found by Sequence equal to index + 1, so index 0
                        // looks for Sequence 1. A gap in the sequence numbers leads to the "No
                        // Question Found" dialog.
                        ChecklistQuestionSimple nextQuestion = activeChecklist.ChecklistQuestions.FirstOrDefault(q => q.Sequence == (activeChecklistIndex + 1));
                        if (nextQuestion == null)
                        {
                            HandleInvalidChecklistQuestion(context);
                            return;
                        }

                        switch (nextQuestion.ChecklistQuestionTypeEnum)
                        {
                            case ChecklistQuestionTypes.YesNo:
                            case ChecklistQuestionTypes.Informational:
                            case ChecklistQuestionTypes.LogOnOrOff:
                                NavigateTo(convertedContext, typeof(ChecklistInformYesNoActivity), null, null, Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
                                break;
                            case ChecklistQuestionTypes.Text:
                            case ChecklistQuestionTypes.Number:
                                NavigateTo(convertedContext, typeof(ChecklistInputActivity), null, null, Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
                                break;
                            case ChecklistQuestionTypes.SelectList:
                                
                                ChecklistSelectListQuestionConfiguration selectListConfiguration = JsonConvert.DeserializeObject<ChecklistSelectListQuestionConfiguration>(nextQuestion.ConfigurationJson);
                                // Select lists with fewer than five options use the button-style
                                // yes/no screen, and those with five or more use the picker.
                                // Example: four options -> ChecklistInformYesNoActivity, five ->
                                // ChecklistPickerActivity.
                                if (selectListConfiguration.SelectListOptions.Count < 5)
                                {
                                    NavigateTo(convertedContext, typeof(ChecklistInformYesNoActivity), null, null, Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
                                }
                                else
                                {
                                    NavigateTo(convertedContext, typeof(ChecklistPickerActivity), null, null, Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
                                }
                                break;
                            case ChecklistQuestionTypes.Signature:
                            case ChecklistQuestionTypes.Photo:
                                NavigateTo(convertedContext, typeof(ChecklistPhotoActivity), null, null, Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
                                break;
                            default:
                                // A question type with no matching screen throws and stops the
                                // navigation.
                                throw new ArgumentOutOfRangeException();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the state differs from the last one seen and a Context is
        /// supplied; the app then restarts at BootstrapActivity. The stored state is updated only
        /// in that case, so a call with a bad context is compared again on the next call.
        /// </summary>
        public bool DidConnectivityChange(object context, bool isOnline)
        {
            if (_isOnline == isOnline)
            {
                return false;
            }

            if (context is not Context convertedContext)
            {
                return false;
            }

            _isOnline = isOnline;

            Intent intent = new Intent(convertedContext, typeof(BootstrapActivity));
            convertedContext.StartActivity(intent);

            return true;
        }

        /// <summary>
        /// Tells the user that the next question could not be found. Closing the dialog returns to
        /// the landing page.
        /// </summary>
        public void HandleInvalidChecklistQuestion(object context)
        {
            BaseActivity convertedContext = context as BaseActivity;
            if (convertedContext == null)
            {
                return;
            }

            ShowInformation(convertedContext, "Please check your checklist configuration", "No Question Found", () =>
            {
                NavigateTo(convertedContext, typeof(LandingPageActivity), null, null, Resource.Animation.activity_open_translate, Resource.Animation.activity_close_translate);
            });
        }

        /// <summary>
        /// Builds the OTP dialog but does not show it. The inflated view and the builder are handed
        /// back through the out parameters, so the caller must call Show itself.
        /// </summary>
        public void RequestOtp(object context, string title, string message, bool isAutoLoginAttempt, Action<string, bool> onSubmit, Action onCancel, out object view, out object dialogue)
        {
            BaseActivity convertedContext = context as BaseActivity;
            HideLoader();

            if (convertedContext == null)
            {
                onCancel?.Invoke();
                view = null;
                dialogue = null;
                return;
            }

            View otpView = LayoutInflater.From(convertedContext).Inflate(Resource.Layout.AlertDialogOtpInput, null);
            view = otpView;

            EditText otpInput = otpView.FindViewById<EditText>(Resource.Id.edtTextOtp);

            var alert = new AlertDialog.Builder(convertedContext)
            .SetTitle(title)
                .SetMessage(message)
                .SetPositiveButton("Submit", (sender, args) =>
                {
                    // Reads the entered code when Submit is pressed and passes it to onSubmit
                    // together with the auto-login flag from the original request.
                    onSubmit?.Invoke(otpInput.Text, isAutoLoginAttempt);
                })
                .SetNegativeButton("Cancel", (sender, args) =>
                {
                    onCancel?.Invoke();

                })
                .SetCancelable(false)
                .SetView(otpView);
            dialogue = alert;
        }

        /// <summary>
        /// True means a refresh was queued on the UI thread, not that it has finished. It returns
        /// false unless the context is a DispatchActivity whose fragment exists.
        /// </summary>
        public bool RefreshDispatchPage(object context)
        {
            if (context == null || context is not DispatchActivity convertedContext)
            {
                return false;
            }

            DispatchFragment dispatchFragment = convertedContext.DispatchFragment;
            if (dispatchFragment == null)
            {
                return false;
            }

            convertedContext.RunOnUiThread(() =>
            {
                dispatchFragment.RefreshDispatch(false);
            });

            return true;
        }

        public void ConfigureDispatchStatus(object context, object dispatchStatusElement, Action onClickForValidLogonTime, Action onClickForInvalidLogonTime)
        {
            BaseActivity convertedContext = context as BaseActivity;
            // Only an ImageButton is supported as the status element; anything else is ignored.
            if (convertedContext == null || dispatchStatusElement == null || !(dispatchStatusElement is ImageButton dispatchStatusImageButton))
            {
                return;
            }

            IDispatchProvider dispatchProvider = Unity.Container.Resolve<IDispatchProvider>();
            // The button is hidden when the user is not logged on for duty or when either callback
            // is missing.
            if (!dispatchProvider.IsUserLoggedOnForDuty() || onClickForValidLogonTime == null || onClickForInvalidLogonTime == null)
            {
                dispatchStatusImageButton.Visibility = ViewStates.Gone;
                return;
            }
            // EvaluateDutyTimer picks the driving or not-driving animation, tinted teal blue, and
            // the frames are started at the end of the method.
            AnimationDrawable dispatchStatusAnimationDrawable = (AnimationDrawable)StyleHelper.TintedDrawableFromResource(convertedContext, dispatchProvider.EvaluateDutyTimer() ? Resource.Drawable.menu_dispatchstatus_shift_timer_driving : Resource.Drawable.menu_dispatchstatus_shift_timer_not_driving, Resource.Color.tealblue);
            dispatchStatusImageButton.Visibility = ViewStates.Visible;
            dispatchStatusImageButton.SetImageDrawable(dispatchStatusAnimationDrawable);

            // Adding the handler only once stops repeated calls from stacking handlers. Its
            // callbacks are therefore the ones captured on the first call for this button, and
            // later arguments are not used for clicks.
            if (!dispatchStatusImageButton.HasOnClickListeners)
            {
                dispatchStatusImageButton.Click += (sender, e) => { dispatchStatusImageButton_onClickListener(onClickForValidLogonTime, onClickForInvalidLogonTime); };
            }

            dispatchStatusAnimationDrawable.Start();
        }

        public void NavigateToDispatchPage(object context)
        {
            BaseActivity convertedContext = context as BaseActivity;
            if (convertedContext == null)
            {
                return;
            }

            IUserProvider userProvider = Unity.Container.Resolve<IUserProvider>();

            // The permission check runs before navigation. A user without dispatch access gets an
            // error dialog instead.
            if (!userProvider.CanAccessDispatchRequests())
            {
                ShowInformation(context, "User is not permitted to receive dispatch request notifications", "Error");
                return;
            }

            Intent intent = new Intent(convertedContext, typeof(DispatchActivity));
            convertedContext.StartActivity(intent);
        }

        public void NavigateToLandingPageToHandleNotification(object context)
        {
            BaseActivity convertedContext = context as BaseActivity;
            if (convertedContext == null)
            {
                return;
            }

            Intent intent = new Intent(convertedContext, typeof(LandingPageActivity));
            convertedContext.StartActivity(intent);
        }

        /// <summary>
        /// Uses the application context, so it needs no activity and removes every notification
        /// this app has posted.
        /// </summary>
        public void RemoveAllNotificationBanners()
        {
            NotificationManagerCompat.From(Android.App.Application.Context).CancelAll();
        }

        public void LaunchBarcodeScanner(object context, Action<ZXing.Result> OnScanResult)
        {
            BaseActivity convertedContext = context as BaseActivity;
            if (convertedContext == null)
            {
                return;
            }

            TaskScheduler scheduler = SynchronizationContext.Current != null && IsForeground()
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            // Inflating the overlay and starting the camera scanner run on the main thread. The
            // scan is limited to QR codes, and OnScanResult gets whatever result the scanner
            // returns.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                View layout = LayoutInflater.FromContext(convertedContext).Inflate(Resource.Layout.ScannerViewfinder, null);
                MobileBarcodeScanner scanner = new MobileBarcodeScanner { UseCustomOverlay = true, CustomOverlay = layout };
                MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions();
                options.AutoRotate = true;
                options.PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE };
                ZXing.Result result = await scanner.Scan(options);
                OnScanResult.Invoke(result);
            });
        }

        /// <summary>
        /// Starts an activity with up to two optional string extras, "SerializedParameter" and
        /// "SerializedParameter1". A null value is left out, and the target activity has to read
        /// these keys. The transition animations override the default only when set straight after
        /// StartActivity.
        /// </summary>
        protected void NavigateTo(object context, Type activity, string parameter = null, string parameter1 = null, int enterAnimation = Resource.Animation.activity_open_translate, int exitAnimation = Resource.Animation.activity_close_translate)
        {
            BaseActivity convertedContext = (context as BaseActivity);

            if (convertedContext == null)
            {
                return;
            }

            Intent intent = new Intent(convertedContext, activity);

            if (parameter != null)
            {
                intent.PutExtra("SerializedParameter", parameter);
            }
            if (parameter1 != null)
            {
                intent.PutExtra("SerializedParameter1", parameter1);
            }
            convertedContext.StartActivity(intent);
            convertedContext.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        /// <summary>
        /// Checks the duty state again when clicked, because it may have changed since the button
        /// was set up. A true EvaluateDutyTimer runs the invalid-logon callback, and false runs the
        /// valid one.
        /// </summary>
        private void dispatchStatusImageButton_onClickListener(Action onClickForValidLogonTime, Action onClickForInvalidLogonTime)
        {
            IDispatchProvider dispatchProvider = Unity.Container.Resolve<IDispatchProvider>();

            if (!dispatchProvider.IsUserLoggedOnForDuty())
            {
                return;
            }

            if (dispatchProvider.EvaluateDutyTimer())
            {
                if (onClickForInvalidLogonTime != null)
                {
                    onClickForInvalidLogonTime.Invoke();
                }
            }
            else
            {
                if (onClickForValidLogonTime != null)
                {
                    onClickForValidLogonTime.Invoke();
                }
            }
        }
    }
}
