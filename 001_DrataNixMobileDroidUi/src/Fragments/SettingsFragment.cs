/*
 * Runs the settings screen of the Android app. It binds switches, sliders and buttons from the
 * DashboardSettings layout, then keeps two notification switches in step with the server's enabled
 * push-notification flags. It saves map type, pan-to-asset and two refresh periods locally through
 * the setting provider. It also runs three server actions: a troubleshooter that re-registers the
 * device and maps it to the user, an organisation re-sync, and an upload of pending checklists.
 * The two notification booleans and _pendingUpdates are shared by the switch handlers, the
 * server-load callback and the troubleshooter. This lets switch changes made by the code itself
 * pass without sending an update back to the server.
 */
using System;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using Google.Android.Material.Button;
using Google.Android.Material.Slider;
using Microsoft.AppCenter.Analytics;
using Plugin.CurrentActivity;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using Xamarin.Essentials;


namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// View fields are filled in OnCreateView and used by every later handler. Each provider and UI
    /// service is resolved from the Unity container on first use and then cached in its backing
    /// field.
    /// </summary>
    public class SettingsFragment : AndroidX.Fragment.App.Fragment
    {
        private RelativeLayout _lytChecklistSync;
        private MaterialButton _btnTroubleshoot;
        private MaterialButton _btnOrganisationSync;
        private MaterialButton _btnChecklistSync;
        private TextView _txtChecklists;
        private TextView _txtSelectedAssetRefreshValue;
        private TextView _txtSurroundingAssetsRefreshValue;
        private Switch _swtEnabledStatus;
        private Switch _swtEndOfTripEnableStatus;
        private Switch _swtEnabledSatelliteView;
        private Switch _swtEnablePanToAssetPosition;
        private Slider _sldrSelectedAssetRefreshPeriod;
        private Slider _sldrSurroundingAssetsRefreshPeriod;

        /// <summary>
        /// Local copy of the Organisation notification flag. The switch handler flips it, and the
        /// server load and the troubleshooter overwrite it. UpdateUserSettings sends it, so it must
        /// match what the switch shows.
        /// </summary>
        private bool _isNotificationsEnabled;
        /// <summary>
        /// Local copy of the User (end-of-trip) notification flag, kept the same way as
        /// _isNotificationsEnabled.
        /// </summary>
        private bool _isEndOfTripNotificationsEnabled;

        /// <summary>
        /// Flags of the notification switches whose Checked value the code is about to change. The
        /// next CheckedChange for that switch clears its flag and returns without toggling state or
        /// calling the server.
        /// </summary>
        private PushNotificationTypes _pendingUpdates;

        /// <summary>
        /// Formats the surrounding-assets label in minutes with one decimal. For example, 90
        /// seconds gives 1.5, shown as "1.5", or as "1,5" when the user's separator is a comma.
        /// </summary>
        private NumberFormatInfo _sliderLabelNumberFormat;

        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;

        private Core.Providers.Interface.IUserProvider _userProvider;
        private Core.Providers.Interface.IOrganisationProvider _organisationProvider;
        private Core.Providers.Interface.IChecklistProvider _checklistProvider;
        private Core.Providers.Interface.ISettingProvider _settingProvider;

        protected BaseActivity ParentContext { get; set; }

        /// <summary>
        /// Resolves lazily through the null-coalescing assignment, so the container is queried only
        /// while the field is still null.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public Core.Providers.Interface.IUserProvider UserProvider =>
            _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<Core.Providers.Interface.IUserProvider>());

        public Core.Providers.Interface.IOrganisationProvider OrganisationProvider =>
            _organisationProvider ?? (_organisationProvider =
                Infrastructure.Unity.Container.Resolve<Core.Providers.Interface.IOrganisationProvider>());

        public Core.Providers.Interface.IChecklistProvider ChecklistProvider =>
            _checklistProvider ?? (_checklistProvider =
                Infrastructure.Unity.Container.Resolve<Core.Providers.Interface.IChecklistProvider>());

        public Core.Providers.Interface.ISettingProvider SettingProvider =>
            _settingProvider ?? (_settingProvider =
                Infrastructure.Unity.Container.Resolve<Core.Providers.Interface.ISettingProvider>());

        /// <summary>
        /// Use this constructor when the parent activity is known; the parameterless chain still
        /// sets RetainInstance.
        /// </summary>
        public SettingsFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
            // The culture is created with user overrides off, so device regional settings cannot
            // change the digit grouping or separators set below.
            _sliderLabelNumberFormat = new CultureInfo("en-US", false).NumberFormat;
            _sliderLabelNumberFormat.NumberDecimalDigits = 1;
            // The UserProvider property is evaluated first in the condition, which fills
            // _userProvider before the true branch reads the field directly. An unauthenticated
            // user falls back to ".".
            _sliderLabelNumberFormat.NumberDecimalSeparator = UserProvider.IsAuthenticated()
                    ? _userProvider.GetAuthenticatedUser().DecimalSeparator
                    : ".";
        }

        /// <summary>
        /// RetainInstance keeps this instance across activity recreation. When this constructor is
        /// used alone, ParentContext stays null until SetupUi falls back to the current activity.
        /// </summary>
        public SettingsFragment() : base()
        {
            RetainInstance = true;
        }

        /// <summary>
        /// All view lookups must finish before SetupUi, which reads and wires these fields. The
        /// server fetch comes last, so its callback can safely set the switches.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.DashboardSettings, container, false);
            _lytChecklistSync = view.FindViewById<RelativeLayout>(Resource.Id.lytChecklistSync) as RelativeLayout;
            _btnTroubleshoot = view.FindViewById<MaterialButton>(Resource.Id.btnTroubleshoot);
            _btnOrganisationSync = view.FindViewById<MaterialButton>(Resource.Id.btnOrganisationSync);
            _btnChecklistSync = view.FindViewById<MaterialButton>(Resource.Id.btnChecklistSync);
            _txtChecklists = view.FindViewById<TextView>(Resource.Id.txtChecklists);
            _swtEnabledStatus = view.FindViewById<Switch>(Resource.Id.swtEnabledStatus);
            _swtEndOfTripEnableStatus = view.FindViewById<Switch>(Resource.Id.swtEndOfTripEnabledStatus);
            _swtEnabledSatelliteView = view.FindViewById<Switch>(Resource.Id.swtEnableSatelliteView);
            _swtEnablePanToAssetPosition = view.FindViewById<Switch>(Resource.Id.swtPanOnTripCompletion);
            _sldrSelectedAssetRefreshPeriod = view.FindViewById<Slider>(Resource.Id.sldrSelectedAssetRefreshPeriod);
            _sldrSurroundingAssetsRefreshPeriod = view.FindViewById<Slider>(Resource.Id.sldrSurroundingAssetsRefreshPeriod);
            _txtSelectedAssetRefreshValue = view.FindViewById<TextView>(Resource.Id.txtSldrRefreshSelectedValue);
            _txtSurroundingAssetsRefreshValue = view.FindViewById<TextView>(Resource.Id.txtSldrRefreshPositionValue);

            SetupUi();

            // Connectivity is sampled once here. When offline, no server load happens and the
            // switches keep their local values.
            var isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;
            PlatformUi.DidConnectivityChange(ParentContext,  isOnline);
            if (isOnline)
            {
                // The server result arrives in GetEnabledNotificationTypes_onLoaded, or in
                // GetEnabledNotificationTypes_onError on failure.
                SharedUi.GetEnabledNotificationTypes(ParentContext, true, PhoneManager.GetDeviceId(), Parser.GetAppNameFromPackage(ParentContext.PackageName), GetEnabledNotificationTypes_onError, GetEnabledNotificationTypes_onLoaded);
            }

            return view;
        }

        /// <summary>
        /// ParentContext must be a LandingPageActivity, because the toolbar casts below need it.
        /// </summary>
        private void SetupUi()
        {
            if (ParentContext == null)
            {
                ParentContext = (BaseActivity)CrossCurrentActivity.Current.Activity;
            }

            ((LandingPageActivity)ParentContext).ToolbarTitle = "Settings";
            ((LandingPageActivity)ParentContext).ToolbarCount = null;

            // Initial Checked values are set before the handlers are attached, so these
            // assignments do not trigger a toggle or a server update.
            _swtEnabledStatus.Checked = _isNotificationsEnabled;
            _swtEnabledStatus.CheckedChange += (sender, args) => swtEnabledStatus_OnCheckedChange();

            _swtEndOfTripEnableStatus.Checked = _isEndOfTripNotificationsEnabled;
            _swtEndOfTripEnableStatus.CheckedChange += (sender, args) => swtEndOfTripEnableStatus_OnCheckedChange();

            // Map type, pan and refresh sliders are loaded only for an authenticated user;
            // otherwise they keep their layout defaults and get no touch handlers.
            if (UserProvider.IsAuthenticated())
            {
                _swtEnabledSatelliteView.Checked = SettingProvider.GetDefaultMapType() == Common.Enums.MapTypes.Satellite;

                _swtEnablePanToAssetPosition.Checked = SettingProvider.GetDefaultPanToAssetPosition();
                // _settingProvider is already filled by the SettingProvider call above. A stored
                // period outside the slider range, for example 0 on a 5 to 60 slider, is reset to
                // ValueFrom (5) before it is given to the slider, because a Slider rejects
                // out-of-range values.
                if (_settingProvider.GetDefaultSelectedAssetRefreshPeriod() < _sldrSelectedAssetRefreshPeriod.ValueFrom
                    || _settingProvider.GetDefaultSelectedAssetRefreshPeriod() > _sldrSelectedAssetRefreshPeriod.ValueTo)
                {
                    _settingProvider.SetDefaultSelectedAssetRefreshPeriod((int) _sldrSelectedAssetRefreshPeriod.ValueFrom);
                }

                if (_settingProvider.GetDefaultSurroundingAssetsRefreshPeriod() < _sldrSurroundingAssetsRefreshPeriod.ValueFrom
                    || _settingProvider.GetDefaultSurroundingAssetsRefreshPeriod() > _sldrSurroundingAssetsRefreshPeriod.ValueTo)
                {
                    _settingProvider.SetDefaultSurroundingAssetsRefreshPeriod((int)_sldrSurroundingAssetsRefreshPeriod.ValueFrom);
                }

                _sldrSelectedAssetRefreshPeriod.Value = _settingProvider.GetDefaultSelectedAssetRefreshPeriod();
                _sldrSurroundingAssetsRefreshPeriod.Value = _settingProvider.GetDefaultSurroundingAssetsRefreshPeriod();


                // Writes the clamped values back, shows the labels and attaches the touch
                // handlers.
                LoadSliders();
            }

            // These handlers are attached after the Checked values above are set, so loading the
            // saved state does not write it back.
            _swtEnabledSatelliteView.CheckedChange += (sender, args) => swtEnableSatelliteView_OnCheckedChange();

            _swtEnablePanToAssetPosition.CheckedChange += swtEnablePanToAssetPosition_CheckedChange;

            _btnTroubleshoot.Click += (sender, args) => btnTroubleshoot_OnClick();
            _btnOrganisationSync.Click += (sender, args) => btnOrganisationSync_OnClick();
            _btnChecklistSync.Click += (sender, args) => btnChecklistSync_onClick();

            // Users who cannot complete checklists never see the sync section, so the pending
            // count is loaded only for those who can.
            if (!UserProvider.CanCompleteChecklists())
            {
                _lytChecklistSync.Visibility = ViewStates.Gone;
            }
            else
            {
                LoadPendingChecklistCount();
            }

            // When offline, only the server-backed controls are disabled; map, pan and slider
            // settings stay editable because they are stored locally.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                _swtEnabledStatus.Enabled = false;
                _swtEndOfTripEnableStatus.Enabled = false;
                _btnTroubleshoot.Enabled = false;
                _btnOrganisationSync.Enabled = false;
                _btnChecklistSync.Enabled = false;
            }
        }

        /// <summary>
        /// Persists the switch's new state directly, and only while a user is authenticated.
        /// </summary>
        private void swtEnablePanToAssetPosition_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (UserProvider.IsAuthenticated())
            {
                _settingProvider.SetDefaultPanToAssetPosition(e.IsChecked);
            }
        }

        /// <summary>
        /// The selected-asset slider shows seconds as they are. The surrounding slider stores
        /// seconds but shows minutes, so 90 is shown as "1.5 min". Both values are truncated to int
        /// when saved.
        /// </summary>
        private void LoadSliders()
        {
            float selectedAssetRefreshValue = _sldrSelectedAssetRefreshPeriod.Value;
            float surroundingAssetsRefreshValue = _sldrSurroundingAssetsRefreshPeriod.Value / 60.0f;

            Activity.RunOnUiThread(() => _txtSelectedAssetRefreshValue.Text = $"{selectedAssetRefreshValue} sec");
            Activity.RunOnUiThread(() => _txtSurroundingAssetsRefreshValue.Text = $"{surroundingAssetsRefreshValue.ToString("N", _sliderLabelNumberFormat)} min");

            _settingProvider.SetDefaultSelectedAssetRefreshPeriod((int)selectedAssetRefreshValue);
            _settingProvider.SetDefaultSurroundingAssetsRefreshPeriod((int)_sldrSurroundingAssetsRefreshPeriod.Value);

            _sldrSelectedAssetRefreshPeriod.Touch += sldrSelectedAssetRefreshPeriod_OnTouch;
            _sldrSurroundingAssetsRefreshPeriod.Touch += sldrSurroudingAssetsRefreshPeriod_OnTouch;
        }

        /// <summary>
        /// Saves on Move, Up and ButtonRelease, but refreshes the label for every action. Handled
        /// stays false so the Slider still processes the touch and moves its thumb.
        /// </summary>
        private void sldrSelectedAssetRefreshPeriod_OnTouch(object sender, View.TouchEventArgs e)
        {
            float selectedAssetRefreshValue = _sldrSelectedAssetRefreshPeriod.Value;

            switch (e.Event.Action)
            {
                case MotionEventActions.Move:
                case MotionEventActions.Up:
                case MotionEventActions.ButtonRelease:                
                    _settingProvider.SetDefaultSelectedAssetRefreshPeriod((int)selectedAssetRefreshValue);
                    break;
            }
            Activity.RunOnUiThread(() => _txtSelectedAssetRefreshValue.Text = $"{selectedAssetRefreshValue} sec");
            e.Handled = false;
        }

        /// <summary>
        /// Works like the selected-asset handler, except that the saved value stays in seconds and
        /// the label shows minutes with the user's decimal separator.
        /// </summary>
        private void sldrSurroudingAssetsRefreshPeriod_OnTouch(object sender, View.TouchEventArgs e)
        {
            float surroundingAssetsRefreshValue = _sldrSurroundingAssetsRefreshPeriod.Value / 60.0f;

            switch (e.Event.Action)
            {
                case MotionEventActions.Move:
                case MotionEventActions.Up:
                case MotionEventActions.ButtonRelease:
                    _settingProvider.SetDefaultSurroundingAssetsRefreshPeriod((int)_sldrSurroundingAssetsRefreshPeriod.Value);
                    break;
            }

            Activity.RunOnUiThread(() => _txtSurroundingAssetsRefreshValue.Text = $"{surroundingAssetsRefreshValue.ToString("N", _sliderLabelNumberFormat)} min");
            e.Handled = false;
        }

        /// <summary>
        /// Counts only submissions whose FinishedDateTimeUtc differs from default(DateTime), that
        /// is, finished ones. If the user is not authenticated, the label is left unchanged and the
        /// parent activity handles the exception once the message is dismissed.
        /// </summary>
        private void LoadPendingChecklistCount()
        {
            var defaultDateTime = default(DateTime);

            int pendingChecklists;

            try
            {
                pendingChecklists = ChecklistProvider.LoadSubmissionRequests()
                    .Count(c => c.FinishedDateTimeUtc != defaultDateTime);
            }
            catch (Core.Infrastructure.UserNotAuthenticatedException ex)
            {
                PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Loading Checklists", () =>
                {
                    ParentContext.HandleUnauthorizedException(ex);
                });
                return;
            }

            _txtChecklists.Text = string.Format("Pending checklists: {0}", pendingChecklists);
        }

        /// <summary>
        /// A pending Organisation flag means the code changed this switch itself, so the flag is
        /// consumed and nothing is sent. Otherwise the local boolean is flipped, not read from the
        /// switch, and both flags are sent together.
        /// </summary>
        private void swtEnabledStatus_OnCheckedChange()
        {
            if (_pendingUpdates.HasFlag(PushNotificationTypes.Organisation))
            {
                //Cater for some casual touchers
                _pendingUpdates &= ~PushNotificationTypes.Organisation;
                return;
            }

            _isNotificationsEnabled = !_isNotificationsEnabled;
            UpdateUserSettings();
        }

        /// <summary>
        /// Works like swtEnabledStatus_OnCheckedChange, but for the User flag and the end-of-trip
        /// switch.
        /// </summary>
        private void swtEndOfTripEnableStatus_OnCheckedChange()
        {
            if (_pendingUpdates.HasFlag(PushNotificationTypes.User))
            {
                //Cater for some casual touchers
                _pendingUpdates &= ~PushNotificationTypes.User;
                return;
            }

            _isEndOfTripNotificationsEnabled = !_isEndOfTripNotificationsEnabled;
            UpdateUserSettings();
        }

        /// <summary>
        /// Toggles from the stored map type, not from the switch state. Normal becomes Satellite,
        /// and any other stored type becomes Normal.
        /// </summary>
        private void swtEnableSatelliteView_OnCheckedChange()
        {
            if (!UserProvider.IsAuthenticated())
            {
                return;
            }

            Common.Enums.MapTypes toSet = SettingProvider.GetDefaultMapType() == Common.Enums.MapTypes.Normal ? Common.Enums.MapTypes.Satellite : Common.Enums.MapTypes.Normal;
            SettingProvider.SetDefaultMapType(toSet);
        }

        /// <summary>
        /// Sends the complete set of flags, not only the one that changed. Both on gives
        /// Organisation|User; both off gives None.
        /// </summary>
        private void UpdateUserSettings()
        {
            var enabledNotifications = PushNotificationTypes.None;

            if (_isNotificationsEnabled)
            {
                enabledNotifications |= PushNotificationTypes.Organisation;
            }

            if (_isEndOfTripNotificationsEnabled)
            {
                enabledNotifications |= PushNotificationTypes.User;
            }

            SharedUi.SetEnabledNotificationTypes(ParentContext, (Connectivity.NetworkAccess == NetworkAccess.Internet), PhoneManager.GetDeviceId(),
                Parser.GetAppNameFromPackage(ParentContext.PackageName), enabledNotifications, UpdateNotificationEnabledStatus_OnError,
                UpdateNotificationEnabledStatus_OnUpdated);
        }

        private void UpdateNotificationEnabledStatus_OnError(Exception ex)
        {
            Toast.MakeText(ParentContext, "Unable to update enabled status", ToastLength.Short).Show();
        }

        /// <summary>
        /// Shows the same toast whatever the success value is.
        /// </summary>
        private void UpdateNotificationEnabledStatus_OnUpdated(bool success)
        {
            Toast.MakeText(ParentContext, "Preferences updated", ToastLength.Short).Show();
        }

        /// <summary>
        /// Shows a loader that every branch of the chain below later hides. Success runs
        /// registration, then user mapping, then ConfigureUserMappingForNotifications_onConfigured.
        /// Without a stored FCM token, it stops at once with a message.
        /// </summary>
        private void btnTroubleshoot_OnClick()
        {
            PlatformUi.ShowLoader(ParentContext, "Running troubleshooter");

            var fcmToken = SharedUi.GetCurrentStoredFcmToken();

            if (fcmToken != null)
            {
                //We do this for them
                if (!_swtEnabledStatus.Checked)
                {
                    // Setting Checked to true on an unchecked switch raises CheckedChange. The
                    // pending flag makes that handler return; otherwise it would flip
                    // _isNotificationsEnabled, which is already true, back to false and send that.
                    _pendingUpdates |= PushNotificationTypes.Organisation;
                }
                _isNotificationsEnabled = true;
                _swtEnabledStatus.Checked = true;

                // IsEnabled is true here, because _isNotificationsEnabled was set just above.
                var deviceInfo = new AppInstallation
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
                    FCMToken = fcmToken,
                    UserId = UserProvider.GetAuthenticatedUser().Id
                };

                SharedUi.RegisterForNotifications(ParentContext, (Connectivity.NetworkAccess == NetworkAccess.Internet),
                    deviceInfo, RegisterForNotifications_onError, RegisterForNotifications_onRegistered);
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
        /// The registered value is not checked; the user mapping step always follows a registration
        /// callback.
        /// </summary>
        private void RegisterForNotifications_onRegistered(bool registered)
        {
            Analytics.TrackEvent("Troubleshooter: New/updated device registration");

            SharedUi.ConfigureUserMappingForNotifications(ParentContext, (Connectivity.NetworkAccess == NetworkAccess.Internet),
                ConfigureUserMappingForNotifications_onError, ConfigureUserMappingForNotifications_onConfigured);
        }

        private void ConfigureUserMappingForNotifications_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Unable to add device to user account", "Troubleshooter failed");
        }

        /// <summary>
        /// The outcome is only recorded in analytics; the success message is shown either way.
        /// Subclasses can override this last step of the troubleshooter.
        /// </summary>
        protected virtual void ConfigureUserMappingForNotifications_onConfigured(bool configured)
        {
            Analytics.TrackEvent($"Troubleshooter: User configured for push notifications request outcome = {(configured ? "true" : "false")}");
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Successfully reconfigured", "Troubleshooter succeeded");
        }

        /// <summary>
        /// Only switches whose server value differs from the local one will raise CheckedChange, so
        /// only those get a pending flag. For example, local both off and server Organisation|User
        /// makes both flags pending, so both handlers return and nothing is sent back. Resetting to
        /// None first drops any stale flags.
        /// </summary>
        private void GetEnabledNotificationTypes_onLoaded(PushNotificationTypes enabledNotificationTypes)
        {
            PlatformUi.HideLoader();
            var isFleetEnabled = enabledNotificationTypes.HasFlag(PushNotificationTypes.Organisation);
            var isUserEnabled = enabledNotificationTypes.HasFlag(PushNotificationTypes.User);

            _pendingUpdates = PushNotificationTypes.None;

            if (isFleetEnabled != _isNotificationsEnabled)
            {
                _pendingUpdates |= PushNotificationTypes.Organisation;
            }

            if (isUserEnabled != _isEndOfTripNotificationsEnabled)
            {
                _pendingUpdates |= PushNotificationTypes.User;
            }

            _isNotificationsEnabled = isFleetEnabled;
            _swtEnabledStatus.Checked = _isNotificationsEnabled;

            _isEndOfTripNotificationsEnabled = isUserEnabled;
            _swtEndOfTripEnableStatus.Checked = _isEndOfTripNotificationsEnabled;
        }

        /// <summary>
        /// Shows the error with an empty message body; the switches keep their local values.
        /// </summary>
        private void GetEnabledNotificationTypes_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "", "Unable to retrieve settings");
        }

        /// <summary>
        /// Only exceptions thrown while the call is being set up, such as reading the current
        /// organisation, are caught here. After the message is dismissed, the parent logs the
        /// exception and signs the user out. Success ends in LoadCurrentOrganisationInfo_onSuccess.
        /// </summary>
        private void btnOrganisationSync_OnClick()
        {
            try
            {
                SharedUi.LoadCurrentOrganisationInfo(ParentContext,
                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                    OrganisationProvider.GetCurrentOrganisation().Id,
                    null,
                    LoadCurrentOrganisationInfo_onSuccess);
            }
            catch (Exception ex)
            {
                PlatformUi.HideLoader();
                PlatformUi.ShowInformation(ParentContext, "Error", "Unable to load organisation information", () =>
                 {
                    ParentContext.LogExceptionAndSignOut(ex);
                });
            }

        }

        private void LoadCurrentOrganisationInfo_onSuccess(OrganisationInfo organisationInfo)
        {
            PlatformUi.HideLoader();

            Analytics.TrackEvent("Re-sync organisation data");
            PlatformUi.ShowInformation(ParentContext, "Sync Completed", "Success");
        }

        /// <summary>
        /// The upload ends in exactly one of three callbacks: error, uploaded or cancelled.
        /// </summary>
        private void btnChecklistSync_onClick()
        {
            SharedUi.UploadPendingChecklists(ParentContext, (Connectivity.NetworkAccess == NetworkAccess.Internet),
                UploadPendingChecklists_onError, UploadPendingChecklists_onUploaded, UploadPendingChecklists_onCancelled);
        }

        /// <summary>
        /// Logs the error and lets the user continue; the pending count label is left as it is.
        /// </summary>
        private void UploadPendingChecklists_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            ParentContext.LogExceptionAndContinue(ex);
        }

        /// <summary>
        /// The label is set to zero whether or not success is true; only the message text depends
        /// on success.
        /// </summary>
        protected virtual void UploadPendingChecklists_onUploaded(bool success)
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, success ? "All pending checklists uploaded" : "Upload will be attempted at a later stage",
                success ? "Sync Complete" : "Sync Failed");

            _txtChecklists.Text = "Pending checklists: 0";
        }

        /// <summary>
        /// Cancelling keeps the pending count label unchanged and tells the user the upload will be
        /// tried later.
        /// </summary>
        private void UploadPendingChecklists_onCancelled()
        {
            Analytics.TrackEvent("Upload checklists cancelled");
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Upload will be attempted at a later stage", "Sync Cancelled");
        }
    }
}
