/*
 * Shows the user's available API regions sorted by name and drives sign-in for the one the user
 * taps. A tap hands that region's entries to SharedUi.LoadSelectedApi, which reports back through
 * one of several callbacks: navigate on, sign out on error or cancel, or ask for a six-digit
 * authenticator pin. The pin dialog is built here, and its positive button is kept disabled until
 * the field holds exactly six characters. A submitted pin goes through SharedUi.AuthenticateUser
 * with the stored email and password, and that flow can call back into the pin or region-loading
 * steps. Each callback hides the loader before acting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AndroidX.AppCompat.Widget;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using AlertDialog = Android.App.AlertDialog;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Google.Android.Material.TextField;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait,
        Theme = "@style/TelematicsTheme")]
    public class ApiSelectorActivity : BaseActivity
    {
        private ListView _lstSelectApi;
        private EditText _edtInput;
        private TextInputLayout _lytInputLayout;
        private AlertDialog _otpDialogue;
        /// <summary>
        /// Remembered so that AuthenticateUser_onApiRequired can reload the same region after the
        /// pin step.
        /// </summary>
        private KeyValuePair<ApiDetail, AuthenticateResponse> _selectedApi;

        /// <summary>
        /// Looked up once on first use and cached in the field.
        /// </summary>
        public ListView LstSelectApi => _lstSelectApi ?? (_lstSelectApi = FindViewById<ListView>(Resource.Id.lstSelectApi));

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_login_new);

            SetupUi();
        }

        private void SetupUi()
        {
            var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayShowTitleEnabled(false);

            // With no regions at all, the user can only acknowledge the error, after which the
            // exception is logged and the user signed out.
            if (ApiProvider.UserApisAndTokens.Count > 0)
            {
                // Sorted by Key.Name so the list order is alphabetical.
                var filteredApiList = ApiProvider.UserApisAndTokens.OrderBy(a => a.Key.Name).ToDictionary(a => a.Key, a => a.Value);
                LstSelectApi.Adapter = new ApiSelectorListAdapter(this, filteredApiList);
                LstSelectApi.ItemClick += lstApi_ItemClick;
            }
            else
            {
                PlatformUi.ShowInformation(this, "Please try again.", "Error Loading Regions", () =>
                {
                    LogExceptionAndSignOut(new Exception("ApiSelectorActivity: Unable to load any instances"));
                });
            }
        }

        private void lstApi_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Position is an index into the adapter's sorted entries.
            _selectedApi = ((ApiSelectorListAdapter)LstSelectApi.Adapter).ElementAt(e.Position);
            // The selection is matched back into ApiProvider by name, so every stored entry with
            // that name is passed on, not just the adapter's copy.
            var selectedApi = ApiProvider.UserApisAndTokens.Where(x => x.Key.Name == _selectedApi.Key.Name).ToDictionary(x => x.Key, x => x.Value);

            LoadSelectedApi(selectedApi);
        }

        private void LoadSelectedApi(Dictionary<ApiDetail, AuthenticateResponse> selectedApi)
        {
            PlatformUi.ShowLoader(this, "Loading Organisations");

            // The first flag reports whether the device has internet access at this moment. Each
            // outcome returns through one of the handlers below.
            SharedUi.LoadSelectedApi(this, Connectivity.NetworkAccess == NetworkAccess.Internet, selectedApi, false,
                LoadOrganisationsPage_onError,
                LoadOrganisationsPage_onOrganisationRequired,
                LoadOrganisationsPage_onAssetRequired,
                LoadOrganisationsPage_onCancelled,
                AuthenticateUser_onOtpRequired,
                AuthenticateUser_onPasswordRequired);
        }

        private void LoadOrganisationsPage_onError(Exception ex)
        {
            PlatformUi.HideLoader();

            // An authentication failure sends the user back to the login screen. Any other error
            // logs the exception and signs the user out once dismissed.
            if (ex is UserNotAuthenticatedException)
            {
                PlatformUi.ShowInformation(this, ex.Message, "Authentication Error",
                    delegate
                    {
                        NavigateTo(typeof(LoginActivity), null, Resource.Animation.slide_up_entrance, Resource.Animation.slide_down_exit);
                        Finish();
                    });
            }
            else
            {
                PlatformUi.ShowInformation(this, ex.Message, "Error",
                    delegate
                    {
                        LogExceptionAndSignOut(ex);
                    });
            }
        }

        private void LoadOrganisationsPage_onOrganisationRequired()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(OrganisationsActivity), null,Resource.Animation.slide_up_entrance, Resource.Animation.slide_down_exit);
            Finish();
        }

        private void LoadOrganisationsPage_onAssetRequired()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(LandingPageActivity), null, Resource.Animation.slide_up_entrance, Resource.Animation.slide_down_exit);
            Finish();
        }

        /// <summary>
        /// Cancelling is tracked in analytics and treated as lost authentication, so the user is
        /// signed out.
        /// </summary>
        private void LoadOrganisationsPage_onCancelled()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("User initialise cancelled");
            PlatformUi.HideLoader();
            LogExceptionAndSignOut(new UserNotAuthenticatedException());
        }

        /// <summary>
        /// isReattempt only changes the dialog title so the user knows the previous pin was
        /// rejected.
        /// </summary>
        private void AuthenticateUser_onOtpRequired(bool isReattempt, bool isAutoLoginAttempt)
        {
            PlatformUi.HideLoader();
            PlatformUi.RequestOtp(this,
                isReattempt
                    ? "Incorrect Pin Entered"
                    : "Authentication Pin Required",
                "Please retrieve the pin from your authenticator app",
                isAutoLoginAttempt,
                AuthenticateUser, HideInputKeyboard, out var inflatedView, out var dialogBuilder);

            // Both out values must have the expected types. Otherwise no dialog can be shown, so
            // the failure is logged and the user is signed out.
            if (!(dialogBuilder is AlertDialog.Builder builder) || !(inflatedView is View view))
            {
                LogExceptionAndSignOut(new Exception("SelectAPI: Failed to build OTP dialogue"));
                return;
            }

            _lytInputLayout = view.FindViewById<TextInputLayout>(Resource.Id.lytTextOtp);
            _lytInputLayout.CounterMaxLength = 6;
            _lytInputLayout.CounterEnabled = true;
            _edtInput = view.FindViewById<EditText>(Resource.Id.edtTextOtp);
            // Numeric input only. The counter shows progress toward the six characters that
            // edtInput_NumberChanged requires.
            _edtInput.SetRawInputType(InputTypes.ClassNumber);
            _edtInput.FocusChange += edtInput_FocusChanged;
            _edtInput.RequestFocus();
            _edtInput.SetSingleLine();
            _edtInput.SetMaxLines(1);
            // TextChanged is subscribed before the dialog exists, so its handler must cope with
            // _otpDialogue still being null.
            _edtInput.TextChanged += edtInput_NumberChanged;
            _edtInput.EditorAction += edtInput_EditorAction;

            _otpDialogue = builder.Show();
            // Starts disabled because the field is empty. edtInput_NumberChanged enables it once
            // six characters are present.
            _otpDialogue.GetButton((int)DialogButtonType.Positive).Enabled = false;
        }

        private void AuthenticateUser_onPasswordRequired()
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(this, "Re-authentication required",
                "Authentication Error",
                delegate
                {
                    LogExceptionAndSignOut(new UserNotAuthenticatedException("Re-authentication required"));
                });
        }

        private void edtInput_FocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                ShowInputKeyboard();
            }
        }

        private void ShowInputKeyboard()
        {
            InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
            // Both calls force the soft keyboard open for the pin field. The null-conditional
            // skips them if the service is unavailable.
            imm?.ShowSoftInput(_edtInput, ShowFlags.Forced);
            imm?.ToggleSoftInput(ShowFlags.Forced, 0);
        }

        private void HideInputKeyboard()
        {
            InputMethodManager imm = (InputMethodManager)GetSystemService(Context.InputMethodService);
            // Hides the keyboard by the pin field's window token, then by PlatformUi's own route.
            // If the field was never created, a null token is passed.
            imm?.HideSoftInputFromWindow(_edtInput?.WindowToken, 0);
            PlatformUi.HideKeyboard(this);
        }

        private void edtInput_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == Android.Views.InputMethods.ImeAction.Done)
            {
                // Whitespace-only input is cleared to an empty string.
                if (string.IsNullOrWhiteSpace(_edtInput.Text))
                    _edtInput.Text = string.Empty;

                PlatformUi.HideKeyboard(this);
                // Not marking the action handled lets the editor carry on with its default Done
                // processing.
                e.Handled = false;

                // Pressing Done submits only when the positive button is enabled, which means
                // exactly six characters. Otherwise the dialog simply stays open.
                if (_otpDialogue.GetButton((int)DialogButtonType.Positive).Enabled)
                {
                    AuthenticateUser(_edtInput.Text, false);
                }
            }
        }

        private void AuthenticateUser(string otp, bool isAutoLoginAttempt)
        {
            HideInputKeyboard();

            // The pin is sent with the last stored email and password and the device model. A
            // wrong pin comes back through AuthenticateUser_onOtpRequired, which reopens the
            // dialog.
            SharedUi.AuthenticateUser(this, Connectivity.NetworkAccess == NetworkAccess.Internet, Build.Model, UserProvider.GetLastEmail(), UserProvider.GetLastPassword(), otp, isAutoLoginAttempt,
                AuthenticateUser_onError,
                AuthenticateUser_onOtpRequired,
                AuthenticateUser_onPasswordRequired,
                AuthenticateUser_onApiRequired,
                AuthenticateUser_onOrganisationRequired,
                AuthenticateUser_onLoadComplete,
                AuthenticateUser_onCancelled);
        }

        private void AuthenticateUser_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(this, ex.Message, "Authentication Error",
                delegate
                {
                    LogExceptionAndSignOut(ex);
                });
        }

        private void AuthenticateUser_onApiRequired()
        {
            PlatformUi.HideLoader();
            // Reuses the region chosen in lstApi_ItemClick. This restarts LoadSelectedApi and its
            // loader after authentication succeeds.
            var selectedApi = ApiProvider.UserApisAndTokens.Where(x => x.Key.Name == _selectedApi.Key.Name).ToDictionary(x => x.Key, x => x.Value);

            LoadSelectedApi(selectedApi);
        }

        private void AuthenticateUser_onOrganisationRequired()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(OrganisationsActivity), null, Resource.Animation.slide_up_entrance, Resource.Animation.slide_down_exit);
            Finish();
        }

        private void AuthenticateUser_onLoadComplete()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(LandingPageActivity), null, Resource.Animation.slide_up_entrance, Resource.Animation.slide_down_exit);
            Finish();
        }

        private void AuthenticateUser_onCancelled()
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent("User authenticate cancelled");
            PlatformUi.HideLoader();
            // With a null callback, dismissing only closes the message, so the user stays on this
            // screen and can tap a region again.
            PlatformUi.ShowInformation(this, "Please try login again",
                "Login Error", null);
        }

        private void edtInput_NumberChanged(object sender, EventArgs e)
        {
            // Spaces are stripped first. For example, "12 34 56" becomes "123456", which has
            // length 6 and so enables the button.
            var text = _edtInput.Text.Replace(" ", string.Empty);
            // Non-empty text that en-GB decimal parsing rejects, such as "12a", shows "Invalid
            // OTP". Empty text shows no error, but the button stays disabled.
            if (!decimal.TryParse(text, NumberStyles.Number, new CultureInfo("en-GB"), out _) && text.Length > 0)
            {
                _lytInputLayout.Error = "Invalid OTP";
            }
            else
            {
                _lytInputLayout.Error = string.Empty;
            }

            // Guards the window before builder.Show assigns the dialog, when no button exists yet.
            if (_otpDialogue == null)
            {
                return;
            }

            _otpDialogue.GetButton((int)DialogButtonType.Positive).Enabled = text.Length == 6;
        }
    }
}
