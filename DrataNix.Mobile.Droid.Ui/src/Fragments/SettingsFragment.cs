/*
 * Builds and drives an Android settings screen that reads stored map, refresh-period,
 * notification, checklist and biometric preferences into switches and sliders, and writes each
 * change straight back through the setting, user and shared-UI providers. OnCreateView finds the
 * views, SetupUi fills them and attaches handlers, and then, when online, the server's enabled
 * notification types are fetched and reconciled with the switches. Slider changes arrive through
 * OnValueChange, which routes to one update method per slider that refreshes its label and
 * persists the value. Button handlers start asynchronous chains (troubleshooting registration,
 * organisation sync, checklist upload and clearing) whose callbacks hide the loader and report the
 * outcome in dialogs or toasts.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.Button;
using Google.Android.Material.Slider;
using Plugin.CurrentActivity;
using System;
using System.Globalization;
using System.Linq;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// Implements IBaseOnChangeListener so that it can be registered on the material sliders and
    /// receive their value changes in OnValueChange.
    /// </summary>
    public class SettingsFragment : Fragment,
        IBaseOnChangeListener
    {
        private RelativeLayout _lytChecklistSync;
        private RelativeLayout _lytTripsHistoryPeriod;
        private RelativeLayout _lytHeaderLogin;
        private RelativeLayout _lytBiometricsEnabled;
        private MaterialButton _btnTroubleshoot;
        private MaterialButton _btnOrganisationSync;
        private MaterialButton _btnChecklistSync;
        private TextView _txtChecklists;
        private TextView _txtSelectedAssetRefreshValue;
        private TextView _txtSurroundingAssetsRefreshValue;
        private TextView _txtTripsHistoryPeriod;
        private Switch _swtEnabledStatus;
        private Switch _swtEndOfTripEnableStatus;
        private Switch _swtEnabledSatelliteView;
        private Switch _swtNewMapsRenderer;
        private Switch _swtEnablePanToAssetPosition;
        private Switch _swtEnableLiveViewAssetCodeLabels;
        private Switch _swtEnableMapOverlays;
        private Switch _swtBiometrics;
        private Slider _sldrSelectedAssetRefreshPeriod;
        private Slider _sldrSurroundingAssetsRefreshPeriod;
        private Slider _sldrTripsHistoryPeriod;
        /// <summary>
        /// Local copies of the two notification switches; together they make up the whole set sent
        /// by UpdateUserSettings, so they must stay in step with the switch states.
        /// </summary>
        private bool _isNotificationsEnabled;
        private bool _isEndOfTripNotificationsEnabled;
        /// <summary>
        /// Flags for switches the code is about to set programmatically; the matching CheckedChange
        /// handler consumes the flag instead of treating the change as a user toggle.
        /// </summary>
        private PushNotificationTypes _pendingUpdates;
        /// <summary>
        /// Number format for the surrounding-assets label: one decimal digit, with the separator
        /// taken from the authenticated user when the constructor runs.
        /// </summary>
        private NumberFormatInfo _sliderLabelNumberFormat;
        private View _vLoginDivider;
        /// <summary>
        /// Host activity; SetupUi may replace it with the attached activity, and it is later cast
        /// to LandingPageActivity, so the host must be of that type.
        /// </summary>
        protected BaseActivity ParentContext { get; set; }
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;
        private IChecklistProvider _checklistProvider;
        private ISettingProvider _settingProvider;
        private ILogger _logger;
        private BiometricAuthenticator _biometricAuthenticator;

        #region Interface resolution

        /// <summary>
        /// Each provider below is resolved from the Unity container on first access and cached in
        /// its backing field, so the field stays null until the property has been read once.
        /// </summary>
        public ISharedUi SharedUi =>
            _sharedUi ??
            (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());

        public IPlatformUi PlatformUi =>
            _platformUi ??
            (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public IUserProvider UserProvider =>
            _userProvider ??
            (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        public IOrganisationProvider OrganisationProvider =>
            _organisationProvider ??
            (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());

        public IChecklistProvider ChecklistProvider =>
            _checklistProvider ??
            (_checklistProvider = Infrastructure.Unity.Container.Resolve<IChecklistProvider>());

        public ISettingProvider SettingProvider =>
            _settingProvider ??
            (_settingProvider = Infrastructure.Unity.Container.Resolve<ISettingProvider>());

        public ILogger Logger =>
            _logger ??
            (_logger = Infrastructure.Unity.Container.Resolve<ILogger>());

        #endregion

        /// <summary>
        /// Chains to the parameterless constructor so the retained-instance setting also applies to
        /// instances created with a host.
        /// </summary>
        public SettingsFragment(BaseActivity parentContext)
            : this()
        {
            ParentContext = parentContext;
            // A CultureInfo built with the constructor is writable, so its NumberFormat can be
            // changed below; passing false ignores user overrides of the en-US defaults.
            _sliderLabelNumberFormat = new CultureInfo("en-US", false).NumberFormat;
            _sliderLabelNumberFormat.NumberDecimalDigits = 1;
            _biometricAuthenticator = new BiometricAuthenticator(parentContext);
            // Reading UserProvider first resolves and caches _userProvider, which is why the
            // backing field can be used directly after the check. Example: a user separator of ","
            // turns 1.5 into "1,5".
            _sliderLabelNumberFormat.NumberDecimalSeparator = UserProvider.IsAuthenticated() ? _userProvider.GetAuthenticatedUser().DecimalSeparator : ".";
        }

        /// <summary>
        /// Public parameterless constructor that Android can use when it recreates the fragment.
        /// </summary>
        public SettingsFragment()
        {
            // Keeps this instance, and with it the notification fields and providers, across
            // configuration changes.
            RetainInstance = true;
        }

        /// <summary>
        /// Inflates the settings layout, binds every view to its field, then runs SetupUi before
        /// any network request, so the switches already have their handlers when server results
        /// arrive.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.FragmentSettings, container, false);
            _lytChecklistSync = view.FindViewById<RelativeLayout>(Resource.Id.lytChecklistSync);
            _lytTripsHistoryPeriod = view.FindViewById<RelativeLayout>(Resource.Id.lytTripsHistoryPeriod);
            _lytHeaderLogin = view.FindViewById<RelativeLayout>(Resource.Id.lytHeaderLogin);
            _lytBiometricsEnabled = view.FindViewById<RelativeLayout>(Resource.Id.lytBiometricsEnabled);
            _btnTroubleshoot = view.FindViewById<MaterialButton>(Resource.Id.btnTroubleshoot);
            _btnOrganisationSync = view.FindViewById<MaterialButton>(Resource.Id.btnOrganisationSync);
            _btnChecklistSync = view.FindViewById<MaterialButton>(Resource.Id.btnChecklistSync);
            _txtChecklists = view.FindViewById<TextView>(Resource.Id.txtChecklists);
            _swtEnabledStatus = view.FindViewById<Switch>(Resource.Id.swtEnabledStatus);
            _swtEndOfTripEnableStatus = view.FindViewById<Switch>(Resource.Id.swtEndOfTripEnableStatus);
            _swtEnabledSatelliteView = view.FindViewById<Switch>(Resource.Id.swtEnableSatelliteView);
            _swtNewMapsRenderer = view.FindViewById<Switch>(Resource.Id.swtNewMapsRenderer);
            _swtEnablePanToAssetPosition = view.FindViewById<Switch>(Resource.Id.swtEnablePanToAssetPosition);
            _swtEnableLiveViewAssetCodeLabels = view.FindViewById<Switch>(Resource.Id.swtEnableLiveViewAssetCodeLabels);
            _swtEnableMapOverlays = view.FindViewById<Switch>(Resource.Id.swtEnableMapOverlays);
            _swtBiometrics = view.FindViewById<Switch>(Resource.Id.swtBiometrics);
            _sldrSelectedAssetRefreshPeriod = view.FindViewById<Slider>(Resource.Id.sldrSelectedAssetRefreshPeriod);
            _sldrSurroundingAssetsRefreshPeriod = view.FindViewById<Slider>(Resource.Id.sldrSurroundingAssetsRefreshPeriod);
            _sldrTripsHistoryPeriod = view.FindViewById<Slider>(Resource.Id.sldrTripsHistoryPeriod);
            _txtSelectedAssetRefreshValue = view.FindViewById<TextView>(Resource.Id.txtSelectedAssetRefreshValue);
            _txtSurroundingAssetsRefreshValue = view.FindViewById<TextView>(Resource.Id.txtSurroundingAssetsRefreshValue);
            _txtTripsHistoryPeriod = view.FindViewById<TextView>(Resource.Id.txtTripsHistoryPeriod);
            _vLoginDivider = view.FindViewById<View>(Resource.Id.vLoginDivider);
            SetupUi();

            // Connectivity is read once here; the platform UI is told the current state before the
            // notification request decides whether to go online.
            var isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;
            PlatformUi.DidConnectivityChange(ParentContext, isOnline);

            // Offline, no request is made and the notification switches keep whatever the fields
            // held, false on a fresh instance.
            if (isOnline)
            {
                SharedUi.GetEnabledNotificationTypes(
                    ParentContext,
                    true,
                    PhoneManager.GetDeviceId(),
                    Parser.GetAppNameFromPackage(ParentContext.PackageName),
                    GetEnabledNotificationTypes_onError,
                    GetEnabledNotificationTypes_onLoaded);
            }

            return view;
        }

        /// <summary>
        /// Fills every control from stored settings and permissions, attaches the change and click
        /// handlers, hides sections the user cannot use, and disables network-dependent controls
        /// when offline.
        /// </summary>
        private void SetupUi()
        {
            // Prefers the attached activity; falls back to the current activity only when no host
            // is attached and none was supplied.
            if (Activity != null || ParentContext == null)
            {
                ParentContext = (BaseActivity)(Activity ?? CrossCurrentActivity.Current.Activity);
            }

            // Creates the authenticator only if the constructor did not, which happens when
            // Android used the parameterless constructor.
            _biometricAuthenticator = _biometricAuthenticator ?? new BiometricAuthenticator(ParentContext);

            ((LandingPageActivity)ParentContext).ToolbarTitle = "Settings";
            ((LandingPageActivity)ParentContext).ToolbarCount = null;

            // Each initial Checked value is assigned before its handler is attached, so filling
            // the control does not fire the handler or send an update.
            _swtEnabledStatus.Checked = _isNotificationsEnabled;
            _swtEnabledStatus.CheckedChange +=
                (o, args) =>
                    swtEnabledStatus_OnCheckedChange();

            _swtEndOfTripEnableStatus.Checked = _isEndOfTripNotificationsEnabled;
            _swtEndOfTripEnableStatus.CheckedChange +=
                (o, args) =>
                    swtEndOfTripEnableStatus_OnCheckedChange();

            // Map, label and slider settings are read only for an authenticated user; otherwise
            // those controls keep their layout defaults but still get handlers further down.
            if (UserProvider.IsAuthenticated())
            {
                _swtEnabledSatelliteView.Checked = SettingProvider.GetDefaultMapType() == MapTypes.Satellite;
                _swtEnablePanToAssetPosition.Checked = SettingProvider.GetDefaultPanToAssetPosition();
                _swtEnableLiveViewAssetCodeLabels.Checked = SettingProvider.GetDefaultLiveViewLabelType() == LiveViewLabelTypes.AssetCode;
                _swtNewMapsRenderer.Checked = SettingProvider.GetDefaultMapRendererType() == MapRendererTypes.Latest;
                _swtEnableMapOverlays.Checked = SettingProvider.GetMapOverlaysEnabled();

                // Slider values are in the units stored by the setting provider: seconds for both
                // refresh periods and days for the trip history.
                _sldrSelectedAssetRefreshPeriod.Value = SettingProvider.GetDefaultSelectedAssetRefreshPeriod();
                _sldrSurroundingAssetsRefreshPeriod.Value = SettingProvider.GetDefaultSurroundingAssetsRefreshPeriod();
                _sldrTripsHistoryPeriod.Value = SettingProvider.GetDefaultTripHistoryPeriod();

                // These calls draw the labels and also write the values just read back to the
                // setting provider.
                UpdateSelectedAssetRefreshSlider();
                UpdateSurroundingAssetsRefreshSlider();
                UpdateTripsHistoryPeriodSlider();

                // Looks up the Java addOnChangeListener method on BaseSlider by name and invokes
                // it on each slider with this fragment as listener; if the lookup finds nothing,
                // the null-conditional calls leave the sliders without a listener.
                var classOfBaseSlider = Java.Lang.Class.ForName("com.google.android.material.slider.BaseSlider");
                var methods = classOfBaseSlider.GetDeclaredMethods();
                var addOnChangeListenerMethod = methods.FirstOrDefault(x => x.Name == "addOnChangeListener");

                addOnChangeListenerMethod?.Invoke(_sldrSelectedAssetRefreshPeriod, this);
                addOnChangeListenerMethod?.Invoke(_sldrSurroundingAssetsRefreshPeriod, this);
                addOnChangeListenerMethod?.Invoke(_sldrTripsHistoryPeriod, this);
            }

            // The satellite handler ignores the new checked state and flips the stored map type
            // instead.
            _swtEnabledSatelliteView.CheckedChange +=
                (o, args) =>
                    swtEnableSatelliteView_OnCheckedChange();

            _swtNewMapsRenderer.CheckedChange += swtNewMapsRenderer_OnCheckedChange;
            _swtEnableMapOverlays.CheckedChange += swtEnableMapOverlays_OnCheckedChange;
            _swtEnablePanToAssetPosition.CheckedChange += swtEnablePanToAssetPosition_OnCheckedChange;
            _swtEnableLiveViewAssetCodeLabels.CheckedChange += swtEnableLiveViewAssetCodeLabels_OnCheckedChange;

            _btnTroubleshoot.Click +=
                (o, args) =>
                    btnTroubleshoot_OnClick();

            _btnOrganisationSync.Click +=
                (o, args) =>
                    btnOrganisationSync_OnClick();

            _btnChecklistSync.Click +=
                (o, args) =>
                    btnChecklistSync_onClick();

            // The checklist section is shown, and its pending count loaded, only for users who can
            // complete checklists.
            if (!UserProvider.CanCompleteChecklists())
            {
                _lytChecklistSync.Visibility = ViewStates.Gone;
            }
            else
            {
                LoadPendingChecklistCount();
            }

            // The trip history slider is hidden only when the user can access neither asset trips
            // nor driver trips.
            if (!UserProvider.CanAccessAssetTrips() && !UserProvider.CanAccessDriverTrips())
            {
                _lytTripsHistoryPeriod.Visibility = ViewStates.Gone;
            }

            // Offline, every control that triggers a network call is disabled; the map overlay
            // switch is included in this set.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                _swtEnabledStatus.Enabled = false;
                _swtEndOfTripEnableStatus.Enabled = false;
                _btnTroubleshoot.Enabled = false;
                _btnOrganisationSync.Enabled = false;
                _btnChecklistSync.Enabled = false;
                _swtEnableMapOverlays.Enabled = false;
            }

            // The availability check decides the login section: hidden entirely when biometrics
            // are not supported, otherwise the switch reflects whether biometric login is
            // currently enabled.
            var biometricAvailability = _biometricAuthenticator.EvaluateBiometricAvailability();
            switch (biometricAvailability)
            {
                case BiometricAuthenticator.BiometricType.NotSupported:
                    _lytHeaderLogin.Visibility = ViewStates.Gone;
                    _lytBiometricsEnabled.Visibility = ViewStates.Gone;
                    _vLoginDivider.Visibility = ViewStates.Gone;
                    break;
                // As with the other switches, the handler is attached after the initial state is
                // set, so the start-up value is not treated as a user change.
                case BiometricAuthenticator.BiometricType.Enabled:
                    _swtBiometrics.Checked = true;
                    _swtBiometrics.CheckedChange += swtBiometrics_OnCheckedChange;
                    break;
                default:
                    _swtBiometrics.Checked = false;
                    _swtBiometrics.CheckedChange += swtBiometrics_OnCheckedChange;
                    break;
            }
        }

        /// <summary>
        /// Compares the new switch state with the current biometric availability. Turning it off
        /// while enabled asks for confirmation; turning it on while not enabled runs biometric
        /// authentication; the other combinations do nothing.
        /// </summary>
        private void swtBiometrics_OnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs args)
        {
            var currentBiometricAvailability = _biometricAuthenticator.EvaluateBiometricAvailability();
            // Confirming clears the stored biometric password; declining re-checks the switch,
            // which re-enters this handler and returns through the next branch because
            // availability is still enabled.
            if (currentBiometricAvailability == BiometricAuthenticator.BiometricType.Enabled && !_swtBiometrics.Checked)
            {
                PlatformUi.ShowConfirmation(
                    ParentContext,
                    "You will have to authenticate using your biometrics to reactivate biometric login.",
                    "Are you sure you would like to deactivate biometric login?",
                    () => UserProvider.SetPasswordForBiometrics(string.Empty),
                    () => _swtBiometrics.Checked = true);
            }
            else if (currentBiometricAvailability == BiometricAuthenticator.BiometricType.Enabled)
            {
                return;
            }
            else
            {
                // Success stores the last password for biometric login and marks the device as
                // prompted; failure, error and cancellation all go to the same reset method.
                if (_swtBiometrics.Checked)
                {
                    _biometricAuthenticator.AuthenticateWithBiometry(() =>
                        {
                            UserProvider.SetPasswordForBiometrics(UserProvider.GetLastPassword());
                            UserProvider.SetDeviceHasBeenPromptedForBiometrics();
                        },
                        swtBiometrics_OnCheckedChange_onFailed,
                        swtBiometrics_OnCheckedChange_onFailed,
                        swtBiometrics_OnCheckedChange_onFailed);
                }
            }
        }

        /// <summary>
        /// Unchecking the switch here re-enters the change handler, which does nothing because
        /// availability is not enabled and the switch is off; the stored password is then cleared.
        /// </summary>
        private void swtBiometrics_OnCheckedChange_onFailed()
        {
            _swtBiometrics.Checked = false;
            UserProvider.SetPasswordForBiometrics(string.Empty);
        }

        /// <summary>
        /// Maps checked to the latest renderer and unchecked to the legacy one, persisting only for
        /// an authenticated user.
        /// </summary>
        private void swtNewMapsRenderer_OnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (UserProvider.IsAuthenticated())
            {
                SettingProvider.SetDefaultMapRendererType(e.IsChecked ? MapRendererTypes.Latest : MapRendererTypes.Legacy);
            }
        }

        private void swtEnablePanToAssetPosition_OnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (UserProvider.IsAuthenticated())
            {
                SettingProvider.SetDefaultPanToAssetPosition(e.IsChecked);
            }
        }

        private void swtEnableLiveViewAssetCodeLabels_OnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (UserProvider.IsAuthenticated())
            {
                SettingProvider.SetDefaultLiveViewLabelType(e.IsChecked ? LiveViewLabelTypes.AssetCode : LiveViewLabelTypes.AssetName);
            }
        }

        /// <summary>
        /// Reads the cached provider fields directly, relying on them having been resolved by
        /// earlier property access.
        /// </summary>
        private void swtEnableMapOverlays_OnCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (_userProvider.IsAuthenticated())
            {
                _settingProvider.SetMapOverlaysEnabled(e.IsChecked);
            }
        }

        /// <summary>
        /// Shows the selected-asset refresh period in whole seconds and persists it as an int; for
        /// example 10 shows "10 sec" and stores 10.
        /// </summary>
        private void UpdateSelectedAssetRefreshSlider()
        {
            float selectedAssetRefreshValue = (float)_sldrSelectedAssetRefreshPeriod.Value;

            Activity.RunOnUiThread(() => _txtSelectedAssetRefreshValue.Text = $"{selectedAssetRefreshValue.ToString()} sec");

            SettingProvider.SetDefaultSelectedAssetRefreshPeriod((int)selectedAssetRefreshValue);
        }

        private void UpdateSurroundingAssetsRefreshSlider()
        {
            // The slider holds seconds and the label shows minutes; for example 90 becomes 1.5
            // and, with the one-digit format, "1.5 min", while 90 seconds is what gets stored.
            float surroundingAssetsRefreshValue = (float)_sldrSurroundingAssetsRefreshPeriod.Value / 60;

            // Label updates are posted to the UI thread through the attached activity, so these
            // methods need the fragment attached.
            Activity.RunOnUiThread(() => _txtSurroundingAssetsRefreshValue.Text = surroundingAssetsRefreshValue.ToString("N", _sliderLabelNumberFormat) + " min");

            SettingProvider.SetDefaultSurroundingAssetsRefreshPeriod((int)_sldrSurroundingAssetsRefreshPeriod.Value);
        }

        private void UpdateTripsHistoryPeriodSlider()
        {
            float tripsHistoryPeriodValue = (float)_sldrTripsHistoryPeriod.Value;

            // Values above 1 use "days" and anything else "day"; for example 1 gives "1 day" and 7
            // gives "7 days", with 7 stored.
            Activity.RunOnUiThread(() => _txtTripsHistoryPeriod.Text = $"{tripsHistoryPeriodValue.ToString()} {(tripsHistoryPeriodValue > 1 ? "days" : "day")}");

            SettingProvider.SetDefaultTripHistoryPeriod((int)tripsHistoryPeriodValue);
        }

        /// <summary>
        /// Identifies the slider by view Id and runs its update method, so every change, whether
        /// from the user or not, is persisted immediately; the passed value is ignored and re-read
        /// from the slider.
        /// </summary>
        public void OnValueChange(Java.Lang.Object slider, float value, bool fromUser)
        {
            if (slider is Slider mSlider)
            {
                if (mSlider.Id == _sldrSelectedAssetRefreshPeriod.Id)
                {
                    UpdateSelectedAssetRefreshSlider();
                }
                else if (mSlider.Id == _sldrSurroundingAssetsRefreshPeriod.Id)
                {
                    UpdateSurroundingAssetsRefreshSlider();
                }
                else if (mSlider.Id == _sldrTripsHistoryPeriod.Id)
                {
                    UpdateTripsHistoryPeriodSlider();
                }
            }
        }

        /// <summary>
        /// Counts stored submission requests whose finish time is not the default DateTime, meaning
        /// finished but not yet uploaded, and shows that count.
        /// </summary>
        private void LoadPendingChecklistCount()
        {
            DateTime defaultDateTime = default(DateTime);

            int count;
            try
            {
                count = ChecklistProvider
                    .LoadSubmissionRequests()
                    .Count(c => c.FinishedDateTimeUtc != defaultDateTime);
            }
            catch (UserNotAuthenticatedException ex)
            {
                // On an authentication failure the label is left unchanged and the unauthorized
                // handling runs once the information dialog is dismissed.
                PlatformUi.ShowInformation(
                    this,
                    "You are not authenticated. Please login.",
                    "Error While Loading Checklists",
                    () => ParentContext.HandleUnauthorizedException(ex));
                return;
            }

            _txtChecklists.Text = $"Pending checklists: {count}";
        }

        /// <summary>
        /// If the flag is set, the change came from server reconciliation, so the flag is cleared
        /// and nothing is sent; otherwise the local state is flipped and the full notification set
        /// is sent.
        /// </summary>
        private void swtEnabledStatus_OnCheckedChange()
        {
            if (_pendingUpdates.HasFlag(PushNotificationTypes.AssetAlert))
            {
                _pendingUpdates &= ~PushNotificationTypes.AssetAlert;
            }
            else
            {
                _isNotificationsEnabled = !_isNotificationsEnabled;
                UpdateUserSettings();
            }
        }

        /// <summary>
        /// Same consume-or-send rule as the asset alert switch, using the end-of-trip flag.
        /// </summary>
        private void swtEndOfTripEnableStatus_OnCheckedChange()
        {
            if (_pendingUpdates.HasFlag(PushNotificationTypes.EndOfTrip))
            {
                _pendingUpdates &= ~PushNotificationTypes.EndOfTrip;
            }
            else
            {
                _isEndOfTripNotificationsEnabled = !_isEndOfTripNotificationsEnabled;
                UpdateUserSettings();
            }
        }

        private void swtEnableSatelliteView_OnCheckedChange()
        {
            if (!UserProvider.IsAuthenticated())
            {
                return;
            }
            // Normal becomes satellite and any other stored type becomes normal, so the switch and
            // the stored type can drift apart if they started out of step.
            MapTypes mapTypeNew = SettingProvider.GetDefaultMapType() == MapTypes.Normal ? MapTypes.Satellite : MapTypes.Normal;

            SettingProvider.SetDefaultMapType(mapTypeNew);
        }

        /// <summary>
        /// Rebuilds the whole notification set from both local flags; for example both enabled
        /// sends AssetAlert | EndOfTrip, and both disabled sends None.
        /// </summary>
        private void UpdateUserSettings()
        {
            PushNotificationTypes settings = PushNotificationTypes.None;
            if (_isNotificationsEnabled)
            {
                settings |= PushNotificationTypes.AssetAlert;
            }

            if (_isEndOfTripNotificationsEnabled)
            {
                settings |= PushNotificationTypes.EndOfTrip;
            }

            // The online flag is passed through to the shared UI, which decides how to handle an
            // offline request; the result is reported by toast only.
            SharedUi.SetEnabledNotificationTypes(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                PhoneManager.GetDeviceId(),
                Parser.GetAppNameFromPackage(ParentContext.PackageName),
                settings,
                UpdateNotificationEnabledStatus_OnError,
                UpdateNotificationEnabledStatus_OnUpdated);
        }

        private void UpdateNotificationEnabledStatus_OnError(Exception ex)
        {
            Toast.MakeText(ParentContext, "Unable to update enabled status", ToastLength.Short).Show();
        }

        private void UpdateNotificationEnabledStatus_OnUpdated(bool success)
        {
            Toast.MakeText(ParentContext, "Preferences updated", ToastLength.Short).Show();
        }

        /// <summary>
        /// Runs a troubleshooter that re-registers this device for push notifications with the
        /// stored FCM token and then maps the device to the user; every outcome hides the loader
        /// and shows a dialog.
        /// </summary>
        private void btnTroubleshoot_OnClick()
        {
            PlatformUi.ShowLoader(ParentContext, "Running troubleshooter");

            // Without a stored token nothing is registered and the failure is reported at once.
            if (SharedUi.GetCurrentStoredFcmToken() != null)
            {
                // If the switch was off, this assignment fires its handler, which flips the local
                // flag and sends an enabled-types update before the registration below.
                _swtEnabledStatus.Checked = true;
                _isNotificationsEnabled = true;

                var appInstallation = new AppInstallation
                {
                    DeviceIdentifier = PhoneManager.GetDeviceId(),
                    Name = DeviceInfo.Name,
                    DeviceDetail = $"Model: {DeviceInfo.Manufacturer} {DeviceInfo.Model}, OS: {DeviceInfo.VersionString}",
                    MobileApp = Parser.GetAppNameFromPackage(ParentContext.PackageName),
                    PlatformId = 1,
                    RegisteredUtc = DateTime.Now,
                    IsEnabled = _isNotificationsEnabled,
                    IsActive = true,
                    HasFailed = false,
                    FailedUtc = null,
                    FCMToken = SharedUi.GetCurrentStoredFcmToken(),
                    UserId = UserProvider.GetAuthenticatedUser().Id
                };

                // Registration continues in RegisterForNotifications_onRegistered, which starts
                // user mapping; the loader stays up until that chain ends.
                SharedUi.RegisterForNotifications(
                    ParentContext,
                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                    appInstallation,
                    RegisterForNotifications_onError,
                    RegisterForNotifications_onRegistered);
            }
            else
            {
                PlatformUi.HideLoader();
                PlatformUi.ShowInformation(ParentContext, "Unable to acquire registration token", "Troubleshooter failed");
            }
        }

        private void RegisterForNotifications_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Unable to register for notifications", "Troubleshooter failed");
        }

        /// <summary>
        /// Proceeds to user mapping whatever the registered flag says; only the error callback
        /// stops the chain.
        /// </summary>
        private void RegisterForNotifications_onRegistered(bool registered)
        {
            Logger.LogEvent("Troubleshooter: New/updated device registration");

            SharedUi.ConfigureUserMappingForNotifications(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                ConfigureUserMappingForNotifications_onError,
                ConfigureUserMappingForNotifications_onConfigured);
        }

        private void ConfigureUserMappingForNotifications_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Unable to add device to user account", "Troubleshooter failed");
        }

        /// <summary>
        /// Final step of the troubleshooter: logs the mapping outcome, ends the loader and reports
        /// success even when configured is false.
        /// </summary>
        protected virtual void ConfigureUserMappingForNotifications_onConfigured(bool configured)
        {
            Logger.LogEvent("Troubleshooter: User configured for push notifications request outcome = " + (configured ? "true" : "false"));

            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Successfully reconfigured", "Troubleshooter succeeded");
        }

        /// <summary>
        /// Reconciles the switches with the server's enabled notification types. A switch whose
        /// local value differs from the server value is flagged in _pendingUpdates before being
        /// set, so the CheckedChange it fires is consumed rather than sent back.
        /// </summary>
        private void GetEnabledNotificationTypes_onLoaded(PushNotificationTypes enabledNotificationTypes)
        {
            PlatformUi.HideLoader();
            bool notificationsEnabled = enabledNotificationTypes.HasFlag(PushNotificationTypes.AssetAlert);
            bool endOfTripEnabled = enabledNotificationTypes.HasFlag(PushNotificationTypes.EndOfTrip);

            // Example: local asset alerts off and the server has AssetAlert, so the AssetAlert
            // flag is set; setting the switch on fires its handler, which clears the flag.
            // Switches whose value is unchanged fire no event, so no flag is set for them.
            _pendingUpdates = PushNotificationTypes.None;
            if (notificationsEnabled != _isNotificationsEnabled)
            {
                _pendingUpdates |= PushNotificationTypes.AssetAlert;
            }

            if (endOfTripEnabled != _isEndOfTripNotificationsEnabled)
            {
                _pendingUpdates |= PushNotificationTypes.EndOfTrip;
            }

            // Fields are updated before the Checked assignments so that the state matches the
            // server before any handler runs.
            _isNotificationsEnabled = notificationsEnabled;
            _swtEnabledStatus.Checked = _isNotificationsEnabled;
            _isEndOfTripNotificationsEnabled = endOfTripEnabled;
            _swtEndOfTripEnableStatus.Checked = _isEndOfTripNotificationsEnabled;
        }

        private void GetEnabledNotificationTypes_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "", "Unable to retrieve settings");
        }

        /// <summary>
        /// Asks the shared UI to reload the current organisation's information; no error callback
        /// is given, so only exceptions thrown during the call are handled here.
        /// </summary>
        private void btnOrganisationSync_OnClick()
        {
            try
            {
                SharedUi.LoadCurrentOrganisationInfo(
                    ParentContext,
                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                    OrganisationProvider.GetCurrentOrganisation().Id,
                    null,
                    LoadCurrentOrganisationInfo_onSuccess);
            }
            catch (Exception ex)
            {
                PlatformUi.HideLoader();
                PlatformUi.ShowInformation(
                    ParentContext,
                    "Error",
                    "Unable to load organisation information",
                    () => ParentContext.LogExceptionAndSignOut(ex));
            }
        }

        private void LoadCurrentOrganisationInfo_onSuccess(OrganisationInfo organisationInfo)
        {
            PlatformUi.HideLoader();
            Logger.LogEvent("SettFrag: Re-sync organisation data");
            PlatformUi.ShowInformation(ParentContext, "Sync Completed", "Success");
        }

        /// <summary>
        /// Uploads pending checklists; an error or an unsuccessful result leads to the offer to
        /// clear them, and cancellation only reports that the upload will be retried later.
        /// </summary>
        private void btnChecklistSync_onClick()
        {
            SharedUi.UploadPendingChecklists(
               ParentContext,
               Connectivity.NetworkAccess == NetworkAccess.Internet,
               UploadPendingChecklists_onError,
               UploadPendingChecklists_onUploaded,
               UploadPendingChecklists_onCancelled);
        }

        /// <summary>
        /// Logs the error without interrupting the user, then offers to clear the pending uploads.
        /// </summary>
        private void UploadPendingChecklists_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            ParentContext.LogExceptionAndContinue(ex);
            CheckForUploadClear();
        }

        /// <summary>
        /// Offers clearing only when online; confirming starts ClearPendingChecklists, and
        /// declining does nothing.
        /// </summary>
        private void CheckForUploadClear()
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return;
            }
            _platformUi.ShowConfirmation(
                ParentContext,
                "A compatibility issue may exist. Clear pending uploads?",
                "Error Uploading Checklists",
                ClearPendingChecklists);
        }

        /// <summary>
        /// Passes true as the online flag because CheckForUploadClear only reaches this method when
        /// online.
        /// </summary>
        private void ClearPendingChecklists()
        {
            SharedUi.ClearPendingChecklists(
                ParentContext,
                true,
                ClearPendingChecklists_onError,
                ClearPendingChecklists_onCleared,
                ClearPendingChecklists_onCancelled);
        }

        private void ClearPendingChecklists_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Please try again.", "Error While Clearing Pending Uploads");
        }

        /// <summary>
        /// The label is reset to zero only on success; a failed clear just hides the loader and
        /// leaves the count as it was.
        /// </summary>
        private void ClearPendingChecklists_onCleared(bool success)
        {
            PlatformUi.HideLoader();
            if (success)
            {
                _txtChecklists.Text = "Pending checklists: 0";
            }
        }

        private void ClearPendingChecklists_onCancelled()
        {
            Logger.LogEvent("CheckInform: Clear checklists cancelled");

            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Clear can be re-attempted if needed", "Clear Attempt Cancelled");
        }

        /// <summary>
        /// On success the label is set to zero without re-reading the stored submissions; on
        /// failure the user is offered a clear instead.
        /// </summary>
        protected virtual void UploadPendingChecklists_onUploaded(bool success)
        {
            PlatformUi.HideLoader();
            if (success)
            {
                PlatformUi.ShowInformation(ParentContext, "All pending checklists uploaded", "Sync Complete");
                _txtChecklists.Text = "Pending checklists: 0";
            }
            else
            {
                CheckForUploadClear();
            }
        }

        /// <summary>
        /// Cancellation keeps the pending checklists and the current count label unchanged.
        /// </summary>
        private void UploadPendingChecklists_onCancelled()
        {
            Logger.LogEvent("SettFrag: Upload checklists cancelled");
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Upload will be attempted at a later stage", "Sync Cancelled");
        }
    }
}
