/*
 * Runs the app's start-up, sign-in and data-loading flows by calling the provider objects and
 * reporting each outcome through callbacks supplied by the caller. Most operations run provider
 * work in Task.Run and handle the result in a continuation. That continuation runs on the UI
 * synchronization context when one exists and the app is in the foreground, and otherwise on the
 * current scheduler. Start-up goes StartApplication, then InitialiseUser, then
 * LoadOrganisationsPage, and sign-in goes AuthenticateUser, then LoadApis. Failures show a dialog
 * only while in the foreground, then reach onError. If the app was backgrounded and onCancelled
 * was given, onCancelled runs instead.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DrataNix.Api.Model;
using DrataNix.Api.Model.v2;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Storage.Interface;
using Xamarin.Essentials;
using ZXing;
using ZXing.QrCode;
using Organisation = DrataNix.Api.Model.v2.Organisation;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;

namespace DrataNix.Mobile.Ui
{
    public partial class SharedUi : ISharedUi
    {
        #region Fields

        /// <summary>
        /// Every provider field is readonly, so it is set once in the constructor and only read
        /// after that.
        /// </summary>
        private readonly IUserProvider _userProvider;
        private readonly IOrganisationProvider _organisationProvider;
        private readonly IFavouriteProvider _favouriteProvider;
        private readonly IApiProvider _apiProvider;
        private readonly IConfigurationClient _configurationClient;
        private readonly IStringClient _stringClient;
        private readonly IAssetProvider _assetProvider;
        private readonly IPlatformUi _platformUi;
        private readonly IAssetExpenseProvider _assetExpenseProvider;
        private readonly IAssetExpenseTypeProvider _assetExpenseTypeProvider;
        private readonly IAssetReadingProvider _assetReadingProvider;
        private readonly IAssetTelemetryProvider _assetTelemetryProvider;
        private readonly IDriverProvider _driverProvider;
        private readonly IProjectProvider _projectProvider;
        private readonly IDepartmentProvider _departmentProvider;
        private readonly INotificationProvider _notificationProvider;
        private readonly ITripProvider _tripProvider;
        private readonly IChecklistProvider _checklistProvider;
        private readonly IChecklistFileProvider _checklistFileProvider;
        private readonly IGeoFenceProvider _geoFenceProvider;
        private readonly ITaggedAssetProvider _taggedAssetProvider;
        private readonly IGeocodingProvider _geocodingProvider;
        private readonly IDispatchProvider _dispatchProvider;
        private readonly ILogger _logger;
        private readonly ISettingProvider _settingProvider;
        private readonly IAssetFilterProvider _assetFilterProvider;
        /// <summary>
        /// These three fields are static, so every SharedUi instance in the process shares them.
        /// </summary>
        private static string _latestFcmToken;
        private static AppInstallation _lastRegisteredAppInstallation;
        private static bool _isCheckingNotification;
        /// <summary>
        /// Holds the api list copied from the user provider at the end of InitialiseUser. Writes
        /// and reads happen under lock(this), because the continuation that writes it can run on a
        /// thread-pool thread.
        /// </summary>
        private IList<ApiDetail> _latestApiList;

        #endregion

        #region Constructors

        /// <summary>
        /// Stores each injected dependency exactly as given and does no other work. No argument is
        /// checked here.
        /// </summary>
        public SharedUi(IUserProvider userProvider, IOrganisationProvider organisationProvider, IAssetProvider assetProvider, IPlatformUi platformUi, IFavouriteProvider favouriteProvider, IApiProvider apiProvider, IConfigurationClient configurationClient, IStringClient stringClient, IAssetExpenseProvider assetExpenseProvider, IAssetExpenseTypeProvider assetExpenseTypeProvider, IAssetReadingProvider assetReadingProvider, IAssetTelemetryProvider assetTelemetryProvider, IDriverProvider driverProvider, IProjectProvider projectProvider, IDepartmentProvider departmentProvider, INotificationProvider notificationProvider, ITripProvider tripProvider, IChecklistProvider checklistProvider, IGeoFenceProvider geoFenceProvider, ITaggedAssetProvider taggedAssetProvider, IGeocodingProvider geocodingProvider, IDispatchProvider dispatchProvider, ILogger logger, ISettingProvider settingProvider, IChecklistFileProvider checklistFileProvider, IAssetFilterProvider assetFilterProvider)
        {
            _userProvider = userProvider;
            _organisationProvider = organisationProvider;
            _favouriteProvider = favouriteProvider;
            _apiProvider = apiProvider;
            _configurationClient = configurationClient;
            _stringClient = stringClient;
            _assetProvider = assetProvider;
            _platformUi = platformUi;
            _assetExpenseProvider = assetExpenseProvider;
            _assetExpenseTypeProvider = assetExpenseTypeProvider;
            _assetReadingProvider = assetReadingProvider;
            _driverProvider = driverProvider;
            _projectProvider = projectProvider;
            _departmentProvider = departmentProvider;
            _notificationProvider = notificationProvider;
            _tripProvider = tripProvider;
            _checklistProvider = checklistProvider;
            _checklistFileProvider = checklistFileProvider;
            _geoFenceProvider = geoFenceProvider;
            _taggedAssetProvider = taggedAssetProvider;
            _geocodingProvider = geocodingProvider;
            _dispatchProvider = dispatchProvider;
            _logger = logger;
            _settingProvider = settingProvider;
            _assetTelemetryProvider = assetTelemetryProvider;
            _assetFilterProvider = assetFilterProvider;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Starting point of the app. When online, it loads the region (api) list before
        /// initialising the user. When offline, it goes straight to InitialiseUser.
        /// </summary>
        public void StartApplication(object context, bool isOnline, string deviceName, Action<Exception> onError, Action onAnonymous, Action onOrganisationRequired, Action onAssetRequired)
        {
            DebugLog("SharedUI: StartApplication");

            TaskScheduler scheduler;
            // The UI scheduler is only available when a synchronization context exists and the app
            // is foregrounded. Otherwise the continuation runs on whatever scheduler is current,
            // and no loader is shown.
            if (SynchronizationContext.Current != null && _platformUi.IsForeground())
            {
                scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                _platformUi.ShowLoader(context, "Initialising");
            }
            else
            {
                scheduler = TaskScheduler.Current;
            }

            if (isOnline)
            {
                // Load all api details
                Task.Run(() =>
                {
                    // Fetches the api list through EnsureValidForXMinutes, passing 30 and the
                    // configured partner id, off the UI thread.
                    var latestApiList = _apiProvider.EnsureValidForXMinutes(30, _configurationClient.PartnerId);

                    // Turns both a null list and an empty list into a fault, so the continuation
                    // below takes its error path for either one.
                    if (latestApiList == null || latestApiList.Count == 0)
                    {
                        throw new Exception("No regions.");
                    }

                    // The list is handed to the user provider here. InitialiseUser later reads it
                    // back into _latestApiList.
                    _userProvider.SetLatestApiList(latestApiList);

                }).ContinueWith(task =>
                {
                    // Failed to load api list
                    if (task.IsFaulted)
                    {
                        // A failure to load regions never reaches onError. Dismissing the dialog
                        // calls StartApplication again with the same arguments, so the user is
                        // asked to retry until the list loads.
                        _platformUi.ShowInformation(context,
                            "Could not load regions. Please ensure that your internet connection is active before proceeding.\n\n" +
                            "If this error persists, kindly contact your reseller.",
                            "Error",
                            () =>
                            {
                                StartApplication(context, true, deviceName, onError, onAnonymous, onOrganisationRequired, onAssetRequired);
                            });
                    }
                    // Api list load successful
                    else
                    {
                        // isOnline is passed as true here because this branch is only reached
                        // after a successful online load.
                        InitialiseUser(context, true, deviceName, onError, onAnonymous, onOrganisationRequired, onAssetRequired);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
            }
            else
            {
                // Offline start skips the region load completely and relies on whatever the user
                // provider can initialise without a network.
                InitialiseUser(context, false, deviceName, onError, onAnonymous, onOrganisationRequired, onAssetRequired);
            }
        }

        /// <summary>
        /// Initialises the stored user, then sends control to exactly one outcome. The outcomes are
        /// failure, anonymous (onAnonymous), disabled, suspended, or continuing to the organisation
        /// page.
        /// </summary>
        public void InitialiseUser(object context, bool isOnline, string deviceName, Action<Exception> onError, Action onAnonymous, Action onOrganisationRequired, Action onAssetRequired, Action onCancelled = null)
        {
            DebugLog("SharedUI: InitialiseUser");

            // This value is taken before the work starts. The disabled and suspended branches
            // below still use it, while the fault branch recomputes it.
            var isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();

            TaskScheduler scheduler;
            if (isForeground)
            {
                scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                _platformUi.ShowLoader(context, "Initialising");
            }
            else
            {
                scheduler = TaskScheduler.Current;
            }

            Task.Run(() =>
            {
                // The first two arguments are passed as null, and isOnline decides whether
                // initialisation may use the network.
                _userProvider.Initialise(null, null, isOnline);
            }).ContinueWith(response =>
            {
                // This copy runs whether or not Initialise faulted, so GetLatestApiList reflects
                // the provider's list even after a failed initialisation.
                lock (this)
                {
                    _latestApiList = _userProvider.GetLatestApiList();
                }

                //Initialisation Failed
                if (response.IsFaulted)
                {
                    // Recomputed because the app may have gone to the background while Initialise
                    // was running.
                    isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    // A backgrounded app with an onCancelled callback gets onCancelled and no
                    // error dialog or onError call.
                    if (onCancelled != null && !isForeground)
                    {
                        onCancelled();
                        return;
                    }

                    // response.Exception is an AggregateException. GetActualException is given it
                    // to obtain the exception whose message is shown.
                    var exception = GetActualException(response.Exception);

                    // When backgrounded with no onCancelled, a failure is not reported to the
                    // caller at all.
                    if (isForeground)
                    {
                        _platformUi.ShowInformation(context, exception.Message, "Error While Initialising", () =>
                        {
                            onError?.Invoke(exception);
                        });
                    }
                }
                //No Authentication Details Stored
                else if (!_userProvider.IsAuthenticated())
                {
                    // onAnonymous is invoked without a null check, so callers must always supply
                    // it.
                    onAnonymous();
                }
                //User Disabled
                else if (!_userProvider.IsEnabled())
                {
                    // The disabled and suspended branches call onError only after the user
                    // dismisses the dialog, and only if the app was in the foreground when
                    // InitialiseUser began.
                    var userDisabled = new Exception("User Disabled");

                    if (isForeground)
                    {
                        _platformUi.ShowInformation(context, "User account has been disabled.", "Authentication Error", () =>
                        {
                            onError?.Invoke(userDisabled);
                        });
                    }
                }
                //User Suspended
                else if (_userProvider.IsSuspended())
                {
                    var userDisabled = new Exception("User Suspended");

                    if (isForeground)
                    {
                        _platformUi.ShowInformation(context, "User account has been suspended.", "Authentication Error", () =>
                        {
                            onError?.Invoke(userDisabled);
                        });
                    }
                }
                else
                {
                    // A user who can reach neither departments nor projects has the asset filter
                    // reset with SetAssetFilter(null, true), so no department or project filter
                    // carries over.
                    if (!_userProvider.CanAccessDepartments() && !_userProvider.CanAccessProjects())
                    {
                        _assetFilterProvider.SetAssetFilter(null, true);
                    }

                    if (isOnline)
                    {
                        // Push tokens are only refreshed online, because this needs the server.
                        UpdateFcmTokens();
                    }

                    // Only a user who is authenticated, enabled and not suspended reaches
                    // organisation loading, and onCancelled is passed along.
                    LoadOrganisationsPage(context, isOnline, onError, onOrganisationRequired, onAssetRequired, onCancelled);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
        }

        /// <summary>
        /// async void, so the caller cannot await it or catch its exceptions. Every outcome arrives
        /// through the callbacks or the LoadApis call at the end.
        /// </summary>
        public async void AuthenticateUser(object context, bool isOnline, string deviceName, string username, string password, string otp, bool isAutoLoginAttempt, Action<Exception> onError, Action<bool, bool> onOtpRequired, Action onPasswordRequired, Action onApiRequired, Action onOrganisationRequired, Action onLoadComplete, Action onCancelled = null)
        {
            DebugLog("SharedUI: AuthenticateUser");

            // Returns silently with no callback when offline or when connectivity changed, so the
            // caller's UI state is left as it was.
            if (_platformUi.DidConnectivityChange(context, isOnline) || !isOnline)
            {
                return;
            }

            // Unlike the other methods, this shows the loader even when the app is in the
            // background.
            _platformUi.ShowLoader(context, "Authenticating");

            var isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var scheduler = isForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

            var authentication = Task.Run(() =>
            {
                // Sends the app version and the current api URL along with the credentials. The
                // result of Authenticate is not used below.
                return _userProvider.Authenticate(deviceName, username, password, otp, _configurationClient.AppVersion, _apiProvider.CurrentApiUrl);
            });
            // The continuation runs whether or not authentication faulted, but does work only on a
            // fault. Awaiting it means the fault callbacks have finished before the IsFaulted
            // check below.
            await authentication.ContinueWith(response =>
            {
                if (response.IsFaulted)
                {
                    isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !isForeground)
                    {
                        onCancelled();
                        return;
                    }

                    var exception = GetActualException(response.Exception);

                    // An OTP prompt is not a failed login, so the counter is reset. The first
                    // onOtpRequired argument is false for "OTP needed" and true for "OTP was
                    // wrong". The second argument passes isAutoLoginAttempt through.
                    if (exception is OtpRequiredException)
                    {
                        _userProvider.ResetFailedLogins();
                        //Ask for otp
                        onOtpRequired(false, isAutoLoginAttempt);
                    }
                    else if (exception is OtpIncorrectException)
                    {
                        _userProvider.ResetFailedLogins();
                        //Ask for otp
                        onOtpRequired(true, isAutoLoginAttempt);
                    }
                    else
                    {
                        // Any other error, such as bad credentials or a network failure, counts as
                        // a failed login before it is handed to onError.
                        _userProvider.TrackFailedLogin();
                        onError?.Invoke(exception);
                    }
                }
            }, CancellationToken.None, TaskContinuationOptions.None, scheduler);

            // Checks the authentication task itself, not the continuation. A fault has already
            // been reported above, so the method just stops.
            if (authentication.IsFaulted)
            {
                return;
            }

            // Success clears the failed-login count before the api list is loaded for the
            // signed-in user.
            _userProvider.ResetFailedLogins();

            // isOnline is passed as true because the guard at the top already returned when
            // offline. Every callback, including the OTP and password ones, goes on to LoadApis.
            LoadApis(context, true, isAutoLoginAttempt, onError, onApiRequired, onOrganisationRequired, onLoadComplete, onCancelled, onOtpRequired, onPasswordRequired);
        }

        /// <summary>
        /// Reads and writes pass straight through to the api provider's current api, so no state is
        /// kept here.
        /// </summary>
        public ApiDetail Api { get => _apiProvider.CurrentApi; set => _apiProvider.CurrentApi = value; }

        /// <summary>
        /// Returns the list stored by InitialiseUser, which is null until that continuation has run
        /// once. The same list reference is returned, not a copy.
        /// </summary>
        public IList<ApiDetail> GetLatestApiList()
        {
            lock (this)
            {
                return _latestApiList;
            }
        }

        public void OpenExternalMapLink(object context, double latitude, double longitude, string name)
        {
            // If the platform cannot open a map app, the user is offered the coordinates on the
            // clipboard instead. Copying starts only after the dialog is dismissed.
            if (!_platformUi.OpenExternalMapLink(context, latitude, longitude, name))
            {
                _platformUi.ShowInformation(context, "Click OK to copy the asset coordinates to the clipboard instead", "Unable to Open Map Link", () =>
                {
                    // Interpolation uses the current culture, so 51.5 and -0.12 give "51.5,
                    // -0.12", while a comma-decimal culture gives "51,5, -0,12".
                    var coodString = $"{latitude}, {longitude}";

                    // The success and failure dialogs are both raised from inside the main-thread
                    // callback of CopyStringToClipboard.
                    CopyStringToClipboard(coodString, ex =>
                    {
                        _platformUi.ShowInformation(context, "Unable to copy coordinates to clipboard", "Error");
                    }, () =>
                    {
                        _platformUi.ShowInformation(context, coodString, "Coordinates copied to clipboard");
                    });
                });
            }
            else
            {
                // Only a successful open is logged.
                DebugLog("SharedUI: OpenExternalMapLink");
            }
        }

        /// <summary>
        /// Posts the clipboard write to the main thread and returns at once, before the text is
        /// set. Null, empty or whitespace text returns without calling either callback.
        /// </summary>
        public void CopyStringToClipboard(string text, Action<Exception> onError = null, Action onSuccess = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var uiScheduler = isForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

            // Clipboard access is done on the main thread through Xamarin.Essentials MainThread,
            // whatever thread called this method.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    // SetTextAsync is not awaited. onSuccess therefore runs as soon as the call
                    // returns its task, and only exceptions thrown synchronously reach onError.
                    Clipboard.SetTextAsync(text);
                    onSuccess?.Invoke();
                }
                catch (Exception ex)
                {
                    onError?.Invoke(ex);
                }
            });
        }

        /// <summary>
        /// Switches to an organisation, then starts its loads side by side. Organisation info and
        /// assets are always loaded. Driver trips, pending checklist uploads and tagged assets are
        /// loaded only when the user has access. onLoadComplete fires once every required load has
        /// reported.
        /// </summary>
        public void SelectOrganisation(object context, bool isOnline, Organisation organisation, Action<Exception> onError, Action onLoadComplete, Action onCancelled = null)
        {
            DebugLog("SharedUI: SelectOrganisation");

            // Only a connectivity change stops this method. Offline calls go ahead and pass
            // isOnline on to each loader.
            if (_platformUi.DidConnectivityChange(context, isOnline))
            {
                return;
            }

            // The new organisation is set before any load below is started.
            _organisationProvider.SetCurrentOrganisation(organisation);

            var authenticatedUser = _userProvider.GetAuthenticatedUser();

            // Trips need both the permission and a DriverId on the user, because DriverId.Value is
            // read below.
            var hasDriverTripAccess = _userProvider.CanAccessDriverTrips() && authenticatedUser.DriverId.HasValue;
            var hasChecklistAccess = _userProvider.CanCompleteChecklists();
            var hasTaggedAssetAccess = _userProvider.CanAccessTaggedAssets();

            // Completion flags captured by the callbacks below. Each callback sets its own flag,
            // then checks the rest, treating a load the user has no access to as already done.
            var isOrganisationInfoLoaded = false;
            var isAssetsLoaded = false;
            var isDriverTripsLoaded = false;
            var isChecklistsUploaded = false;
            var isTaggedAssetsLoaded = false;

            //Load organisation info
            LoadCurrentOrganisationInfo(context, isOnline, organisation.Id, onError, organisationInfo =>
                {
                    isOrganisationInfoLoaded = true;
                    // Worked case: with checklist access only, completion needs organisation info,
                    // assets and checklists. Whichever of those three callbacks runs last sees all
                    // of them set and calls onLoadComplete.
                    if (isAssetsLoaded && (!hasDriverTripAccess || isDriverTripsLoaded) && (!hasChecklistAccess || isChecklistsUploaded) && (!hasTaggedAssetAccess || isTaggedAssetsLoaded))
                    {
                        onLoadComplete();
                    }
                }, onCancelled, isOnline, false
            );

            //Load assets
            LoadAssets(context, isOnline, true, onError, assets =>
            {
                isAssetsLoaded = true;
                if (isOrganisationInfoLoaded && (!hasDriverTripAccess || isDriverTripsLoaded) && (!hasChecklistAccess || isChecklistsUploaded) && (!hasTaggedAssetAccess || isTaggedAssetsLoaded))
                {
                    onLoadComplete();
                }

            }, onCancelled);

            //Load driver trips
            if (hasDriverTripAccess)
            {
                var driverTripHistoryPeriod = _settingProvider.GetDefaultTripHistoryPeriod();
                // The trip window ends at the current UTC time and starts that many days earlier.
                // A period of 7 gives the last 7 days.
                LoadDriverTrips(context, isOnline, authenticatedUser.DriverId.Value, DateTime.UtcNow.AddDays(-driverTripHistoryPeriod), DateTime.UtcNow, true, onError, trips =>
                {
                    isDriverTripsLoaded = true;
                    if (isOrganisationInfoLoaded && isAssetsLoaded && (!hasChecklistAccess || isChecklistsUploaded) && (!hasTaggedAssetAccess || isTaggedAssetsLoaded))
                    {
                        onLoadComplete();
                    }
                }, onCancelled, false);
            }

            //Upload checklists
            if (hasChecklistAccess)
            {
                // The error-continue callback and the success callback both mark checklists as
                // done, so a failed upload does not hold back onLoadComplete.
                UploadPendingChecklists(context, isOnline, onErrorContinue =>
                    {
                        isChecklistsUploaded = true;
                        if (isOrganisationInfoLoaded && isAssetsLoaded && (!hasDriverTripAccess || isDriverTripsLoaded) && (!hasTaggedAssetAccess || isTaggedAssetsLoaded))
                        {
                            onLoadComplete();
                        }
                    },
                    didUpload =>
                    {
                        isChecklistsUploaded = true;
                        if (isOrganisationInfoLoaded && isAssetsLoaded && (!hasDriverTripAccess || isDriverTripsLoaded) && (!hasTaggedAssetAccess || isTaggedAssetsLoaded))
                        {
                            onLoadComplete();
                        }
                    }, onCancelled, false);
            }

            // Tagged assets are loaded only with tagged-asset access. Their callback waits on the
            // same other flags as the rest.
            if (hasTaggedAssetAccess)
            {
                LoadAllTaggedAssets(context, isOnline, true, onError, detailedTaggedAssets =>
                {
                    isTaggedAssetsLoaded = true;
                    if (isOrganisationInfoLoaded && isAssetsLoaded && (!hasDriverTripAccess || isDriverTripsLoaded) && (!hasChecklistAccess || isChecklistsUploaded))
                    {
                        onLoadComplete();
                    }
                }, onCancelled, false);
            }
        }

        /// <summary>
        /// Leaves the current organisation on a background task. On success it calls onCleared. The
        /// loader can be turned off with showLoader for silent use.
        /// </summary>
        public void ClearOrganisation(object context, Action<Exception> onError, Action onCleared, Action onCancelled = null, bool showLoader = true)
        {
            DebugLog("SharedUI: ClearOrganisation");

            if (showLoader)
            {
                _platformUi.ShowLoader(context, "Leaving Current Organisation");
            }


            // The scheduler is chosen after the loader is shown, by the same foreground test used
            // across this class.
            var isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var scheduler = isForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

            Task.Run(() =>
            {
                _organisationProvider.ClearCurrentOrganisation();
            }).ContinueWith(response =>
            {
                //Failed To Leave Organisation
                if (response.IsFaulted)
                {
                    isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !isForeground)
                    {
                        onCancelled();
                        return;
                    }

                    var exception = GetActualException(response.Exception);
                    if (isForeground)
                    {
                        // The dialog shows a fixed "Please try again." message, while onError
                        // still receives the unwrapped exception.
                        _platformUi.ShowInformation(context, "Please try again.", "Unable To Leave Current Organisation", () =>
                        {
                            onError?.Invoke(exception);
                        });
                    }
                }
                else
                {
                    // onCleared is optional, so success with no callback simply ends here.
                    onCleared?.Invoke();
                }
            }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
        }

        /// <summary>
        /// Passes straight through to LoadAssets after the connectivity guard, using the caller's
        /// forceRefresh.
        /// </summary>
        public void RefreshAsset(object context, bool isOnline, bool forceRefresh, Action<Exception> onError, Action<List<Asset>> onRefreshed, Action onCancelled = null)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
            {
                return;
            }

            LoadAssets(context, isOnline, forceRefresh, onError, onRefreshed, onCancelled);
        }

        /// <summary>
        /// Loads one asset's detailed record on a background task, where forceRefresh is passed
        /// through to the asset provider. It reports a fault, a null result or the loaded asset
        /// through the callbacks.
        /// </summary>
        public void LoadDetailedAsset(object context, bool isOnline, int assetId, bool forceRefresh, Action<Exception> onError, Action<AssetDetailed> onLoaded, Action onCancelled = null, bool showLoader = true)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
            {
                return;
            }

            DebugLog("SharedUI: LoadDetailedAsset");

            if (showLoader)
            {
                _platformUi.ShowLoader(context, "Loading Data");
            }

            var isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var scheduler = isForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

            Task.Run(() =>
            {
                // assetId and forceRefresh go straight to the provider. Whether the cache is used
                // is up to the provider.
                return _assetProvider.LoadDetailed(assetId, forceRefresh);
            }).ContinueWith(response =>
            {
                //Failed To Load Asset
                if (response.IsFaulted)
                {
                    isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (onCancelled != null && !isForeground)
                    {
                        onCancelled();
                        return;
                    }

                    var exception = GetActualException(response.Exception);
                    if (isForeground)
                    {
                        // UserNotAuthenticatedException goes straight to onError with no dialog.
                        // Every other fault shows a dialog first.
                        if (exception is UserNotAuthenticatedException)
                        {
                            onError?.Invoke(exception);
                        }
                        else
                        {
                            _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Detailed Asset", () =>
                            {
                                onError?.Invoke(exception);
                            });
                        }
                    }
                }
                //No Asset Returned
                else if (response.Result == null)
                {
                    // A null result is treated as an error, but onError gets a new exception only
                    // in the foreground and after the dialog. In the background nothing is
                    // reported.
                    isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                    if (isForeground)
                    {
                        _platformUi.ShowInformation(context, "Please try again.", "Error While Loading Detailed Asset", () =>
                        {
                            onError?.Invoke(new Exception("Asset detailed request returned null"));
                        });
                    }
                }
                else
                {
                    // Success invokes onLoaded with the asset, and onLoaded may be null.
                    onLoaded?.Invoke(response.Result);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
        }

        /// <summary>
        /// Runs synchronously on the caller's thread with no task or loader. A null organisation
        /// from the provider is passed to onSuccess unchanged.
        /// </summary>
        public void LoadCurrentOrganisation(object context, Action<Exception> onError, Action<Organisation> onSuccess, Action onCancelled = null)
        {
            DebugLog("SharedUI: LoadCurrentOrganisation");

            try
            {
                var organisation = _organisationProvider.GetCurrentOrganisation();
                onSuccess(organisation);
            }
            catch (Exception ex)
            {
                // The dialog shows the unwrapped message, but onError receives the original
                // exception ex.
                _platformUi.ShowInformation(context, GetActualException(ex).Message, "Error While Loading Current Organisation", () =>
                {
                    onError?.Invoke(ex);
                });
            }
        }

        /// <summary>
        /// Runs synchronously. An asset counts as a favourite when the favourite provider returns a
        /// non-null record for its id.
        /// </summary>
        public void IsFavourited(object context, int assetId, Action<Exception> onError, Action<bool> onSuccess, Action onCancelled = null)
        {
            try
            {
                // A missing favourite yields false rather than an error. Only an exception from
                // Load reaches the dialog and onError.
                var isFavourite = _favouriteProvider.Load(assetId) != null;
                onSuccess(isFavourite);
            }
            catch (Exception ex)
            {
                _platformUi.ShowInformation(context, GetActualException(ex).Message, "Error While Getting Favourite", () =>
                {
                    onError?.Invoke(ex);
                });
            }
        }

        /// <summary>
        /// Online, it loads every organisation together with its assets. Offline, it returns the
        /// current organisation as a one-item list. Both paths handle faults and null results in
        /// the same way.
        /// </summary>
        public void LoadOrganisations(object context, bool isOnline, Action<Exception> onError, Action<List<Organisation>> onSuccess, Action onCancelled = null, bool forceRefresh = false)
        {
            if (_platformUi.DidConnectivityChange(context, isOnline))
            {
                return;
            }

            DebugLog("SharedUI: LoadOrganisations");

            var isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
            var scheduler = isForeground ? TaskScheduler.FromCurrentSynchronizationContext() : TaskScheduler.Current;

            // forceRefresh only affects the online path. The offline path ignores it.
            if (isOnline)
            {
                Task.Run(() =>
                {
                    // LoadAllWithAssets receives forceRefresh, so the caller decides whether a
                    // fresh fetch is asked for.
                    return _organisationProvider.LoadAllWithAssets(forceRefresh);
                }).ContinueWith(response =>
                {
                    //Failed To Load Organisation
                    if (response.IsFaulted)
                    {
                        isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                        if (onCancelled != null && !isForeground)
                        {
                            onCancelled();
                            return;
                        }

                        var exception = GetActualException(response.Exception);
                        if (isForeground)
                        {
                            // As in LoadDetailedAsset, an authentication failure skips the dialog
                            // so onError can handle it directly.
                            if (exception is UserNotAuthenticatedException)
                            {
                                onError?.Invoke(exception);
                            }
                            else
                            {
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Organisations", () =>
                                {
                                    onError?.Invoke(exception);
                                });
                            }
                        }
                    }
                    //No Organisations Returned
                    else if (response.Result == null)
                    {
                        isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                        if (isForeground)
                        {
                            _platformUi.ShowInformation(context, "Please try again.", "Error While Loading Organisation", () =>
                            {
                                onError?.Invoke(new Exception("Organisation load request returned null"));
                            });
                        }
                    }
                    else
                    {
                        onSuccess?.Invoke(response.Result);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
            }
            else
            {
                // Offline, only the stored current organisation is available, so at most one
                // organisation can be listed.
                Task.Run(() =>
                {
                    return _organisationProvider.GetCurrentOrganisation();
                }).ContinueWith(response =>
                {
                    //Failed To Load Organisation
                    if (response.IsFaulted)
                    {
                        isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                        if (onCancelled != null && !isForeground)
                        {
                            onCancelled();
                            return;
                        }

                        var exception = GetActualException(response.Exception);
                        if (isForeground)
                        {
                            if (exception is UserNotAuthenticatedException)
                            {
                                onError?.Invoke(exception);
                            }
                            else
                            {
                                _platformUi.ShowInformation(context, "Please try again.", "Unable To Load Organisations", () =>
                                {
                                    onError?.Invoke(exception);
                                });
                            }
                        }
                    }
                    //No Organisation Returned
                    else if (response.Result == null)
                    {
                        isForeground = SynchronizationContext.Current != null && _platformUi.IsForeground();
                        if (isForeground)
                        {
                            _platformUi.ShowInformation(context, "Please try again.", "Error While Loading Organisation", () =>
                            {
                                onError?.Invoke(new Exception("Organisation load request returned null"));
                            });
                        }
                    }
                    else
                    {
                        // Wraps the single organisation in a list, so onSuccess has the same shape
                        // online and offline. Offline, the count is always 1.
                        var organisations = new List<Organisation>
                        {
                            response.Result
                        };

                        onSuccess?.Invoke(organisations);
                    }
                }, CancellationToken.None, TaskContinuationOptions.None, scheduler);
            }
        }

        #endregion
    }
}
