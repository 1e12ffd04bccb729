/*
 * Drives the login screen: it fills the form from stored credentials, tries automatic login or a
 * biometric prompt on create, and otherwise validates the typed email and password before handing
 * them to SharedUi.AuthenticateUser. That call reports back through the AuthenticateUser_on*
 * handlers. These show errors, open a six-digit OTP dialog that re-enters AuthenticateUser with
 * the pin, or set up biometrics and then move to the next activity. A global layout listener
 * measures the views until they settle and decides whether the main panel must wrap its content.
 * After that it animates the logo and the panel padding whenever the soft keyboard height crosses
 * a threshold. _password is shared state: the entry paths write it before authenticating, and the
 * OTP submissions reuse it.
 */
using Android.Animation;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.InputMethodServices;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Style;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.Content;
using Google.Android.Material.TextField;
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// Portrait only, with the soft keyboard hidden when the activity opens.
    /// </summary>
    [Activity(Theme = "@style/TelematicsTheme", WindowSoftInputMode = SoftInput.StateHidden, ScreenOrientation = ScreenOrientation.Portrait)]
    public class LoginActivity : BaseActivity
    {
        private TextView _btnLogin;
        private TextView _btnBiometric;
        private ImageButton _btnViewPassword;
        private TextView _txtEmail;
        private TextView _txtPassword;
        private TextView _txtSignInTitle;
        private RelativeLayout _rootLayout;
        private LinearLayout _lytMainPanel;
        private TextInputLayout _lytTextLoginEmail;
        private TextInputLayout _lytTextLoginPassword;
        private TextView _lblPrivacyKeyboardDown;
        private TextView _lblPrivacyKeyboardUp;
        private TextView _lblBiometricAlternative;
        private TextView _lblLoginHelp;
        private ImageView _logo;
        private ImageView _imgBiometric;
        private EditText _edtInput;
        private TextInputLayout _lytInputLayout;
        private AlertDialog _otpDialogue;

        /// <summary>
        /// Keyboard height in pixels that separates hidden from shown; used both by
        /// IsSoftKeyboardVisible and by the transition checks in the layout listener.
        /// </summary>
        private int _keyboardHiddenThreshold = 200;
        /// <summary>
        /// API list from SharedUi, consulted only when it holds more than one entry.
        /// </summary>
        private IList<ApiDetail> _usedApiList;
        private BiometricAuthenticator _biometricAuthenticator;

        /// <summary>
        /// Password for the next authentication call, filled from stored credentials, the form or
        /// the biometric store; the success handlers pass it to SetupOrResetBiometrics.
        /// </summary>
        private string _password;

        /// <summary>
        /// Stays false until a layout pass reports the same help-link position as the pass before
        /// it; until then each pass measures again.
        /// </summary>
        private bool _hasConfiguredLayout;
        /// <summary>
        /// Set while the logo animation runs, so layout passes caused by the animation's own
        /// RequestLayout calls are ignored.
        /// </summary>
        private bool _isAnimatingLogo;
        private bool _isPromptingBiometrics;
        /// <summary>
        /// Set when the first measurement finds an overlap; it keeps the panel wrapping its content
        /// after the expand animation instead of returning to match parent.
        /// </summary>
        private bool _shouldAlwaysWrapMainPanel;

        /// <summary>
        /// Last keyboard height that crossed the threshold; it starts at 0, which counts as hidden.
        /// </summary>
        private int _prevKeyboardHeight;
        /// <summary>
        /// _logoHeight is the logo layout height captured during configuration and is the target of
        /// the expand animation; _mainPanelHeight is the top padding the panel animates from or to.
        /// </summary>
        private int _logoHeight;
        private int _mainPanelHeight;
        /// <summary>
        /// Vertical screen position of the help link from the previous configuration pass.
        /// </summary>
        private int _prevLoginHelpLocation;

        /// <summary>
        /// Each view accessor looks its view up on first use and caches it in the backing field, so
        /// the accessors are only usable after SetContentView in OnCreate.
        /// </summary>
        private TextView BtnLogin => _btnLogin ?? (_btnLogin = FindViewById<TextView>(Resource.Id.btnLogin));
        private TextView BtnBiometric => _btnBiometric ?? (_btnBiometric = FindViewById<TextView>(Resource.Id.btnBiometric));
        private ImageButton BtnViewPassword => _btnViewPassword ?? (_btnViewPassword = FindViewById<ImageButton>(Resource.Id.btnViewPassword));
        private TextView TxtEmail => _txtEmail ?? (_txtEmail = FindViewById<TextView>(Resource.Id.txtEmail));
        private TextView TxtPassword => _txtPassword ?? (_txtPassword = FindViewById<TextView>(Resource.Id.txtPassword));
        private TextView TxtSignInTitle => _txtSignInTitle ?? (_txtSignInTitle = FindViewById<TextView>(Resource.Id.txtSignInTitle));
        private RelativeLayout RootLayout => _rootLayout ?? (_rootLayout = FindViewById<RelativeLayout>(Resource.Id.rootLayout));
        private LinearLayout LytMainPanel => _lytMainPanel ?? (_lytMainPanel = FindViewById<LinearLayout>(Resource.Id.lytMainPanel));
        private TextInputLayout LytTextLoginEmail => _lytTextLoginEmail ?? (_lytTextLoginEmail = FindViewById<TextInputLayout>(Resource.Id.lytTextLoginEmail));
        private TextInputLayout LytTextLoginPassword => _lytTextLoginPassword ?? (_lytTextLoginPassword = FindViewById<TextInputLayout>(Resource.Id.lytTextLoginPassword));
        private TextView LblPrivacyKeyboardDown => _lblPrivacyKeyboardDown ?? (_lblPrivacyKeyboardDown = FindViewById<TextView>(Resource.Id.lblPrivacyKeyboardDown));
        private TextView LblPrivacyKeyboardUp => _lblPrivacyKeyboardUp ?? (_lblPrivacyKeyboardUp = FindViewById<TextView>(Resource.Id.lblPrivacyKeyboardUp));
        private TextView LblBiometricAlternative => _lblBiometricAlternative ?? (_lblBiometricAlternative = FindViewById<TextView>(Resource.Id.lblBiometricAlternative));
        private TextView LblLoginHelp => _lblLoginHelp ?? (_lblLoginHelp = FindViewById<TextView>(Resource.Id.lblLoginHelp));
        private ImageView Logo => _logo ?? (_logo = FindViewById<ImageView>(Resource.Id.imgLogo));
        private ImageView ImgBiometric => _imgBiometric ?? (_imgBiometric = FindViewById<ImageView>(Resource.Id.imgBiometric));

        /// <summary>
        /// Order matters: the content view must be set before SetupUi touches any accessor, and the
        /// authenticator must exist before SetupUi calls ConfigureBiometricDisplay.
        /// </summary>
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.ActivityLogin);

            _biometricAuthenticator = new BiometricAuthenticator(this);

            SetupUi();

            if (ValidateAndAttemptAutoLogin()) { return; } // Auto login was attempted, no further processing required

            // Valid sessions only terminate through explicitly exiting the app or logging out. Which means that, upon returning from
            // the background, you will be in the login screen with all the same details for continuity. To allow for biometrics, we prevent
            // prompting on all activity loads except for when a user has come from the root loading screen, i.e. opened the app normally
            if (!(Intent.GetStringExtra("SerializedParameter") == nameof(BackgroundState.AppLaunch)
                  && _biometricAuthenticator.EvaluateBiometricAvailability() == BiometricAuthenticator.BiometricType.Enabled))
            {
                return;
            }

            // Reached only on a normal launch with biometrics enabled and without stored
            // credentials for auto login.
            PromptBiometricLogin();
        }

        /// <summary>
        /// Returns true whenever both an email and a password are stored, however the login then
        /// turns out; OnCreate uses this to skip the biometric prompt. Auto login sends an empty
        /// OTP and flags the attempt as automatic.
        /// </summary>
        private bool ValidateAndAttemptAutoLogin()
        {
            string email = UserProvider.GetLastEmail();
            _password = UserProvider.GetLastPassword();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(_password)) { return false; }

            // The email goes through the text field because AuthenticateUser reads it from there,
            // while the password travels in _password.
            TxtEmail.Text = email;
            AuthenticateUser(string.Empty, true);

            return true;
        }

        /// <summary>
        /// Email is checked first, so at most one field error is shown per attempt: an empty email
        /// leaves the password unchecked. Besides validating, it copies the typed password into
        /// _password and resets the failed-login count whenever the typed email or password differs
        /// from the stored one, compared ignoring case.
        /// </summary>
        private bool IsFormValid()
        {
            bool isValid = true;

            if (string.IsNullOrEmpty(TxtEmail.Text))
            {
                TxtEmail.Error = "Email is required";
                isValid = false;
            }
            else if (string.IsNullOrEmpty(TxtPassword.Text))
            {
                TxtPassword.Error = "Password is required";
                isValid = false;
                // Adds 70 px of right padding to the view-password button while the password error
                // is shown; a fully filled form sets it back to 0.
                BtnViewPassword.SetPadding(0, 0, 70, 0);
            }
            else
            {
                BtnViewPassword.SetPadding(0, 0, 0, 0);
            }

            _password = TxtPassword.Text;

            if (!string.Equals(TxtEmail.Text, UserProvider.GetLastEmail(), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(TxtPassword.Text, UserProvider.GetLastPassword(), StringComparison.OrdinalIgnoreCase))
            {
                UserProvider.ResetFailedLogins();
            }

            return isValid;
        }

        /// <summary>
        /// This watches the relative position of the Forgot Login help link to the privacy policy at the bottom of the layout
        /// 3 states are then possible:
        /// - Layout has not yet been configured - trigger all logic
        /// - Layout is configured and remains unchanged - early exit
        /// - Layout config alters (logo overflowing into text, or login help overlapping privacy link) - trigger all logic
        /// </summary>
        private void SetupUi()
        {
            // Both input layouts get the same hint colors: a neutral one when unfocused and the
            // pink accent when focused.
            LytTextLoginEmail.DefaultHintTextColor = ContextCompat.GetColorStateList(this, Resource.Color.registration_hint);
            LytTextLoginEmail.HintTextColor = ContextCompat.GetColorStateList(this, Resource.Color.registration_gradientPink);

            LytTextLoginPassword.DefaultHintTextColor = ContextCompat.GetColorStateList(this, Resource.Color.registration_hint);
            LytTextLoginPassword.HintTextColor = ContextCompat.GetColorStateList(this, Resource.Color.registration_gradientPink);

            // Both privacy labels are styled, but only the keyboard-down one starts visible; the
            // layout listener shows the keyboard-up one only while the keyboard is shown.
            StyleLoginPrivacyPolicyText(LblPrivacyKeyboardDown);
            StyleLoginPrivacyPolicyText(LblPrivacyKeyboardUp);
            LblPrivacyKeyboardUp.Visibility = ViewStates.Gone;

            // AddSingleLink and StyleLoginHelpLink both attach OnLoginHelpClicked; the second
            // replaces the label text with one span covering the whole label.
            LblLoginHelp.AddSingleLink("Need help logging in?", view => OnLoginHelpClicked());
            StyleLoginHelpLink(LblLoginHelp);

            BtnLogin.Click += Login_Click;
            BtnViewPassword.Click += ViewPasswordClick;

            // Capture hardware keyboard return keypress
            TxtEmail.KeyPress += delegate (object sender, View.KeyEventArgs e)
            {
                // Only Enter is consumed; other keys fall through to normal editing. Both the down
                // and the up event of Enter move focus.
                e.Handled = false;
                if (e.KeyCode != Keycode.Enter) { return; }

                e.Handled = true;
                TxtPassword.RequestFocus();
            };

            // Capture soft keyboard return keypress
            TxtPassword.KeyPress += delegate (object sender, View.KeyEventArgs e)
            {
                e.Handled = false;
                // Checking for key down makes the login fire once per press rather than on both
                // down and up.
                if (e.Event.Action != KeyEventActions.Down || e.KeyCode != Keycode.Enter) { return; }

                e.Handled = true;
                Login_Click(sender, EventArgs.Empty);
            };

            _usedApiList = SharedUi.GetLatestApiList();
            if (_usedApiList != null && _usedApiList.Count > 1)
            {
                var api = SharedUi.Api;
                if (api?.Code != null)
                {
                    foreach (var usedApi in _usedApiList)
                    {
                        if (!string.Equals(usedApi.Code, api.Code, StringComparison.OrdinalIgnoreCase)) { continue; }
                        break;
                    }
                }

                // With a pending notification, SharedUi.Api switches to the used API whose code
                // matches the notification's server code, ignoring case, and stays unchanged when
                // none matches.
                if (NotificationManager.GetAnyPendingNotification() is var notification && notification != null)
                {
                    SharedUi.Api = _usedApiList.FirstOrDefault(selectedApi => selectedApi.Code.Equals(notification.Value.Value.ServerCode, StringComparison.OrdinalIgnoreCase)) ?? SharedUi.Api;
                }
            }

            // With a remembered email, the cursor starts in the password field.
            TxtEmail.Text = UserProvider.GetLastEmail();
            if (!string.IsNullOrEmpty(TxtEmail.Text)) { TxtPassword.RequestFocus(); }
            TxtPassword.SetTypeface(Typeface.Default, TypefaceStyle.Normal);

            // Runs on every global layout pass. The first block measures on-screen positions until
            // configuration settles; after that, only keyboard height transitions across the
            // threshold start animations.
            RootLayout.ViewTreeObserver.GlobalLayout += (sender, e) =>
            {
                if (!_hasConfiguredLayout)
                {
                    int[] logoLocation = new int[2];
                    int[] privacyLocation = new int[2];
                    int[] signInLocation = new int[2];
                    int[] mainPanelLocation = new int[2];
                    int[] loginHelpLocation = new int[2];

                    // TxtSignInTitle is used since it has Gravity set to bottom, so will still be visible
                    // even if the layout is overflowing due to a lower screen resolution
                    TxtSignInTitle.GetLocationOnScreen(signInLocation);
                    LytMainPanel.GetLocationOnScreen(mainPanelLocation);
                    Logo.GetLocationOnScreen(logoLocation);
                    LblPrivacyKeyboardDown.GetLocationOnScreen(privacyLocation);
                    LblLoginHelp.GetLocationOnScreen(loginHelpLocation);

                    // A fault could be in LoginHelpLocation being populated, reattempt configuration and capture layout
                    if (loginHelpLocation[1] == _prevLoginHelpLocation)
                    {
                        // Example: a first pass reading y = 640 against the initial 0 measures
                        // again on the next pass; a second reading of 640 settles configuration.
                        _hasConfiguredLayout = true;
                    }

                    _prevLoginHelpLocation = loginHelpLocation[1];
                    _mainPanelHeight = signInLocation[1] - mainPanelLocation[1]; // Main panel is anchored to logo, so any expand changes main panel
                    // Logo overlaps the sign-in title. Example: logo top 100 and height 300
                    // against a title top of 350 gives 50 > 0, so the panel wraps its content with
                    // 400 px of top padding, and 400 becomes the panel height to animate.
                    if (logoLocation[1] + Logo.Height - signInLocation[1] > 0)
                    {
                        _shouldAlwaysWrapMainPanel = true;
                        LytMainPanel.LayoutParameters.Height = ViewGroup.LayoutParams.WrapContent;
                        LytMainPanel.SetPadding(0, logoLocation[1] + Logo.Height, 0, 0);
                        _mainPanelHeight = logoLocation[1] + Logo.Height;
                    }

                    // Help link overlaps the privacy label: the logo collapses to zero height and
                    // the panel loses its padding, so the logo animations later have nothing to
                    // resize.
                    if (loginHelpLocation[1] + LblLoginHelp.Height - privacyLocation[1] > 0)
                    {
                        _shouldAlwaysWrapMainPanel = true;
                        LytMainPanel.LayoutParameters.Height = ViewGroup.LayoutParams.WrapContent;
                        Logo.LayoutParameters.Height = 0;
                        LytMainPanel.SetPadding(0, 0, 0, 0);
                        _mainPanelHeight = 0;
                    }

                    // Captured after the overlap checks, so a collapsed logo is remembered as
                    // height 0; the return keeps keyboard animations from running until
                    // configuration has settled.
                    _logoHeight = Logo.LayoutParameters.Height;
                    if (!_hasConfiguredLayout) { return; }
                }

                // The flag is cleared when the logo animation ends.
                if (_isAnimatingLogo) { return; }

                bool isKeyboardShown = IsSoftKeyboardVisible(out int keyboardHeight);
                // A transition needs the previous and current heights on opposite sides of the
                // threshold. Example with 200: previous 0 and current 800 is a show; previous 800
                // and current 850 is neither and returns; a height of exactly 200 counts as
                // neither.
                bool hideKeyboard = _prevKeyboardHeight > _keyboardHiddenThreshold && keyboardHeight < _keyboardHiddenThreshold;
                bool showKeyboard = _prevKeyboardHeight < _keyboardHiddenThreshold && keyboardHeight > _keyboardHiddenThreshold;

                // Ensures only the first physical keyboard dismissal will hide the keypad
                if (!hideKeyboard && !showKeyboard) { return; }

                // Stored only on transitions, so the next change is judged against the last
                // crossing.
                _prevKeyboardHeight = keyboardHeight;

                ValueAnimator logoAnimator;
                ValueAnimator panelAnimator;
                // Keyboard shown: the logo shrinks first, the panel padding shrinks after the logo
                // animation ends, and the biometric controls are hidden.
                if (isKeyboardShown)
                {
                    logoAnimator = ValueAnimator.OfInt(_logoHeight, 0); // Shrink logo to 0

                    var updatedSignInLocation = new int[2];
                    var updatedMainPanelLocation = new int[2];
                    TxtSignInTitle.GetLocationOnScreen(updatedSignInLocation);
                    LytMainPanel.GetLocationOnScreen(updatedMainPanelLocation);

                    _mainPanelHeight = updatedSignInLocation[1] - updatedMainPanelLocation[1]; // Main panel is anchored to logo, so any shrink changes main panel height
                    LytMainPanel.LayoutParameters.Height = ViewGroup.LayoutParams.WrapContent; // Ensures sign in view remains in view during shrink animation
                    // Starting the padding at the measured gap keeps the title where it was when
                    // the panel switches to wrap content.
                    LytMainPanel.SetPadding(0, _mainPanelHeight, 0, 0);

                    LblPrivacyKeyboardUp.Visibility = ViewStates.Visible;

                    panelAnimator = ValueAnimator.OfInt(_mainPanelHeight, 0); // Shrink panel to 0
                    LblBiometricAlternative.Visibility = ViewStates.Gone;
                    BtnBiometric.Visibility = ViewStates.Gone;
                    ImgBiometric.Visibility = ViewStates.Gone;
                }
                else
                {
                    // Keyboard hidden: logo and panel expand together, and the biometric controls
                    // are evaluated again.
                    logoAnimator = ValueAnimator.OfInt(0, _logoHeight); // Expand logo to full
                    LblPrivacyKeyboardUp.Visibility = ViewStates.Gone;
                    panelAnimator = ValueAnimator.OfInt(0, _mainPanelHeight); // Expand panel
                    panelAnimator.AnimationEnd += (a, v) =>
                    {
                        // Prevent animation setting explicit height which would potentially clash with relevant keyboard divergence
                        if (_shouldAlwaysWrapMainPanel)
                        {
                            LytMainPanel.LayoutParameters.Height = ViewGroup.LayoutParams.WrapContent;
                            return;
                        }

                        LytMainPanel.LayoutParameters.Height = ViewGroup.LayoutParams.MatchParent;
                        LytMainPanel.SetPadding(0, 0, 0, 0);
                    };

                    ConfigureBiometricDisplay();
                }

                // Each frame writes the animated value and requests layout, which fires the layout
                // listener again; _isAnimatingLogo makes those passes return early.
                logoAnimator.Update += delegate (object x, ValueAnimator.AnimatorUpdateEventArgs y)
                {
                    Logo.LayoutParameters.Height = (int)y.Animation.AnimatedValue;
                    Logo.RequestLayout();
                };

                panelAnimator.Update += delegate (object x, ValueAnimator.AnimatorUpdateEventArgs y)
                {
                    LytMainPanel.SetPadding(0, (int)y.Animation.AnimatedValue, 0, 0);
                    LytMainPanel.RequestLayout();
                };

                // When the keyboard is being shown, the panel animation starts here, chaining the
                // two 200 ms animations; otherwise both start together below.
                logoAnimator.AnimationEnd += delegate (object a, EventArgs v)
                {
                    _isAnimatingLogo = false;
                    if (!isKeyboardShown) { return; }

                    panelAnimator.SetDuration(200);
                    panelAnimator.Start();
                };

                logoAnimator.SetDuration(200);
                logoAnimator.Start();
                if (!isKeyboardShown)
                {
                    panelAnimator.SetDuration(200);
                    panelAnimator.Start();
                }
                _isAnimatingLogo = true;
            };

            // Sets the initial biometric controls once, apart from the layout listener.
            ConfigureBiometricDisplay();
        }

        /// <summary>
        /// Shows the biometric button, icon and alternative label only when
        /// EvaluateBiometricAvailability reports Enabled, and hides all three otherwise.
        /// </summary>
        private void ConfigureBiometricDisplay()
        {
            if (_biometricAuthenticator.EvaluateBiometricAvailability() == BiometricAuthenticator.BiometricType.Enabled)
            {
                BtnBiometric.Visibility = ViewStates.Visible;
                ImgBiometric.Visibility = ViewStates.Visible;
                LblBiometricAlternative.Visibility = ViewStates.Visible;

                BtnBiometric.Click += (sender, e) => PromptBiometricLogin();

                return;
            }

            BtnBiometric.Visibility = ViewStates.Gone;
            ImgBiometric.Visibility = ViewStates.Gone;
            LblBiometricAlternative.Visibility = ViewStates.Gone;
        }

        // The `_isPromptingBiometrics` flagging mechanism makes sure the prompt request has been resolved before we allow another authentication attempt.
        private void PromptBiometricLogin()
        {
            if (_isPromptingBiometrics)
            {
                return;
            }

            _isPromptingBiometrics = true;
            PlatformUi.HideKeyboard(this);
            // Four callbacks follow, and each clears _isPromptingBiometrics. Only the first logs
            // in: it loads the stored email and biometric password and authenticates with them, or
            // asks for typed credentials when either is missing. The second refreshes the
            // biometric controls.
            _biometricAuthenticator.AuthenticateWithBiometry(
                () =>
                {
                    TxtEmail.Text = UserProvider.GetLastEmail();
                    _password = UserProvider.GetPasswordForBiometrics();

                    if (string.IsNullOrEmpty(TxtEmail.Text) || string.IsNullOrEmpty(_password))
                    {
                        PlatformUi.ShowInformation(this, "Please log in using your credentials", "Unable to authenticate using biometrics");
                        _isPromptingBiometrics = false;
                        return;
                    }

                    // Not flagged as an auto-login attempt, unlike the stored-credential path in
                    // ValidateAndAttemptAutoLogin.
                    AuthenticateUser(string.Empty, false);
                    _isPromptingBiometrics = false;
                },
                () =>
                {
                    ConfigureBiometricDisplay();
                    _isPromptingBiometrics = false;
                },
                () =>
                {
                    _isPromptingBiometrics = false;
                },
                () =>
                {
                    _isPromptingBiometrics = false;
                },
                "Cancel");
        }

        /// <summary>
        /// Attached to the OTP field, so focusing it opens the soft keyboard.
        /// </summary>
        private void edtInput_FocusChanged(object sender, View.FocusChangeEventArgs e)
        {
            if (!e.HasFocus) { return; }

            ShowInputKeyboard();
        }

        /// <summary>
        /// Forces the keyboard open for the OTP field, both directly and through a toggle; the
        /// null-conditional calls do nothing if the service lookup yields null.
        /// </summary>
        private void ShowInputKeyboard()
        {
            var imm = (InputMethodManager)GetSystemService(InputMethodService);
            imm?.ShowSoftInput(_edtInput, ShowFlags.Forced);
            imm?.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.Implicit);
        }

        /// <summary>
        /// Hides the keyboard for the OTP field's window when that field exists, then through
        /// PlatformUi for the activity; AuthenticateUser calls this before each attempt.
        /// </summary>
        private void HideInputKeyboard()
        {
            var manager = (InputMethodManager)GetSystemService(InputMethodService);
            ((InputMethodManager)manager)?.HideSoftInputFromWindow(_edtInput?.WindowToken, HideSoftInputFlags.None);
            PlatformUi.HideKeyboard(this);
        }

        /// <summary>
        /// Pressing Done submits the pin only when the dialog's positive button is enabled, which
        /// edtInput_NumberChanged allows only for six characters. A whitespace-only entry is
        /// cleared first.
        /// </summary>
        private void edtInput_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            // event fires after the return/submit key on the input has been pressed
            if (e.ActionId == ImeAction.Done)
            {
                if (string.IsNullOrWhiteSpace(_edtInput.Text))
                {
                    _edtInput.Text = string.Empty;
                }
                PlatformUi.HideKeyboard(this);
                e.Handled = false;
                if (_otpDialogue.GetButton((int)DialogButtonType.Positive).Enabled)
                    AuthenticateUser(_edtInput.Text, false);
            }
        }

        private bool IsSoftKeyboardVisible(out int actualKeyboardHeight)
        {

            // When the app is launched, there will be no keyboard, hence the two values will be equal
            // Once a user taps an input, the keyboard shows, and the height difference between the two values will increase

            var r = new Rect();
            // Example: a root view 2000 px tall with a visible frame ending at 1200 gives a
            // keyboard height of 800, which exceeds 200, so the keyboard counts as shown.
            RootLayout.GetWindowVisibleDisplayFrame(r);
            actualKeyboardHeight = RootLayout.RootView.Height - r.Bottom;
            return actualKeyboardHeight > _keyboardHiddenThreshold;
        }

        /// <summary>
        /// Checks the pin as it is typed: spaces are removed, the rest must parse as a number under
        /// en-GB formatting, and the positive button is enabled only at exactly six characters.
        /// Example: "123 456" becomes "123456", parses and enables the button; "12a" shows Invalid
        /// OTP; an empty field clears the error and keeps the button disabled.
        /// </summary>
        private void edtInput_NumberChanged(object sender, EventArgs e)
        {
            var txtNumbers = _edtInput.Text.Replace(" ", string.Empty);
            if(!decimal.TryParse(txtNumbers, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-GB"), out decimal outValue) && txtNumbers.Length > 0)
            {
                _lytInputLayout.Error = "Invalid OTP";
            } else
            {
                _lytInputLayout.Error = string.Empty;
            }
            if(_otpDialogue != null)
            {
                _otpDialogue.GetButton((int)DialogButtonType.Positive).Enabled = txtNumbers.Length == 6;
            }
        }

        /// <summary>
        /// Used by the login button and by Enter in the password field; the keyboard is hidden even
        /// when validation fails.
        /// </summary>
        private void Login_Click(object sender, EventArgs e)
        {
            PlatformUi.HideKeyboard(this);
            
            if (!IsFormValid()) { return; }

            AuthenticateUser(string.Empty, false);
        }

        /// <summary>
        /// shows password input field in plain text
        /// </summary>
        private void ViewPasswordClick(object sender, EventArgs e)
        {
            // Compares the whole InputType with the visible-password variation; any other value
            // switches to visible. The drawable for the matching eye icon is looked up by name at
            // runtime.
            if (TxtPassword.InputType != Android.Text.InputTypes.TextVariationVisiblePassword)
            {
                TxtPassword.InputType = Android.Text.InputTypes.TextVariationVisiblePassword;
                BtnViewPassword.SetImageResource(Resources.GetIdentifier("drawable/ic_visibility_off_white_24dp", null, Application.PackageName));
            }
            else
            {
                TxtPassword.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;
                BtnViewPassword.SetImageResource(Resources.GetIdentifier("drawable/ic_visibility_white_24dp", null, Application.PackageName));
            }
        }

        /// <summary>
        /// Entry point for each login attempt: it passes internet availability, the device model,
        /// the email field, _password and the OTP to SharedUi.AuthenticateUser together with the
        /// seven result handlers below. Callers pass an empty OTP, except the OTP dialog paths.
        /// </summary>
        private void AuthenticateUser(string otp, bool isAutoLoginAttempt)
        {
            HideInputKeyboard();

            SharedUi.AuthenticateUser(this, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, Build.Model, TxtEmail.Text, _password, otp, isAutoLoginAttempt, AuthenticateUser_onError,
                                      AuthenticateUser_onOtpRequired, AuthenticateUser_onPasswordRequired, AuthenticateUser_onApiRequired, AuthenticateUser_onOrganisationRequired, AuthenticateUser_onLoadComplete,
                                      AuthenticateUser_onCancelled);
        }

        /// <summary>
        /// When the user is not authenticated or auto login is not allowed, it clears the stored
        /// password and passes the exception to LogExceptionAndSignOut through the dialog callback;
        /// other errors only show their message.
        /// </summary>
        private void AuthenticateUser_onError(Exception ex)
        {
            PlatformUi.HideLoader();

            if (ex is UserNotAuthenticatedException || !UserProvider.IsAutoLoginAllowed())
            {
                UserProvider.ClearLastPassword();
                PlatformUi.ShowInformation(this, ex.Message, "Authentication Error", () => LogExceptionAndSignOut(ex));

                return;
            }

            PlatformUi.ShowInformation(this, ex.Message, "Login Error");
        }

        /// <summary>
        /// With auto login allowed, it retries from stored credentials; otherwise it clears the
        /// stored password and signs out through the dialog callback with a re-authentication
        /// exception.
        /// </summary>
        private void AuthenticateUser_onPasswordRequired()
        {
            PlatformUi.HideLoader();

            if (UserProvider.IsAutoLoginAllowed()) { ValidateAndAttemptAutoLogin(); return; }

            UserProvider.ClearLastPassword();
            PlatformUi.ShowInformation(this, "Please enter your password to re-authenticate.", "Authentication Error", () => LogExceptionAndSignOut(new UserNotAuthenticatedException("Re-authentication required")));
        }

        /// <summary>
        /// Biometric setup for the current password runs first, and the OTP dialog is built in its
        /// continuation. The dialog's submit calls AuthenticateUser with the pin.
        /// </summary>
        private void AuthenticateUser_onOtpRequired(bool isReattempt, bool isAutoLoginAttempt)
        {
            PlatformUi.HideLoader();

            _biometricAuthenticator.SetupOrResetBiometrics(_password, () =>
            {
                PlatformUi.RequestOtp(this, isReattempt ? "Incorrect Pin Entered" : "Authentication Pin Required", "Please retrieve the pin from your authenticator app",
                                      isAutoLoginAttempt, AuthenticateUser, HideInputKeyboard, out var inputLayout, out var dialogBuilder);

                // Both out values must have the expected types; otherwise the attempt is logged
                // and the user signed out instead of a dialog being shown.
                if (!(dialogBuilder is AlertDialog.Builder builder && inputLayout is View view))
                {
                    LogExceptionAndSignOut(new Exception("Login: Failed to build OTP dialogue"));
                    return;
                }

                _lytInputLayout = view.FindViewById<TextInputLayout>(Resource.Id.lytTextOtp);
                _lytInputLayout.CounterMaxLength = 6;
                _lytInputLayout.CounterEnabled = true;
                _edtInput = view.FindViewById<EditText>(Resource.Id.edtTextOtp);
                // Requests a numeric keyboard, while edtInput_NumberChanged does the actual
                // checking.
                _edtInput.SetRawInputType(InputTypes.ClassNumber);
                _edtInput.FocusChange += edtInput_FocusChanged;
                _edtInput.RequestFocus();
                _edtInput.SetSingleLine(true);
                _edtInput.SetMaxLines(1);
                _edtInput.TextChanged += edtInput_NumberChanged;
                _edtInput.EditorAction += edtInput_EditorAction;
                // AlertDialog buttons exist only after Show, so the positive button is disabled
                // right after the dialog is shown and stays so until six characters are entered.
                _otpDialogue = builder.Show();
                _otpDialogue.GetButton((int)DialogButtonType.Positive).Enabled = false;
            });
        }

        /// <summary>
        /// All three success handlers follow the same pattern: set up or reset biometrics with
        /// _password, then open the next screen and finish this one.
        /// </summary>
        private void AuthenticateUser_onApiRequired()
        {
            PlatformUi.HideLoader();

            _biometricAuthenticator.SetupOrResetBiometrics(_password, () => { NavigateTo(typeof(ApiSelectorActivity), isFinishCurrent: false); Finish(); });
        }

        private void AuthenticateUser_onOrganisationRequired()
        {
            PlatformUi.HideLoader();

            _biometricAuthenticator.SetupOrResetBiometrics(_password, () => { NavigateTo(typeof(OrganisationsActivity), isFinishCurrent: false); Finish(); });
        }

        private void AuthenticateUser_onLoadComplete()
        {
            PlatformUi.HideLoader();

            _biometricAuthenticator.SetupOrResetBiometrics(_password, () => { NavigateTo(typeof(LandingPageActivity), isFinishCurrent: false); Finish(); });
        }

        /// <summary>
        /// Logs the cancellation and asks the user to try again; stored credentials are left
        /// unchanged.
        /// </summary>
        private void AuthenticateUser_onCancelled()
        {
            Logger.LogEvent("LoginAct: User authenticate cancelled");

            PlatformUi.HideLoader();

            PlatformUi.ShowInformation(this, "Please try login again", "Login Error");
        }

        /// <summary>
        /// Wraps the whole label text in one URLSpanNoUnderline whose URL is the text itself; its
        /// overridden OnClick runs OnLoginHelpClicked instead of opening a link. A transparent
        /// highlight avoids a colored block when the link is tapped.
        /// </summary>
        private void StyleLoginHelpLink(TextView textView)
        {
            var clickableString = new SpannableString(textView.Text);
            clickableString.SetSpan(new URLSpanNoUnderline(textView.Text, new Action(OnLoginHelpClicked)), 0, clickableString.Length(),
                                    SpanTypes.ExclusiveExclusive);

            textView.SetLinkTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.registration_gradientPink)));
            textView.SetText(clickableString, TextView.BufferType.Spannable);
            textView.SetHighlightColor(Color.Transparent);
        }

        /// <summary>
        /// Apps identified as MobileAppNames.Fip from the package name go to PasswordResetActivity
        /// and close the login screen; every other app only shows a help message.
        /// </summary>
        private void OnLoginHelpClicked()
        {
            if (Parser.GetAppNameFromPackage(BaseContext.PackageName) == MobileAppNames.Fip)
            {
                NavigateTo(typeof(PasswordResetActivity), isFinishCurrent: false);
                Finish();
                return;
            }

            PlatformUi.ShowInformation(this, "Please use your reseller-provided login details to sign in. If you do not yet have credentials or you have forgotten them, kindly contact your reseller.", "Login help");
        }

        /// <summary>
        /// Adds a Privacy Policy link that logs the view and opens the policy through PlatformUi,
        /// colored with the accent pink.
        /// </summary>
        private void StyleLoginPrivacyPolicyText(TextView textView)
        {
            textView.AddSingleLink("Privacy Policy", view =>
            {
                Logger.LogEvent("LoginAct: View privacy policy");

                PlatformUi.ShowPrivacyPolicy(this);
            });

            textView.SetLinkTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.registration_accentPink)));
        }

        /// <summary>Hyperlink span without an underline that invokes a callback when clicked</summary>
        private class URLSpanNoUnderline : URLSpan
        {
            private Action _onClicked;

            public URLSpanNoUnderline(string hyperlink, Action onClicked) : base(hyperlink)
            {
                _onClicked = onClicked;
            }

            /// <summary>
            /// Does not call the base OnClick, so the span's URL is never opened; a null callback
            /// does nothing.
            /// </summary>
            public override void OnClick(View widget) => _onClicked?.Invoke();

            public override void UpdateDrawState(TextPaint ds)
            {
                base.UpdateDrawState(ds);
                // Keeps the base link coloring but removes the underline.
                ds.UnderlineText = false;
            }
        }
    }
}
