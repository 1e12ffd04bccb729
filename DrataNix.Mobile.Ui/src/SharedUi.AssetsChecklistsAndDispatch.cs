/*
 * Drives the app's asynchronous screens for login, assets, readings, trips, tagged assets,
 * geofences, checklists, checklist documents and dispatch through one repeated pattern: check
 * connectivity through the platform UI, log a debug event, optionally show a loader, run a
 * provider call on a thread-pool task, then continue on the UI synchronization context when the
 * app is in the foreground. Failures are unwrapped from the task's exception and sent to
 * onCancelled when backgrounded, straight to onError for authentication failures, or through an
 * information dialog otherwise. Results go to the caller's success callback. Dispatch state
 * changes share one private helper, and dispatch notifications are handled one after another from
 * a pending-notification store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using Xamarin.Essentials;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;
using Organisation = DrataNix.Api.Model.v2.Organisation;
using TaggedAssetDetailed = DrataNix.Api.Model.v2.TaggedAssetDetailed;
using ChecklistSubmissionRequest = DrataNix.Mobile.Common.Models.ChecklistSubmissionRequest;

namespace DrataNix.Mobile.Ui
{
    public partial class SharedUi : ISharedUi
    {
        #region Login

        /// <summary>
        /// Continues login with the API taken as the first entry of selectedApiAndToken, so a
        /// caller wanting a specific API passes a map whose first entry is that API; LoadApis
        /// passes its map only when it holds exactly one. A token flagged Has2FaDependency is
        /// routed to the OTP callback or to onError without any network work. Otherwise the user
        /// provider is initialised with the access and trusted-device tokens on a background task,
        /// then FCM tokens are updated and organisation loading follows.
        /// </summary>
        public void LoadSelectedApi(object context, bool isOnline, Dictionary<ApiDetail, AuthenticateResponse> selectedApiAndToken, bool isAutoLoginAttempt, Action<Exception> onError, Action onOrganisationRequired, Action onAssetRequired, Action onCancelled, Action<bool, bool> onOtpRequired, Action onPasswordRequired)
        {
            // When DidConnectivityChange returns true the method stops here and none of its
            // callbacks are called, so the caller gets no completion signal for that attempt.
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadSelectedApi");

            // First() throws on an empty map, so at least one entry is required.
            var selectedApi = selectedApiAndToken.First();
            // The chosen API is made current before the user provider is initialised with its
            // tokens below.
            _apiProvider.CurrentApi = selectedApi.Key;

            if (selectedApi.Value.Has2FaDependency)
            {
                // Under the 2FA flag the Uri value is read as an error code: null becomes 0, the
                // value is narrowed to short and cast to ApiResponseErrorEnum. OtpMissing and
                // InvalidDeviceToken call onOtpRequired with false, OtpInvalid with true, each
                // with the auto-login flag passed through; any other code clears the last stored
                // password and reports UriMessage to onError as a UserNotAuthenticatedException.
                switch ((ApiResponseErrorEnum)(short)(selectedApi.Value.Uri ?? 0))
                {
                    case ApiResponseErrorEnum.OtpMissing:
                    case ApiResponseErrorEnum.InvalidDeviceToken:
                        onOtpRequired(false, isAutoLoginAttempt);
                        break;
                    case ApiResponseErrorEnum.OtpInvalid:
                        onOtpRequired(true, isAutoLoginAttempt);
                        break;
                    default:
                        _userProvider.ClearLastPassword();
                        onError?.Invoke(new UserNotAuthenticatedException(selectedApi.Value.UriMessage));
                        break;
                }
                // All three 2FA outcomes end here, before any loader is shown or the provider is
                // initialised.
                return;
            }

            // Shown only on the non-2FA path; nothing in this method hides it, on success or on
            // failure.
            _platformUi.ShowLoader(context, "Loading Organisations");

            // On the UI thread of a foreground app, continuations are posted back to that thread
            // so they can touch the UI; otherwise they use TaskScheduler.Current, which outside a
            // running task is the default thread-pool scheduler. The same lines recur in nearly
            // every method below, and they have to run on the caller's thread, before Task.Run, to
            // capture its context.
            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            // TaskContinuationOptions.None attaches the continuation whatever the task's outcome,
            // so the continuation inspects IsFaulted itself; CancellationToken.None means it can't
            // be cancelled once queued.
            Task.Run(() => _userProvider.Initialise(selectedApi.Value.AccessToken, selectedApi.Value.TrustedDeviceToken)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    // Read again because the app may have gone to the background while the task
                    // ran. When the continuation was scheduled on the thread pool,
                    // SynchronizationContext.Current is normally null there and this comes out
                    // false.
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    // A background failure goes to onCancelled when one is given; with neither
                    // foreground nor onCancelled, the failure reaches no callback at all.
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    // The dialog shows the unwrapped message, and onError receives that exception
                    // only after the user dismisses it.
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        _platformUi.ShowInformation(context, exception.Message, "Error While Initialising", () => onError?.Invoke(exception));
                    }
                    return;
                }

                // A user with access to neither departments nor projects gets the asset filter set
                // to null before organisations are loaded.
                if (!_userProvider.CanAccessDepartments() && !_userProvider.CanAccessProjects())
                    _assetFilterProvider.SetAssetFilter(null, true);

                // Called only after Initialise succeeded, because UpdateFcmTokens does nothing for
                // an unauthenticated user.
                UpdateFcmTokens();

                // onAssetRequired travels on as LoadOrganisationsPage's onLoadComplete.
                LoadOrganisationsPage(context, isOnline, onError, onOrganisationRequired, onAssetRequired, onCancelled);
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. It reads the saved organisation, calls
        /// onOrganisationRequired when there is none, and otherwise hands the organisation to
        /// SelectOrganisation with the same callbacks. It shows no loader and makes no connectivity
        /// check of its own; isOnline is only passed on.
        /// </summary>
        public void LoadOrganisationsPage(object context, bool isOnline, Action<Exception> onError, Action onOrganisationRequired, Action onLoadComplete, Action onCancelled = null)
        {
            DebugLog("SharedUI: LoadOrganisationsPage");

            Organisation organisation;
            try
            {
                // A throw from either provider call is caught here. The dialog shows the unwrapped
                // message, but onError receives the exception as caught, not unwrapped.
                organisation = _organisationProvider.HasOrganisationBeenSelected() ? _organisationProvider.GetCurrentOrganisation() : null;
            }
            catch (Exception exception)
            {
                _platformUi.ShowInformation(context, GetActualException(exception).Message, "Error While Loading Organisation", () => onError?.Invoke(exception));
                return;
            }

            // A selected flag with a null organisation is handled the same as no selection.
            if (organisation == null)
            {
                onOrganisationRequired?.Invoke();
                return;
            }

            SelectOrganisation(context, isOnline, organisation, onError, onLoadComplete, onCancelled);
        }

        /// <summary>
        /// Makes the newest known FCM token current and records the one it replaces as the last
        /// token. The newest comes from _latestFcmToken, or from storage when that field is null.
        /// Example: current A and newest B leaves last A and current B; a second call with newest B
        /// finds it equal to current and changes nothing, and an empty newest token changes nothing
        /// either.
        /// </summary>
        public void UpdateFcmTokens()
        {
            DebugLog("SharedUI: UpdateFcmTokens");

            // No token changes before login, which is why LoadSelectedApi calls this again once
            // the user has been initialised.
            if (!_userProvider.IsAuthenticated())
                return;

            var latestFcmToken = _latestFcmToken ?? GetCurrentStoredFcmToken();
            var currentFcmToken = _notificationProvider.GetCurrentFcmToken();
            if (string.IsNullOrEmpty(latestFcmToken) || latestFcmToken == currentFcmToken)
                return;

            _notificationProvider.SetLastFcmToken(currentFcmToken);
            _notificationProvider.SetCurrentFcmToken(latestFcmToken);
        }

        /// <summary>
        /// Shows the app info dialog at most once per app version: the running version is compared
        /// with the one saved under CurrentAppVersion, and a different, non-empty version is saved
        /// and opens the dialog. An empty AppVersion never opens it.
        /// </summary>
        public void GenerateWhatsNewPopUp(object context)
        {
            DebugLog("SharedUI: GenerateWhatsNewPopUp");

            var appVersion = _configurationClient.AppVersion;
            if (string.IsNullOrEmpty(appVersion) || appVersion == _stringClient.Load(StorageKeys.CurrentAppVersion))
                return;

            // Saved before the dialog opens, so another call for the same version returns early
            // even while the dialog is still showing.
            _stringClient.Save(StorageKeys.CurrentAppVersion, appVersion);
            _platformUi.ShowBaseAppInfoDialog(context, true);
        }

        #endregion

        #region Assets

        /// <summary>
        /// Loads the asset list from the asset provider on a background task, passing forceRefresh
        /// on, and hands the list to onAssetsLoaded. It shows no loader of its own, unlike most
        /// methods below, so any overlay is the caller's.
        /// </summary>
        public void LoadAssets(object context, bool isOnline, bool forceRefresh, Action<Exception> onError, Action<List<Asset>> onAssetsLoaded, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadAssets");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _assetProvider.LoadAll(forceRefresh)).ContinueWith((response) =>
            {
                // Failure handling used by most methods below: backgrounded, onCancelled if given;
                // foregrounded, authentication failures go straight to onError and other failures
                // through an information dialog; backgrounded without onCancelled, nothing is
                // called.
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    // The task's AggregateException is unwrapped so the dialog and onError see the
                    // provider's own exception.
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        // UserNotAuthenticatedException bypasses the dialog and reaches onError at
                        // once; any other exception shows the fixed text 'Please try again.'
                        // instead of its own message.
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Assets", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    // Result is read only on the success path; on a faulted task reading it would
                    // throw again.
                    onAssetsLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Asks for confirmation first; only after Yes does it check connectivity, show the loader
        /// and call the provider, so isOnline is compared when the user answers, not when the
        /// dialog opens. enable picks the verb everywhere: false gives the title 'Disable Asset?',
        /// the loader 'Disabling Asset' and the error title 'Unable To Disable Asset'.
        /// </summary>
        public void EnableAsset(object context, bool isOnline, int assetId, bool enable, Action<Exception> onError, Action onEnabled, Action onCancelled = null)
        {
            _platformUi.ShowConfirmation(context,
                null,
                (enable ? "Enable" : "Disable") + " Asset?",
                () =>
                {
                    if (_platformUi.DidConnectivityChange(context, isOnline))
                        return;

                    DebugLog("SharedUI: EnableAsset");
                    _platformUi.ShowLoader(context, (enable ? "Enabling" : "Disabling") + " Asset");

                    var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var taskScheduler = inForeground
                        ? TaskScheduler.FromCurrentSynchronizationContext()
                        : TaskScheduler.Current;

                    // EnableAsset returns nothing, so success means only that it didn't throw, and
                    // onEnabled takes no value.
                    Task.Run(() => { _assetProvider.EnableAsset(assetId, enable); }).ContinueWith((response) =>
                    {
                        if (response.IsFaulted)
                        {
                            inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                            var exception = GetActualException(response.Exception);
                            if (inForeground)
                            {
                                if (exception is UserNotAuthenticatedException)
                                {
                                    onError?.Invoke(exception);
                                    return;
                                }
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To " + (enable ? "Enable" : "Disable") + " Asset", () => onError?.Invoke(exception));
                            }
                        }
                        else
                        {
                            onEnabled?.Invoke();
                        }
                    }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
                });
        }

        /// <summary>
        /// Sends assetDetails for assetId through the asset provider and gives the AssetDetailed
        /// the provider returns to onLoaded. showLoader false skips the overlay; this method
        /// doesn't hide the loader on either path.
        /// </summary>
        public void UpdateAssetDetails(object context, bool isOnline, int assetId, AssetDetails assetDetails, Action<Exception> onError, Action<AssetDetailed> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: UpdateAssetDetails");

            if (showLoader)
                _platformUi.ShowLoader(context, "Updating Asset Details");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _assetProvider.UpdateAssetDetails(assetId, assetDetails)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Update Asset Details", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Loads the departments and projects the user may filter by on a background task, then
        /// opens the platform filter dialog with them, the current asset filter and the caller's
        /// callbacks. It takes no isOnline, makes no connectivity check and has no onCancelled, so
        /// a failure while backgrounded reaches no callback.
        /// </summary>
        public void ShowAssetFilterDialog(object context, Action<Exception> onError, Action confirmCallback, Action denyCallback = null, bool setAssetFilterAsCurrent = true)
        {
            DebugLog("SharedUI: ShowAssetFilterDialog");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() =>
            {
                // Each list is fetched only when the user's permission and the organisation's
                // feature both allow it; otherwise an empty list is used and no request is made.
                // Example: department access in an organisation without department functionality
                // gives an empty department list, while projects are still loaded if both project
                // checks pass.
                var departments = _userProvider.CanAccessDepartments() && _organisationProvider.HasDepartmentFunctionality()
                    ? _departmentProvider.LoadForOrganisation()
                    : new List<Department>();
                var projects = _userProvider.CanAccessProjects() && _organisationProvider.HasProjectFunctionality()
                    ? _projectProvider.LoadForOrganisation()
                    : new List<Project>();

                // Departments travel as Key and projects as Value, and are read back in that order
                // when the dialog opens.
                return new KeyValuePair<List<Department>, List<Project>>(departments, projects);
            }).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Asset Filters", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    // This method doesn't apply a chosen filter itself; confirmCallback,
                    // denyCallback and setAssetFilterAsCurrent go to the dialog unchanged.
                    _platformUi.ShowAssetFilterDialog(context, "Filter Assets", response.Result.Key, response.Result.Value, _assetFilterProvider.GetCurrentAssetFilter(), confirmCallback, denyCallback, setAssetFilterAsCurrent);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        #endregion

        #region Readings and telemetry

        /// <summary>
        /// Loads all readings for assetId from the reading provider, passing forceRefresh on, and
        /// gives the list to onLoaded. Failures are handled as in LoadAssets, with the generic
        /// message.
        /// </summary>
        public void LoadAssetReadings(object context, bool isOnline, int assetId, Action<Exception> onError, Action<List<AssetReading>> onLoaded, Action onCancelled = null, bool forceRefresh = false, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadAssetReadings");

            // showLoader false lets a caller reload without the overlay; neither path in this
            // method hides the loader.
            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Asset Readings");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _assetReadingProvider.LoadAllAssetReadings(assetId, forceRefresh)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Asset Readings", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Saves assetReading through the reading provider and passes the list it returns to
        /// onLoaded. Unlike the loaders, a foreground failure shows the exception's own message
        /// instead of 'Please try again.'
        /// </summary>
        public void CaptureAssetReading(object context, bool isOnline, AssetReading assetReading, Action<Exception> onError, Action<List<AssetReading>> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: CaptureAssetReading");

            if (showLoader)
                _platformUi.ShowLoader(context, "Capturing Asset Reading");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _assetReadingProvider.CaptureAssetReading(assetReading)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        // The provider's message reaches the user as is.
                        _platformUi.ShowInformation(context, exception.Message, "Unable To Capture Asset Reading", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Deletes assetReading and gives onLoaded the list the provider returns afterwards; as
        /// with capturing, a foreground failure shows the exception's own message.
        /// </summary>
        public void DeleteAssetReading(object context, bool isOnline, AssetReading assetReading, Action<Exception> onError, Action<List<AssetReading>> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: DeleteAssetReading");

            if (showLoader)
                _platformUi.ShowLoader(context, "Deleting Asset Reading");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _assetReadingProvider.DeleteAssetReading(assetReading)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, exception.Message, "Unable To Delete Asset Reading", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Loads the IO mappings for assetId from the telemetry provider; an AssetIOBaseMap from
        /// this list is what LoadAssetIOData takes to fetch that input's data.
        /// </summary>
        public void LoadAssetIOMappings(object context, bool isOnline, int assetId, Action<Exception> onError, Action<List<AssetIOBaseMap>> onLoaded, Action onCancelled = null, bool forceRefresh = false, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadAssetIOMappings");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Asset Inputs");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _assetTelemetryProvider.LoadAssetIOMap(assetId)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Asset Inputs", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Fetches data for one mapping of assetId between startDate and endDate. The dates go to
        /// the telemetry provider unchanged, so their kind and order are whatever the caller
        /// supplies.
        /// </summary>
        public void LoadAssetIOData(object context, bool isOnline, int assetId, AssetIOBaseMap assetIOBaseMap, DateTime startDate, DateTime endDate, Action<Exception> onError, Action<List<AssetIOData>> onLoaded, Action onCancelled = null, bool forceRefresh = false, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadAssetIOData");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Asset Input Data");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _assetTelemetryProvider.LoadAssetIOData(assetId, assetIOBaseMap, startDate, endDate)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Asset Input Data", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        #endregion

        #region Trips

        /// <summary>
        /// Sets a trip as business when isBusiness is true, through AssignDesignation, and passes
        /// the provider's boolean to onUpdated, which runs only when the call didn't throw.
        /// </summary>
        public void UpdateTripDesignation(object context, bool isOnline, int tripId, bool isBusiness, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: UpdateTripDesignation");

            if (showLoader)
                _platformUi.ShowLoader(context, "Updating Trip Designation");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _tripProvider.AssignDesignation(tripId, isBusiness)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Update Trip Designation", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onUpdated?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Sends comment for tripId unchanged to AssignComment; onUpdated receives the provider's
        /// boolean.
        /// </summary>
        public void UpdateTripComment(object context, bool isOnline, int tripId, string comment, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: UpdateTripComment");

            if (showLoader)
                _platformUi.ShowLoader(context, "Updating Trip Comment");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _tripProvider.AssignComment(tripId, comment)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Update Trip Comment", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onUpdated?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        #endregion

        #region Tagged assets, geofences and geocoding

        /// <summary>
        /// Reloads tagged assets without the loader by calling LoadAllTaggedAssets with showLoader
        /// false and onRefreshed as its onLoaded.
        /// </summary>
        public void RefreshTaggedAsset(object context, bool isOnline, bool forceRefresh, Action<Exception> onError, Action<List<TaggedAssetDetailed>> onRefreshed, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            // Connectivity was checked above and is checked again inside this call, with the same
            // isOnline.
            LoadAllTaggedAssets(context, isOnline, forceRefresh, onError, onRefreshed, onCancelled, false);
        }

        /// <summary>
        /// Loads all tagged assets from the tagged-asset provider, passing forceRefresh on, and
        /// gives the v2 TaggedAssetDetailed list to onLoaded.
        /// </summary>
        public void LoadAllTaggedAssets(object context, bool isOnline, bool forceRefresh, Action<Exception> onError, Action<List<TaggedAssetDetailed>> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadAllTaggedAssets");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Tagged Assets");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _taggedAssetProvider.LoadAllTaggedAssets(forceRefresh)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Tagged Assets", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Loads one tagged asset by taggedAssetId. It is the only loader in this file that checks
        /// for a null result: in the foreground a null shows an error dialog and then calls onError
        /// with a new Exception; in the background a null calls nothing, not even onCancelled.
        /// </summary>
        public void LoadDetailedTaggedAsset(object context, bool isOnline, int taggedAssetId, bool forceRefresh, Action<Exception> onError, Action<TaggedAssetDetailed> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadDetailedTaggedAsset");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Tagged Asset");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _taggedAssetProvider.LoadDetailedTaggedAsset(taggedAssetId, forceRefresh)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Tagged Asset", () => onError?.Invoke(exception));
                    }
                }
                else if (response.Result == null)
                {
                    // Foreground state is read afresh for the null case, as it is for failures.
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (inForeground)
                        _platformUi.ShowInformation(context, "Please try again.", "Error While Loading Tagged Asset", () => onError?.Invoke(new Exception("Tagged asset request returned null")));
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Loads the geofences with no loader, no forceRefresh and no input beyond the callbacks;
        /// the list goes to onLoaded.
        /// </summary>
        public void LoadGeoFences(object context, bool isOnline, Action<Exception> onError, Action<List<GeoFence>> onLoaded, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadGeoFences");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _geoFenceProvider.LoadGeoFences()).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Geofences", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Fetches the geocoding key from the geocoding provider with no loader shown; the string
        /// goes to onGeocodingApiKeyLoaded.
        /// </summary>
        public void LoadGeocodingApiKey(object context, bool isOnline, Action<Exception> onError, Action<string> onGeocodingApiKeyLoaded, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadGeocodingApiKey");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _geocodingProvider.LoadGeocodingApiKey()).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Geocoding Key", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onGeocodingApiKeyLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Resolves query to a GeocodingAddress, with query and token passed unchanged to the
        /// provider and no loader shown.
        /// </summary>
        public void LoadGeocodingAddress(object context, bool isOnline, string query, string token, Action<Exception> onError, Action<GeocodingAddress> onGeocodingAddressLoaded, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadGeocodingAddress");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _geocodingProvider.LoadGeocodingAddress(query, token)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Address", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onGeocodingAddressLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        #endregion

        #region Checklists

        /// <summary>
        /// Loads checklists for version through the checklist provider, passing forceRefresh on;
        /// onLoaded receives a ChecklistTemplatesVersioned.
        /// </summary>
        public void LoadChecklists(object context, bool isOnline, int version, bool forceRefresh, Action<Exception> onError, Action<ChecklistTemplatesVersioned> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadChecklists");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Checklists");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistProvider.LoadChecklists(version, forceRefresh)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Checklists", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Passes organisationId and the templatesRequired ids to LoadChecklistTemplatesForUser
        /// with forceRefresh; the result has the same ChecklistTemplatesVersioned type as
        /// LoadChecklists, so one handler can take either.
        /// </summary>
        public void LoadChecklistsTemplates(object context, bool isOnline, int organisationId, int[] templatesRequired, bool forceRefresh, Action<Exception> onError, Action<ChecklistTemplatesVersioned> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadChecklistsTemplates");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Checklist Templates");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistProvider.LoadChecklistTemplatesForUser(organisationId, templatesRequired, forceRefresh)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Checklist Templates", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Loads submissions for assetId between startDateUtc and endDateUtc; the names mark both
        /// dates as UTC, and they reach the provider without conversion.
        /// </summary>
        public void LoadChecklistSubmissionsByAsset(object context, bool isOnline, int assetId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh, Action<Exception> onError, Action<List<ChecklistSubmission>> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadChecklistSubmissionsByAsset");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Checklist Submissions");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistProvider.LoadChecklistSubmissionsForAsset(assetId, startDateUtc, endDateUtc, forceRefresh)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Checklist Submissions", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// The template counterpart of LoadChecklistSubmissionsByAsset: checklistSubmissionId is
        /// what LoadChecklistSubmissionsForTemplate receives as its first argument, with the same
        /// UTC date range and forceRefresh.
        /// </summary>
        public void LoadChecklistSubmissionsByTemplate(object context, bool isOnline, int checklistSubmissionId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh, Action<Exception> onError, Action<List<ChecklistSubmission>> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadChecklistSubmissionsByTemplate");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Checklist Submissions");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistProvider.LoadChecklistSubmissionsForTemplate(checklistSubmissionId, startDateUtc, endDateUtc, forceRefresh)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Checklist Submissions", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Loads a single submission. All four ids are nullable and all are handed to
        /// LoadChecklistSubmissionForAsset, so which combination identifies the submission is
        /// decided by the provider.
        /// </summary>
        public void LoadChecklistSubmission(object context, bool isOnline, int? checklistSubmissionId, int? organisationId, int? checklistTemplateId, int? assetId, bool forceRefresh, Action<Exception> onError, Action<ChecklistSubmission> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadChecklistSubmission");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Checklist Submission");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistProvider.LoadChecklistSubmissionForAsset(checklistSubmissionId, organisationId, checklistTemplateId, assetId, forceRefresh)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Checklist Submission", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Lists the pending checklist submissions. It takes no isOnline and makes no connectivity
        /// check, so it runs whether or not the device is online; the rest follows the shared
        /// pattern.
        /// </summary>
        public void LoadSubmissionRequests(object context, Action<Exception> onError, Action<List<ChecklistSubmissionRequest>> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            DebugLog("SharedUI: LoadSubmissionRequests");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Pending Checklists");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistProvider.LoadSubmissionRequests()).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Pending Checklists", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Uploads the pending checklists through the checklist provider; onUploaded gets the
        /// provider's boolean.
        /// </summary>
        public void UploadPendingChecklists(object context, bool isOnline, Action<Exception> onError, Action<bool> onUploaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: UploadPendingChecklists");

            if (showLoader)
                _platformUi.ShowLoader(context, "Uploading Pending Checklists");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistProvider.UploadPendingChecklists()).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Upload Pending Checklists", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onUploaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Clears the pending checklists with no confirmation step in this method; onCleared gets
        /// the provider's boolean.
        /// </summary>
        public void ClearPendingChecklists(object context, bool isOnline, Action<Exception> onError, Action<bool> onCleared, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: ClearPendingChecklists");

            if (showLoader)
                _platformUi.ShowLoader(context, "Clearing Pending Checklists");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistProvider.ClearPendingChecklists()).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Clear Pending Checklists", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onCleared?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        #endregion

        #region Checklist documents

        /// <summary>
        /// First of the three document steps, whose types chain: this returns a ChecklistFileUrl
        /// list for checklistFileIds, LoadHttpContentsOfChecklistFiles turns it into downloaded
        /// contents keyed by id, and SaveHttpsContentToPath writes those contents to disk.
        /// </summary>
        public void LoadChecklistFileURLs(object context, bool isOnline, int organisationId, int[] checklistFileIds, Action<Exception> onError, Action<List<ChecklistFileUrl>> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadChecklistFileURLs");

            if (showLoader)
                _platformUi.ShowLoader(context, "Loading Checklist Documents");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistFileProvider.LoadChecklistFileURLs(organisationId, checklistFileIds)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Checklist Documents", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Downloads the content behind each URL; each pair keys an HttpContent by an int id, and
        /// the list is what SaveHttpsContentToPath takes next.
        /// </summary>
        public void LoadHttpContentsOfChecklistFiles(object context, bool isOnline, List<ChecklistFileUrl> checklistFileUrls, Action<Exception> onError, Action<List<KeyValuePair<int, HttpContent>>> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LoadHttpContentsOfChecklistFiles");

            if (showLoader)
                _platformUi.ShowLoader(context, "Downloading Checklist Documents");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistFileProvider.LoadDocumentHttpContentsWithIds(checklistFileUrls)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Download Checklist Documents", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Writes the downloaded contents under rootFilePath, together with the matching
        /// ChecklistFile records, through the file provider; onLoaded gets the provider's boolean.
        /// </summary>
        public void SaveHttpsContentToPath(object context, bool isOnline, string rootFilePath, List<KeyValuePair<int, HttpContent>> httpContentList, List<ChecklistFile> selectedChecklistFiles, Action<Exception> onError, Action<bool> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: SaveHttpsContentToPath");

            if (showLoader)
                _platformUi.ShowLoader(context, "Saving Checklist Documents");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _checklistFileProvider.SaveHttpsContentToPath(rootFilePath, httpContentList, selectedChecklistFiles)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        // Here every foreground failure, authentication failures included, goes
                        // through the 'Unable To Save Checklist Documents' dialog before onError.
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Save Checklist Documents", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Picks the files to download: all of them when forceRefresh is true, otherwise those
        /// whose expected copy under FileSystem.AppDataDirectory is missing or has the wrong size.
        /// A null list gives null, and an empty list an empty one. Runs synchronously on the
        /// caller's thread, including the file system checks.
        /// </summary>
        public List<ChecklistFile> GetMissingDocumentsFromChecklistFiles(object context, List<ChecklistFile> checklistFilesList, bool forceRefresh)
        {
            DebugLog("SharedUI: GetMissingDocumentsFromChecklistFiles");

            // Example: a 2048-byte file whose local copy is 1000 bytes is returned; one whose copy
            // is 2048 bytes is left out; with forceRefresh both are returned and no file is
            // checked.
            return checklistFilesList?
                .Where(f => forceRefresh || !VerifyLocalDocument(GenerateChecklistDocumentLocalFilePath(FileSystem.AppDataDirectory, f), f.FileSize))
                .ToList();
        }

        /// <summary>
        /// A copy counts only when the path is non-empty, the file exists and its byte length
        /// equals queriedFileSize; contents are not compared, so any file of the right size passes.
        /// </summary>
        public bool VerifyLocalDocument(string filePath, int queriedFileSize)
        {
            return !string.IsNullOrEmpty(filePath) && File.Exists(filePath) && new FileInfo(filePath).Length == queriedFileSize;
        }

        /// <summary>
        /// Builds the local path from id, name and DateTimeModifiedUtcSeconds, so a new
        /// modification time gives a new file name and the older copy is no longer matched. An
        /// empty root or null file gives an empty string, which VerifyLocalDocument treats as not
        /// present.
        /// </summary>
        public string GenerateChecklistDocumentLocalFilePath(string rootFilePath, ChecklistFile checklistFile)
        {
            if (string.IsNullOrEmpty(rootFilePath) || checklistFile == null)
                return string.Empty;

            string fileExtension;
            switch ((ChecklistFileTypeEnum)checklistFile.FileTypeId)
            {
                case ChecklistFileTypeEnum.JPG:
                    fileExtension = ".jpg";
                    break;
                case ChecklistFileTypeEnum.PNG:
                    fileExtension = ".png";
                    break;
                case ChecklistFileTypeEnum.PDF:
                    fileExtension = ".pdf";
                    break;
                // Any other type id is stored with .txt.
                default:
                    fileExtension = ".txt";
                    break;
            }

            // Example: id 12, name 'manual', DateTimeModifiedUtcSeconds 500 and type PDF give
            // rootFilePath combined with '12-manual-500.pdf'. The name is inserted as stored.
            return Path.Combine(rootFilePath, $"{checklistFile.ChecklistFileId}-{checklistFile.Name}-{checklistFile.DateTimeModifiedUtcSeconds}{fileExtension}");
        }

        #endregion

        #region Dispatch

        /// <summary>
        /// Puts the user on dispatch duty for assetId. The foreground failure dialog shows the
        /// exception's own message. On success this method hides the loader itself before onLoaded,
        /// which the loading methods above don't do.
        /// </summary>
        public void LogOnForDispatch(object context, bool isOnline, int assetId, Action<Exception> onError, Action onLoaded = null, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LogOnForDispatch");
            _platformUi.ShowLoader(context, "Logging On For Dispatch");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => { _dispatchProvider.LogOnForDuty(assetId); }).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, exception.Message, "Unable To Log On For Dispatch", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    _platformUi.HideLoader();
                    onLoaded?.Invoke();
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Takes the user off dispatch duty with no confirmation of its own;
        /// CheckDispatchStatusBeforeProceeding and EvaluateDispatchDutyTimer ask first and pass
        /// their continuation as the error, success and cancel callbacks.
        /// </summary>
        public void LogOffDispatch(object context, bool isOnline, Action<Exception> onError, Action onLoaded, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog("SharedUI: LogOffDispatch");
            _platformUi.ShowLoader(context, "Logging Off Dispatch");

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => { _dispatchProvider.LogOffDuty(); }).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !inForeground)
                    {
                        onCancelled.Invoke();
                        return;
                    }
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, exception.Message, "Unable To Log Off Dispatch", () => onError?.Invoke(exception));
                    }
                }
                else
                {
                    _platformUi.HideLoader();
                    onLoaded?.Invoke();
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// Each dispatch action from here to CompleteDispatchRequest is one target state for
        /// ChangeDispatchRequestState: Read, Accepted, InProgress, Accepted again when pausing, and
        /// Completed. Completion, cancellation and rejection pass shouldDeleteOnSuccess true; the
        /// rest pass false. onError here takes no exception.
        /// </summary>
        public void ReadDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null)
        {
            ChangeDispatchRequestState(context, isOnline, dispatchRequestId, DestinationDispatchStateEnum.Read, false, string.Empty, "Reading Dispatch Request", onLoaded, onError);
        }

        public void AcceptDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null)
        {
            ChangeDispatchRequestState(context, isOnline, dispatchRequestId, DestinationDispatchStateEnum.Accepted, false, string.Empty, "Accepting Dispatch Request", onLoaded, onError);
        }

        public void BeginDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null)
        {
            ChangeDispatchRequestState(context, isOnline, dispatchRequestId, DestinationDispatchStateEnum.InProgress, false, string.Empty, "Beginning Dispatch Request", onLoaded, onError);
        }

        public void PauseDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null)
        {
            // A paused request goes back to accepted, from where it can be begun again
            ChangeDispatchRequestState(context, isOnline, dispatchRequestId, DestinationDispatchStateEnum.Accepted, false, string.Empty, "Pausing Dispatch Request", onLoaded, onError);
        }

        public void CompleteDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null)
        {
            ChangeDispatchRequestState(context, isOnline, dispatchRequestId, DestinationDispatchStateEnum.Completed, true, string.Empty, "Completing Dispatch Request", onLoaded, onError);
        }

        /// <summary>
        /// Moves a request to Cancelled with shouldDeleteOnSuccess true. shouldForceCancel skips
        /// the confirmation; otherwise the change waits for Yes, and No calls onCancelled without
        /// contacting the provider.
        /// </summary>
        public void CancelDispatchRequest(object context, bool isOnline, int dispatchRequestId, bool shouldForceCancel, Action onLoaded, Action onError = null, Action onCancelled = null)
        {
            if (shouldForceCancel)
            {
                ChangeDispatchRequestState(context, isOnline, dispatchRequestId, DestinationDispatchStateEnum.Cancelled, true, string.Empty, "Removing Dispatch Request", onLoaded, onError);
                return;
            }

            _platformUi.ShowConfirmation(context,
                null,
                "Remove Cancelled Dispatch Request?",
                () => ChangeDispatchRequestState(context, isOnline, dispatchRequestId, DestinationDispatchStateEnum.Cancelled, true, string.Empty, "Removing Dispatch Request", onLoaded, onError),
                onCancelled);
        }

        /// <summary>
        /// Moves a request to Rejected. reason is both the message of the confirmation and the text
        /// sent with the state change; shouldForceRejection skips the confirmation.
        /// </summary>
        public void RejectDispatchRequest(object context, bool isOnline, int dispatchRequestId, string reason, bool shouldForceRejection, Action onLoaded, Action onError = null, Action onCancelled = null)
        {
            if (shouldForceRejection)
            {
                ChangeDispatchRequestState(context, isOnline, dispatchRequestId, DestinationDispatchStateEnum.Rejected, true, reason, "Rejecting Dispatch Request", onLoaded, onError);
                return;
            }

            _platformUi.ShowConfirmation(context,
                reason,
                "Reject Dispatch Request?",
                () => ChangeDispatchRequestState(context, isOnline, dispatchRequestId, DestinationDispatchStateEnum.Rejected, true, reason, "Rejecting Dispatch Request", onLoaded, onError),
                onCancelled);
        }

        /// <summary>
        /// Sends a comment by sending the request's current DispatchState again with its Reason as
        /// the text, so the state stays the same and the reason is what travels. dispatchRequest
        /// must not be null, since its fields are read before the connectivity check.
        /// </summary>
        public void SendDispatchComment(object context, bool isOnline, DispatchRequest dispatchRequest, Action onLoaded, Action onError = null, Action onCancelled = null)
        {
            ChangeDispatchRequestState(context, isOnline, dispatchRequest.DestinationRequestId, dispatchRequest.DispatchState, false, dispatchRequest.Reason, "Sending Dispatch Comment", onLoaded, onError);
        }

        /// <summary>
        /// Asks an on-duty user whose duty timer has run out whether to stay. Staying resets the
        /// timer and calls onRemainOnDuty; leaving calls LogOffDispatch with onLogOffDuty as its
        /// error, success and cancel callbacks, so it runs after a log-off that succeeds, fails in
        /// the foreground or fails in the background.
        /// </summary>
        public void EvaluateDispatchDutyTimer(object context, bool isOnline, Action onLogOffDuty, Action onRemainOnDuty = null)
        {
            DebugLog("SharedUI: EvaluateDispatchDutyTimer");

            // Off duty, or while EvaluateDutyTimer reports false, nothing is shown.
            if (!_dispatchProvider.IsUserLoggedOnForDuty() || !_dispatchProvider.EvaluateDutyTimer())
                return;

            // shouldCancelOnOutsideTouch false keeps a tap outside from dismissing the dialog, so
            // one of the two options has to be picked.
            _platformUi.ShowConfirmation(context,
                "You have been logged on for dispatch duty for more than 12 hours. Current dispatch requests will be rejected if you log off.",
                "Remain On Duty?",
                () =>
                {
                    _dispatchProvider.ResetDutyTimer();
                    onRemainOnDuty?.Invoke();
                },
                () => LogOffDispatch(context, isOnline, ex => onLogOffDuty?.Invoke(), onLogOffDuty, onLogOffDuty),
                shouldCancelOnOutsideTouch: false,
                yesOption: "Remain On Duty",
                noOption: "Log Off");
        }

        /// <summary>
        /// Configures the dispatch status element with two actions. Off duty both are null. On duty
        /// the first opens the dispatch page and the second runs the duty-timer check, which
        /// configures this element again after a log-off and opens the dispatch page when the user
        /// stays.
        /// </summary>
        public void ConfigureDispatchStatusIcon(object context, bool isOnline, object dispatchStatusElement)
        {
            if (!_dispatchProvider.IsUserLoggedOnForDuty())
            {
                _platformUi.ConfigureDispatchStatus(context, dispatchStatusElement, null, null);
                return;
            }

            // The log-off branch calls this method again; if the provider now reports the user off
            // duty, both actions are cleared.
            _platformUi.ConfigureDispatchStatus(context,
                dispatchStatusElement,
                () => _platformUi.NavigateToDispatchPage(context),
                () => EvaluateDispatchDutyTimer(context, isOnline,
                    () => ConfigureDispatchStatusIcon(context, isOnline, dispatchStatusElement),
                    () => _platformUi.NavigateToDispatchPage(context)));
        }

        /// <summary>
        /// Runs onProceed at once when off duty. On duty, it asks to log off first and proceeds
        /// after the log-off succeeds, fails or fails in the background; choosing No passes no
        /// action, so onProceed doesn't run and the user stays on duty.
        /// </summary>
        public void CheckDispatchStatusBeforeProceeding(object context, bool isOnline, Action onProceed)
        {
            if (!_dispatchProvider.IsUserLoggedOnForDuty())
            {
                onProceed?.Invoke();
                return;
            }

            _platformUi.ShowConfirmation(context,
                "Current dispatch requests will be rejected",
                "Log off duty?",
                () => LogOffDispatch(context, isOnline, ex => onProceed?.Invoke(), onProceed, onProceed));
        }

        /// <summary>
        /// Stores the notification with NotificationManager, from where
        /// HandleDispatchRequestNotification's chain later fetches pending notifications by type.
        /// </summary>
        public void RegisterPendingDispatchNotification(Notification notification)
        {
            DebugLog("SharedUI: RegisterPendingDispatchNotification");

            NotificationManager.SetPendingNotification(notification);
        }

        /// <summary>
        /// Handles one dispatch push notification and then moves to the next pending one. A new
        /// request with an asset id while off duty offers to log on for duty first. Otherwise the
        /// request or cancellation is registered with the dispatch provider on a background task,
        /// after which the open dispatch page is refreshed or a dialog tells the user.
        /// </summary>
        public void HandleDispatchRequestNotification(object context, Notification notification, Action<object, Notification> iterativeDispatchNotificationHandler, Action onLogOnForDuty = null, Action onRequestRejected = null, Action onRequestCancelled = null)
        {
            DebugLog("SharedUI: HandleDispatchRequestNotification");

            // This entry point gets no isOnline from its caller, so it reads current connectivity
            // itself.
            var isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;
            var isCancellation = notification.TypeId == (int)PushNotificationTypes.DestinationDispatchCancellation;

            // Finishes this notification: it is removed from the pending store and the next
            // pending one, a request before a cancellation, goes to the iterator callback. Every
            // ending path below calls this except a connectivity change caught inside
            // LogOnForDispatch. Passing null to DispatchRequestNotificationIterator ends the
            // chain.
            Action onHandled = () =>
            {
                NotificationManager.ClearPendingNotification(notification);
                iterativeDispatchNotificationHandler?.Invoke(context,
                    NotificationManager.GetPendingNotificationByType(PushNotificationTypes.DestinationDispatchRequest) ??
                    NotificationManager.GetPendingNotificationByType(PushNotificationTypes.DestinationDispatchCancellation));
            };

            // Cancellations, and requests without an AssetId, skip the log-on offer and go
            // straight to registration even when off duty.
            if (!isCancellation && !_dispatchProvider.IsUserLoggedOnForDuty() && notification.AssetId.HasValue)
            {
                _platformUi.ShowConfirmation(context,
                    notification.Message + "\n\nLog on for dispatch duty to receive this request?",
                    notification.Title ?? "New Dispatch Request",
                    () => LogOnForDispatch(context, isOnline, notification.AssetId.Value, ex => onHandled(), () =>
                    {
                        onLogOnForDuty?.Invoke();
                        // Handles the same notification again: if the provider now reports the
                        // user on duty it goes to registration, otherwise the log-on offer shows
                        // again.
                        HandleDispatchRequestNotification(context, notification, iterativeDispatchNotificationHandler, onLogOnForDuty, onRequestRejected, onRequestCancelled);
                    }, onHandled),
                    () =>
                    {
                        onRequestRejected?.Invoke();
                        onHandled();
                    });
                return;
            }

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() =>
            {
                if (isCancellation)
                    _dispatchProvider.RegisterCancelledDispatchRequest(notification);
                else
                    _dispatchProvider.RegisterNewDispatchRequest(notification);
            }).ContinueWith((response) =>
            {
                // Unlike the other continuations, a failure here shows the dialog whatever the
                // foreground state, and onHandled runs when it closes.
                if (response.IsFaulted)
                {
                    var exception = GetActualException(response.Exception);
                    _platformUi.ShowInformation(context, exception.Message, "Unable To Register Dispatch Request", onHandled);
                    return;
                }

                // onRequestCancelled runs for each successfully registered cancellation, before
                // any page refresh or dialog.
                if (isCancellation)
                    onRequestCancelled?.Invoke();

                // When RefreshDispatchPage returns true the notification is finished without a
                // dialog.
                if (_platformUi.RefreshDispatchPage(context))
                {
                    onHandled();
                    return;
                }

                // A cancellation with no page refreshed is announced in an information dialog
                // instead.
                if (isCancellation)
                {
                    _platformUi.ShowInformation(context, notification.Message, notification.Title ?? "Dispatch Request Cancelled", onHandled);
                    return;
                }

                // 'View' opens the dispatch page and finishes; 'Later' finishes without
                // navigating. Either way the chain moves on to the next pending notification.
                _platformUi.ShowConfirmation(context,
                    notification.Message,
                    notification.Title ?? "New Dispatch Request",
                    () =>
                    {
                        _platformUi.NavigateToDispatchPage(context);
                        onHandled();
                    },
                    onHandled,
                    yesOption: "View",
                    noOption: "Later");
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Shared by every dispatch state action: checks connectivity, shows the given loader text,
        /// and calls ChangeDispatchState with the target state, delete flag and reason, passing
        /// false as the fourth argument. Foreground authentication failures go to the platform's
        /// unauthorized handler, other foreground failures show the exception's message and then
        /// call onError, and background failures call onError directly. Success hides the loader
        /// before onLoaded.
        /// </summary>
        private void ChangeDispatchRequestState(object context, bool isOnline, int dispatchRequestId, DestinationDispatchStateEnum dispatchState, bool shouldDeleteOnSuccess, string reason, string loaderMessage, Action onLoaded, Action onError)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
                return;

            DebugLog($"SharedUI: ChangeDispatchRequestState {dispatchState}");
            _platformUi.ShowLoader(context, loaderMessage);

            var inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var taskScheduler = inForeground
                ? TaskScheduler.FromCurrentSynchronizationContext()
                : TaskScheduler.Current;

            Task.Run(() => _dispatchProvider.ChangeDispatchState(dispatchRequestId, dispatchState, shouldDeleteOnSuccess, false, reason)).ContinueWith((response) =>
            {
                if (response.IsFaulted)
                {
                    inForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    var exception = GetActualException(response.Exception);
                    if (inForeground)
                    {
                        if (exception is UserNotAuthenticatedException)
                        {
                            // onError is not called for an authentication failure; the platform
                            // handler takes it instead.
                            _platformUi.HandleUnauthorizedException(context, exception);
                            return;
                        }
                        _platformUi.ShowInformation(context, exception.Message, "Unable To Update Dispatch Request", () => onError?.Invoke());
                        return;
                    }
                    // A background failure calls onError directly with no dialog; this helper has
                    // no onCancelled.
                    onError?.Invoke();
                }
                else
                {
                    _platformUi.HideLoader();
                    onLoaded?.Invoke();
                }
            }, CancellationToken.None, TaskContinuationOptions.None, taskScheduler);
        }

        /// <summary>
        /// One step of the notification chain: a null notification ends it and clears
        /// _isCheckingNotification; any other sets the flag and handles that notification, passing
        /// this method as the next-step handler so the chain runs until nothing is pending.
        /// </summary>
        private void DispatchRequestNotificationIterator(object context, Notification notification)
        {
            _isCheckingNotification = notification != null;
            if (notification == null)
                return;

            // Posted to the main thread, where the handler's dialogs can be shown, instead of
            // running on the current stack.
            MainThread.BeginInvokeOnMainThread(() => HandleDispatchRequestNotification(context, notification, DispatchRequestNotificationIterator));
        }

        /// <summary>
        /// Decides how login continues from the APIs the user's credentials matched: none, or a
        /// null list, is an authentication error; exactly one goes straight to LoadSelectedApi with
        /// the one-entry map; more than one asks the caller to pick through onApiRequired.
        /// </summary>
        private void LoadApis(object context, bool isOnline, bool isAutoLoginAttempt, Action<Exception> onError, Action onApiRequired, Action onOrganisationRequired, Action onLoadComplete, Action onCancelled, Action<bool, bool> onOtpRequired, Action onPasswordRequired)
        {
            DebugLog("SharedUI: LoadApis");

            var userApisAndTokens = _apiProvider.UserApisAndTokens;
            if (userApisAndTokens == null || userApisAndTokens.Count == 0)
            {
                onError?.Invoke(new UserNotAuthenticatedException("Unable to login with the provided credentials"));
                return;
            }

            if (userApisAndTokens.Count == 1)
            {
                // onLoadComplete takes the place of LoadSelectedApi's onAssetRequired, which
                // passes it on as the organisation step's completion callback.
                LoadSelectedApi(context, isOnline, userApisAndTokens, isAutoLoginAttempt, onError, onOrganisationRequired, onLoadComplete, onCancelled, onOtpRequired, onPasswordRequired);
                return;
            }

            onApiRequired?.Invoke();
        }

        /// <summary>
        /// Unwraps up to two levels: with no inner exception the same exception comes back,
        /// otherwise the inner's inner if there is one, else the inner. Example: AggregateException
        /// wrapping HttpRequestException wrapping SocketException yields the SocketException;
        /// AggregateException wrapping only InvalidOperationException yields the
        /// InvalidOperationException. ex must not be null.
        /// </summary>
        private static Exception GetActualException(Exception ex)
        {
            if (ex.InnerException == null)
            {
                return ex;
            }

            return ex.InnerException.InnerException ?? ex.InnerException;
        }

        /// <summary>
        /// Same context test as the inline code above but without the IsForeground check, and with
        /// TaskScheduler.Default as the fallback instead of TaskScheduler.Current.
        /// </summary>
        private static TaskScheduler GetTaskScheduler()
        {
            return SynchronizationContext.Current != null ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Default;
        }

        /// <summary>
        /// Each 'SharedUI:' trace goes to ILogger.LogEvent; with the Android Logger in this
        /// document that becomes an App Center Analytics event, not a local log line.
        /// </summary>
        private void DebugLog(string message)
        {
            _logger.LogEvent(message);
        }

        #endregion
    }
}
