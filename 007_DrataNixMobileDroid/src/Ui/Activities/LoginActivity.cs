/*
 * Runs the login screen. After the layout is set, SetupUi wires the privacy link, Enter-key
 * handling, the initial API and email, and a layout listener that moves the logo up while the soft
 * keyboard is open. A login tap or Enter in the password field hides the keyboard, checks that
 * both fields are filled and passes the credentials, connectivity and device model to
 * SharedUi.AuthenticateUser. Four result callbacks either navigate to the API selector,
 * organisation list or landing page and close this screen, or show a retry message; a fifth only
 * logs the error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.Content;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Infrastructure;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Droid.Ui.Extensions;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Microsoft.AppCenter.Analytics;
using Object = Java.Lang.Object;
using Settings = Android.Provider.Settings;
using View = Android.Views.View;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme", WindowSoftInputMode = SoftInput.AdjustResize)]
    public class LoginActivity : BaseActivity
    {
        /// <summary>
        /// View fields are looked up on first use and cached, so they are only usable after
        /// SetContentView has run in OnCreate.
        /// </summary>
        private TextView _btnLogin;
        private TextView BtnLogin => _btnLogin ?? (_btnLogin = FindViewById<TextView>(Resource.Id.btnLogin));
        private TextView _txtEmail;
        private TextView TxtEmail => _txtEmail ?? (_txtEmail = FindViewById<TextView>(Resource.Id.txtEmail));
        private TextView _txtPassword;
        private TextView TxtPassword => _txtPassword ?? (_txtPassword = FindViewById<TextView>(Resource.Id.txtPassword));
        /// <summary>
        /// Starting at DateTime.MinValue makes the first Enter in the password field always pass
        /// the 200 ms duplicate check.
        /// </summary>
        private DateTime _enterLastPressed = DateTime.MinValue;
        /// <summary>
        /// Zero means "not captured yet"; both values are filled on the first layout pass that
        /// gives a nonzero result, and are then kept.
        /// </summary>
        private int _initialLogoPaddingBottom;
        private int _initialLogoBottom;
        private RelativeLayout _rootLayout;
        private RelativeLayout RootLayout => _rootLayout ?? (_rootLayout = FindViewById<RelativeLayout>(Resource.Id.rootLayout));
        private TextView _lblPrivacy;
        private TextView LblPrivacy => _lblPrivacy ?? (_lblPrivacy = FindViewById<TextView>(Resource.Id.lblPrivacy));
        private ImageView _logo;
        private ImageView Logo => _logo ?? (_logo = FindViewById<ImageView>(Resource.Id.logoImage));
        /// <summary>
        /// APIs returned by SharedUi.GetLatestApiList; a pending notification can select one of
        /// them as the current API.
        /// </summary>
        private IList<ApiDetail> _usedApiList;
        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            base.OnCreate(bundle);

            // Must come before SetupUi, because every cached view property calls FindViewById on
            // this layout.
            SetContentView(Resource.Layout.fulcrum_activity_login);

            SetupUi();
        }

        /// <summary>
        /// Shows at most one error at a time: the password is checked only when the email is
        /// non-empty. Whitespace-only input counts as filled.
        /// </summary>
        bool IsFormValid()
        {
            var isValid = true;
            if (string.IsNullOrEmpty(TxtEmail.Text))
            {
                TxtEmail.Error = "Email is required";
                isValid = false;
            }
            else if (string.IsNullOrEmpty(TxtPassword.Text))
            {
                TxtPassword.Error = "Password is required";
                isValid = false;
            }

            return isValid;
        }

        void SetupUi()
        {
            LblPrivacy.AddSingleLink("Privacy Policy", view =>
            {
                Analytics.TrackEvent("View privacy policy");
                PlatformUi.ShowPrivacyPolicy(this);
            });

            LblPrivacy.SetLinkTextColor(new Color(ContextCompat.GetColor(this, Resource.Color.colorPrimary)));

            BtnLogin.Click += Login_Click;

            TxtEmail.KeyPress += (sender, e) =>
            {
                // Other keys stay unhandled so normal typing reaches the field.
                e.Handled = false;

                if (e.KeyCode == Keycode.Enter)
                {
                    e.Handled = true;
                    TxtPassword.RequestFocus();
                }
            };

            // ReSharper disable once PossibleNullReferenceException
            TxtPassword.KeyPress += (sender, e) =>
            {
                e.Handled = false;

                if (e.KeyCode == Keycode.Enter)
                {
                    e.Handled = true;

                    if ((DateTime.UtcNow - _enterLastPressed).TotalMilliseconds > 200) // for some unknown reason passord kepypress event is fired twice, so just some delay to prevent duplicate call
                    {
                        Login_Click(sender, EventArgs.Empty);
                    }

                    // The time is updated on every Enter. For events at 0 ms and 150 ms, only the
                    // first starts a login; a third at 400 ms would start another.
                    _enterLastPressed = DateTime.UtcNow;
                }
            };

            _usedApiList = SharedUi.GetLatestApiList();

            // API selection is only considered when more than one API has been used.
            if (_usedApiList != null && _usedApiList.Count > 1)
            {
                var curApi = SharedUi.Api;
                int apiPosition = 0;
                if (curApi?.Code != null)
                {
                    for (int i = 0; i < _usedApiList.Count; i++)
                    {
                        if (string.Equals(_usedApiList[i].Code, curApi.Code, StringComparison.CurrentCultureIgnoreCase))
                        {
                            apiPosition = i;
                            break;
                        }
                    }
                }

                // If a pending notification's server code matches a known API code, ignoring case,
                // that API becomes the current one before login.
                var pendingNotification = NotificationManager.GetAnyPendingNotification();
                if (pendingNotification != null)
                {
                    var pendingApi = _usedApiList.FirstOrDefault(api => api.Code.Equals(pendingNotification.Value.Value.ServerCode, StringComparison.CurrentCultureIgnoreCase));
                    if (pendingApi != null)
                        SharedUi.Api = pendingApi;
                }
            }

            // Prefills the last used email, and then puts focus on the password so the user can
            // type it straight away.
            TxtEmail.Text = UserProvider.GetLastEmail();

            if (!string.IsNullOrEmpty(TxtEmail.Text))
            {
                TxtPassword.RequestFocus();
            }

            TxtPassword.SetTypeface(Typeface.Default, TypefaceStyle.Normal);

            RootLayout.ViewTreeObserver.GlobalLayout += (sender, e) =>
            {
                // A real padding of 0 is read again on each layout, which still gives 0.
                if (_initialLogoPaddingBottom == 0)
                {
                    _initialLogoPaddingBottom = Logo.PaddingBottom;
                }

                if (_initialLogoBottom == 0)
                {
                    // Logo's resting bottom, taken as half the root height minus half the logo
                    // height; for a 1920 px root and a 400 px logo this is 760.
                    _initialLogoBottom = (RootLayout.RootView.Height / 2) - (Logo.Height / 2);
                }

                // With no keyboard, the original bottom padding is restored.
                if (!IsSoftKeyboardVisible(out var keyboardHeight) || keyboardHeight == 0)
                {
                    Logo.SetPadding(Logo.PaddingLeft, Logo.PaddingTop, Logo.PaddingRight, _initialLogoPaddingBottom);
                    return;
                }
                
                else
                {
                    
                    // paddingBottom always works out to keyboardHeight, e.g. 760 - 800 = -40, then
                    // 760 - (-40) = 800, so with a positive keyboard height the branch below is
                    // always taken.
                    int limitBottomY = _initialLogoBottom - keyboardHeight;
                    int paddingBottom = _initialLogoBottom - limitBottomY;

                    if (paddingBottom > 0)
                    {
                        // Some partners reduce the shift by a fixed amount plus the initial
                        // padding. For partner 3, a keyboard of 800 and an initial padding of 20,
                        // this gives 800 - 170 = 630, and the final padding is 650. Other partners
                        // get the initial padding plus the full keyboard height.
                        switch (ConfigurationClient.PartnerId)
                        {
                            case 3:
                                paddingBottom -= 150 + _initialLogoPaddingBottom;
                                break;
                            
                            case 44:
                                paddingBottom -= 40 + _initialLogoPaddingBottom;
                                break;

                            case 27:
                            case 155:
                                paddingBottom -= 120 + _initialLogoPaddingBottom;
                                break;
                        }

                        Logo.SetPadding(Logo.PaddingLeft, Logo.PaddingTop, Logo.PaddingRight, (_initialLogoPaddingBottom + paddingBottom));
                        return;
                    }
                }
            };
        }

        /// <summary>
        /// Keyboard height is the root view height minus the bottom of the visible window frame,
        /// e.g. 1920 - 1120 = 800; any positive value counts as visible.
        /// </summary>
        bool IsSoftKeyboardVisible(out int actualKeyboardHeight)
        {
            var visibleRoot = new Rect();
            RootLayout.GetWindowVisibleDisplayFrame(visibleRoot);
            actualKeyboardHeight = RootLayout.RootView.Height - visibleRoot.Bottom;
            return actualKeyboardHeight > 0;
        }

        void HideKeyboard()
        {
            // The window token comes from the focused view, so nothing is hidden when no view has
            // focus.
            if (CurrentFocus == null)
                return;

            var inputMethodManager = (InputMethodManager)GetSystemService(InputMethodService);
            inputMethodManager.HideSoftInputFromWindow(CurrentFocus.WindowToken, HideSoftInputFlags.None);
        }
        
        /// <summary>
        /// The keyboard is hidden even when validation fails. AuthenticateUser is started only for
        /// a valid form.
        /// </summary>
        void Login_Click(object sender, EventArgs e)
        {
            HideKeyboard();

            if (IsFormValid())
            {
                // Counts as online only when full internet access is reported; constrained or
                // local-only access is passed as offline.
                bool isOnline = (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet);
                SharedUi.AuthenticateUser(this, isOnline, Build.Model, TxtEmail.Text, TxtPassword.Text, LoginError, AuthenticateUser_onApiRequired, AuthenticateUser_onOrganisationRequired, AuthenticateUser_onLoadComplete, AuthenticateUser_onCancelled);
            }
        }

        /// <summary>
        /// Only writes the message to the console; the user sees nothing from this callback.
        /// </summary>
        private static void LoginError(Exception ex)
        {
            Console.WriteLine("There has been an exception: " + ex.Message);
        }

        /// <summary>
        /// Each navigation callback hides the loader, opens the next screen with the enter
        /// animation, and finishes this activity so it is removed from the back stack.
        /// </summary>
        private void AuthenticateUser_onApiRequired()
        {
            PlatformUi.HideLoader();

            NavigateTo(typeof(ApiSelectorActivity), null, Resource.Animation.enter, Resource.Animation.none);
            Finish();
        }

        private void AuthenticateUser_onOrganisationRequired()
        {
            PlatformUi.HideLoader();

            NavigateTo(typeof(OrganisationsActivity), null, Resource.Animation.enter, Resource.Animation.none);
            Finish();
        }

        private void AuthenticateUser_onLoadComplete()
        {
            PlatformUi.HideLoader();

            NavigateTo(typeof(LandingPageActivity), null, Resource.Animation.enter, Resource.Animation.none);
            Finish();
        }

        /// <summary>
        /// Stays on the login screen and records the cancellation, so the user can correct the
        /// fields and try again.
        /// </summary>
        private void AuthenticateUser_onCancelled()
        {
            Analytics.TrackEvent("User authenticate cancelled");
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(this, "Please try login again", "Login Error");
        }
    }
}
