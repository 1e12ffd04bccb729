/*
 * Drives the sign-in screen. It fills the form from stored credentials and, when both an email and
 * a password are stored, signs in straight away; otherwise it waits for the login button or Enter
 * in the password field. Every attempt goes through AuthenticateUser, which hands the form values
 * to SharedUi.AuthenticateUser along with one callback per outcome. Those callbacks either open
 * the API selector, organisation list or landing page and finish this activity, show a message,
 * retry the stored credentials, or open a six-digit OTP dialog whose input feeds back into
 * AuthenticateUser. A separate layout listener lifts the logo by padding it while the soft
 * keyboard is open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.Graphics.Drawable;
using Microsoft.AppCenter.Analytics;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using NotificationManager = DrataNix.Mobile.Common.Utilities.NotificationManager;
using TextInputLayout = Google.Android.Material.TextField.TextInputLayout;
// ReSharper disable FieldCanBeMadeReadOnly.Local
// ReSharper disable RedundantArgumentDefaultValue

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// AdjustResize shrinks the visible window frame when the keyboard opens, and
    /// IsSoftKeyboardVisible measures that change to reposition the logo.
    /// </summary>
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait, WindowSoftInputMode = SoftInput.AdjustResize)]
    public class LoginActivity : BaseActivity
    {
        /// <summary>
        /// Logo bottom padding and logo bottom position are captured on a layout pass. Zero means
        /// not yet captured, so a real value of zero is read again on each pass.
        /// </summary>
        private int _initialLogoPaddingBottom;
        private int _initialLogoBottom;
        private TextView _btnLogin;
        private TextView _txtEmail;
        private TextView _txtPassword;
        private RelativeLayout _rootLayout;
        private TextView _lblPrivacy;
        private ImageView _logo;

        /// <summary>
        /// These OTP dialog controls are set each time AuthenticateUser_onOtpRequired builds a
        /// dialog and stay null until the first OTP request; HideInputKeyboard copes with a null
        /// _edtInput.
        /// </summary>
        private EditText _edtInput;
        private TextInputLayout _lytInputLayout;
        private AlertDialog _otpDialogue;
        /// <summary>
        /// APIs from SharedUi.GetLatestApiList, used in SetupUi to pick the API named by a pending
        /// push notification.
        /// </summary>
        private IList<ApiDetail> _usedApiList;

        /// <summary>
        /// Each view is looked up on first access and cached in its matching field.
        /// </summary>
        private TextView BtnLogin => _btnLogin ?? (_btnLogin = FindViewById<TextView>(Resource.Id.btn_login));
        private TextView TxtEmail => _txtEmail ?? (_txtEmail = FindViewById<TextView>(Resource.Id.txtEmail));
        private TextView TxtPassword => _txtPassword ?? (_txtPassword = FindViewById<TextView>(Resource.Id.txtPassword));
        private RelativeLayout RootLayout => _rootLayout ?? (_rootLayout = FindViewById<RelativeLayout>(Resource.Id.root_layout));
        private TextView LblPrivacy => _lblPrivacy ?? (_lblPrivacy = FindViewById<TextView>(Resource.Id.txtPrivacy));
        private ImageView Logo => _logo ?? (_logo = FindViewById<ImageView>(Resource.Id.imgLogo));


        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_login);
            SetupUi();
            // Runs after SetupUi so the handlers and the prefilled email are in place before a
            // possible automatic sign-in.
            ValidateAndAttemptAutoLogin();
        }

        /// <summary>
        /// Signs in without user action only when both a stored email and a stored password exist.
        /// The fields are filled first because AuthenticateUser reads its credentials from them.
        /// This is also the retry path used by the error and password-required callbacks.
        /// </summary>
        private void ValidateAndAttemptAutoLogin()
        {
            string email = UserProvider.GetLastEmail();
            string password = UserProvider.GetLastPassword();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                return;
            }

            TxtEmail.Text = email;
            TxtPassword.Text = password;

            AuthenticateUser(string.Empty, true);
        }

        /// <summary>
        /// Flags at most one field: a missing email hides a missing password until the email is
        /// filled. Separately, and whatever the result, UserProvider.ResetFailedLogins is called
        /// when the typed email or password differs from the stored one, compared ignoring case.
        /// </summary>
        private bool IsFormValid()
        {
            bool result = true;

            if (string.IsNullOrEmpty(TxtEmail.Text))
            {
                TxtEmail.Error = "Email is required";
                result = false;
            }
            else if (string.IsNullOrEmpty(TxtPassword.Text))
            {
                TxtPassword.Error = "Password is required";
                result = false;
            }

            if (!string.Equals(TxtEmail.Text, UserProvider.GetLastEmail(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(TxtPassword.Text, UserProvider.GetLastPassword(), StringComparison.OrdinalIgnoreCase))
            {
                UserProvider.ResetFailedLogins();
            }

            return result;
        }

        private void SetupUi()
        {
            LblPrivacy.AddSingleLink("Privacy Policy", view =>
            {
                Analytics.TrackEvent("View privacy policy");
                PlatformUi.ShowPrivacyPolicy(this);
            });

            LblPrivacy.SetLinkTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.colorPrimary)));

            BtnLogin.Click += Login_Click;

            // Enter in the email field only moves focus to the password field; other keys are left
            // to normal handling.
            TxtEmail.KeyPress += (sender, e) =>
            {
                e.Handled = false;
                if (e.KeyCode != Keycode.Enter)
                {
                    return;
                }

                e.Handled = true;
                TxtPassword.RequestFocus();
            };
            
            TxtPassword.KeyPress += (sender, e) =>
            {
                e.Handled = false;
                // Only the key-down of Enter submits, so one press does not log in a second time
                // on the matching key-up.
                if (e.Event.Action != KeyEventActions.Down || e.KeyCode != Keycode.Enter)
                {
                    return;
                }

                e.Handled = true;
                Login_Click(sender, EventArgs.Empty);
            };

            _usedApiList = SharedUi.GetLatestApiList();
            // With more than one API on record, a pending push notification selects the API whose
            // Code matches its ServerCode, ignoring case. With no match, or with one API or none,
            // SharedUi.Api is left unchanged.
            if ((_usedApiList != null) && (_usedApiList.Count > 1))
            {
                var pushNotification = NotificationManager.GetAnyPendingNotification();
                if (pushNotification != null)
                {
                    var matchingApi = _usedApiList.FirstOrDefault(api => api.Code.Equals(pushNotification.Value.Value.ServerCode, StringComparison.OrdinalIgnoreCase));
                    if (matchingApi != null)
                    {
                        SharedUi.Api = matchingApi;
                    }
                }
            }

            // The stored email is prefilled so focus can go straight to the password field.
            TxtEmail.Text = UserProvider.GetLastEmail();
            if (!string.IsNullOrEmpty(TxtEmail.Text))
            {
                TxtPassword.RequestFocus();
            }

            TxtPassword.SetTypeface(Typeface.Default, TypefaceStyle.Normal);

            // Runs on every layout pass, including those caused by the keyboard opening or closing
            // and by the padding changes made here.
            RootLayout.ViewTreeObserver.GlobalLayout += (sender, e) =>
            {
                if (_initialLogoPaddingBottom == 0)
                {
                    _initialLogoPaddingBottom = Logo.PaddingBottom;
                }

                if (_initialLogoBottom == 0)
                {
                    // The logo bottom is estimated as the centred position: root height 2000 and
                    // logo height 400 give 1000 - 200 = 800.
                    _initialLogoBottom = RootLayout.RootView.Height / 2 - Logo.Height / 2;
                }

                // With the keyboard closed, the original padding is restored, which undoes any
                // earlier lift.
                if (!IsSoftKeyboardVisible(out int actualKeyboardHeight) || actualKeyboardHeight == 0)
                {
                    Logo.SetPadding(Logo.PaddingLeft, Logo.PaddingTop, Logo.PaddingRight, _initialLogoPaddingBottom);
                    return;
                }

                // Because adjustedLogoBottom is _initialLogoBottom minus the keyboard height,
                // topAdjustment works out to the keyboard height itself, so it is positive
                // whenever this point is reached.
                int adjustedLogoBottom = _initialLogoBottom - actualKeyboardHeight;
                int topAdjustment = _initialLogoBottom - adjustedLogoBottom;

                if (topAdjustment <= 0)
                {
                    return;
                }

                // Listed partner IDs take back a fixed amount plus the original padding. Example:
                // keyboard 800, original padding 20, partner 3 gives topAdjustment 800 - (150 +
                // 20) = 630 and new padding 20 + 630 = 650. A partner ID not listed gets 20 + 800
                // = 820.
                switch (ConfigurationClient.PartnerId)
                {
                    case 3:
                        topAdjustment -= 150 + _initialLogoPaddingBottom;
                        break;
                    case 44:
                        topAdjustment -= 40 + _initialLogoPaddingBottom;
                        break;
                    // ReSharper disable once RedundantCase
                    case 27:
                    // ReSharper disable once RedundantCase
                    case 155:
                        topAdjustment -= 120 + _initialLogoPaddingBottom;
                        break;
                }

                Logo.SetPadding(Logo.PaddingLeft, Logo.PaddingTop, Logo.PaddingRight, _initialLogoPaddingBottom + topAdjustment);
            };
        }

        /// <summary>
        /// Wired to the OTP field, so the keyboard is requested as soon as that field takes focus.
        /// </summary>
        private void edtInput_FocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                ShowInputKeyboard();
            }
        }

        private void ShowInputKeyboard()
        {
            InputMethodManager imm = (InputMethodManager) GetSystemService(InputMethodService);
            imm?.ShowSoftInput(_edtInput, ShowFlags.Forced);
            imm?.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.NotAlways);
        }

        /// <summary>
        /// Hides the keyboard through the OTP field's window token, which is null before any OTP
        /// dialog exists, and also through PlatformUi.HideKeyboard for the activity.
        /// </summary>
        private void HideInputKeyboard()
        {
            (GetSystemService(InputMethodService) as InputMethodManager)?.HideSoftInputFromWindow(_edtInput?.WindowToken, HideSoftInputFlags.None);
            PlatformUi.HideKeyboard(this);
        }

        private void edtInput_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e.ActionId == ImeAction.Done)
            {
                // A whitespace-only entry is cleared. Spaces already count as nothing in
                // edtInput_NumberChanged, so such input leaves the confirm button disabled.
                if (string.IsNullOrWhiteSpace(_edtInput.Text))
                {
                    _edtInput.Text = string.Empty;
                }

                PlatformUi.HideKeyboard(this);
                // Leaving Handled false lets the default Done handling still run.
                e.Handled = false;

                // Done submits only when the confirm button is enabled, that is, at six
                // characters. The attempt is always marked manual, even if the dialog followed an
                // automatic sign-in.
                if (_otpDialogue.GetButton((int) DialogButtonType.Positive).Enabled)
                {
                    AuthenticateUser(_edtInput.Text, false);
                }
            }
        }

        /// <summary>
        /// Determine if the soft keyboard is visible
        /// </summary>
        private bool IsSoftKeyboardVisible(out int actualKeyboardHeight)
        {
            Rect visibleDisplayFrame = new Rect();
            RootLayout.GetWindowVisibleDisplayFrame(visibleDisplayFrame);
            // The gap between the root view height and the bottom of the visible frame is taken as
            // the keyboard height; for example, 2000 - 1200 = 800.
            actualKeyboardHeight = RootLayout.RootView.Height - visibleDisplayFrame.Bottom;
            return actualKeyboardHeight > 0;
        }

        private void edtInput_NumberChanged(object sender, EventArgs e)
        {
            // Spaces are stripped first, so "123 456" counts as six characters. A non-empty entry
            // that does not parse as an en-GB number shows "Invalid OTP", while an empty entry
            // clears the error.
            string input = _edtInput.Text.Replace(" ", string.Empty);

            if (!decimal.TryParse(input, NumberStyles.Number, new CultureInfo("en-GB"), out _) &&
                input.Length > 0)
            {
                _lytInputLayout.Error = "Invalid OTP";
            }
            else
            {
                _lytInputLayout.Error = string.Empty;
            }

            // Guards the case where no dialog has been assigned to _otpDialogue yet.
            if (_otpDialogue == null)
            {
                return;
            }

            // The confirm button is enabled at exactly six characters, matching the counter limit
            // set on the input layout.
            _otpDialogue.GetButton((int)DialogButtonType.Positive).Enabled = input.Length == 6;
        }

        #region Click Events

        /// <summary>
        /// Manual sign-in: the form is checked first, and the attempt carries no OTP and is not
        /// marked automatic.
        /// </summary>
        private void Login_Click(object sender, EventArgs e)
        {
            PlatformUi.HideKeyboard(this);

            if (!IsFormValid())
            {
                return;
            }

            AuthenticateUser(string.Empty, false);
        }

        #endregion

        #region Authenticate user

        /// <summary>
        /// Every attempt starts with the keyboard hidden. The network flag and device model go
        /// along with the form's current email and password, so callers must fill the fields first.
        /// The otp argument is empty except when the OTP dialog supplies it.
        /// </summary>
        private void AuthenticateUser(string otp, bool isAutoLoginAttempt)
        {
            HideInputKeyboard();

            SharedUi.AuthenticateUser(this,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                Build.Model,
                TxtEmail.Text,
                TxtPassword.Text,
                otp,
                isAutoLoginAttempt,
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

            // An authentication failure, or any error when automatic sign-in is not allowed,
            // clears the stored password, shows the message and signs out once it is dismissed.
            // Other errors retry with the stored credentials.
            if (ex is UserNotAuthenticatedException || !UserProvider.IsAutoLoginAllowed())
            {
                UserProvider.ClearLastPassword();

                PlatformUi.ShowInformation(this, ex.Message, "Authentication Error", () =>
                {
                    LogExceptionAndSignOut(ex);
                });

                return;
            }

            ValidateAndAttemptAutoLogin();
        }


        private void AuthenticateUser_onPasswordRequired()
        {
            PlatformUi.HideLoader();

            // When automatic sign-in is allowed, the stored credentials are tried again. Otherwise
            // the stored password is dropped and the user is signed out after the message.
            if (UserProvider.IsAutoLoginAllowed())
            {
                ValidateAndAttemptAutoLogin();
                return;
            }

            UserProvider.ClearLastPassword();

            PlatformUi.ShowInformation(this, "Please enter your password to re-authenticate.", "Authentication Error", () =>
            {
                LogExceptionAndSignOut(new UserNotAuthenticatedException("Re-authentication required"));
            });
        }

        private void AuthenticateUser_onOtpRequired(bool isReattempt, bool isAutoLoginAttempt)
        {
            PlatformUi.HideLoader();

            // The title tells a wrong PIN apart from a first request. RequestOtp receives
            // AuthenticateUser and HideInputKeyboard as callbacks and hands back the dialog view
            // and builder as plain objects.
            PlatformUi.RequestOtp(this,
                isReattempt
                    ? "Incorrect Pin Entered"
                    : "Authentication Pin Required",
                "Please retrieve the pin from your authenticator app",
                isAutoLoginAttempt,
                AuthenticateUser,
                HideInputKeyboard,
                out object outDialogue,
                out object outDialogueBuilder);

            // If either returned object is not of the expected type, the OTP step cannot continue,
            // so the failure is logged and the user signed out.
            if (!(outDialogueBuilder is AlertDialog.Builder dialogueBuilder) ||
                !(outDialogue is View dialogView))
            {
                LogExceptionAndSignOut(new Exception("Login: Failed to build OTP dialogue"));
                return;
            }

            _lytInputLayout = dialogView.FindViewById<TextInputLayout>(Resource.Id.lytInputLayout);
            _lytInputLayout.CounterMaxLength = 6;
            _lytInputLayout.CounterEnabled = true;

            // The input takes numbers on one line. Its handlers check each entry, enable the
            // confirm button at six characters, and open the keyboard on focus.
            _edtInput = dialogView.FindViewById<EditText>(Resource.Id.edtInput);

            _edtInput.SetRawInputType(Android.Text.InputTypes.ClassNumber);
            _edtInput.FocusChange += edtInput_FocusChanged;
            _edtInput.RequestFocus();
            _edtInput.SetSingleLine(true);
            _edtInput.SetMaxLines(1);
            _edtInput.TextChanged += edtInput_NumberChanged;
            _edtInput.EditorAction += edtInput_EditorAction;

            _otpDialogue = dialogueBuilder.Show();
            // The confirm button starts disabled; only edtInput_NumberChanged enables it once six
            // characters are entered.
            _otpDialogue.GetButton((int) DialogButtonType.Positive).Enabled = false;
        }

        /// <summary>
        /// Each of the three forward callbacks hides the loader, opens the next screen and finishes
        /// this activity, so Back does not return here.
        /// </summary>
        private void AuthenticateUser_onApiRequired()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(ApiSelectorActivity), null, Resource.Animation.push_left_in, Resource.Animation.push_left_out, false);
            Finish();
        }

        private void AuthenticateUser_onOrganisationRequired()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(OrganisationsActivity), null, Resource.Animation.push_left_in, Resource.Animation.push_left_out, false);
            Finish();
        }

        private void AuthenticateUser_onLoadComplete()
        {
            PlatformUi.HideLoader();
            NavigateTo(typeof(LandingPageActivity), null, Resource.Animation.push_left_in, Resource.Animation.push_left_out, false);
            Finish();
        }

        /// <summary>
        /// A cancelled attempt keeps the user on this screen with the form as it was.
        /// </summary>
        private void AuthenticateUser_onCancelled()
        {
            Analytics.TrackEvent("User authenticate cancelled");
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(this, "Please try login again", "Login Error");
        }

        #endregion
    }
}
